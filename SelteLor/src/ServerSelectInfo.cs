/*
 * Property bag with no behaviour: candidate addresses, an optional forced host, a timeout, a
 * mandatory flag and per-protocol endpoints.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Windows;

namespace SelteLor
{
    public class ServerSelectInfo
    {
        public List<IPAddress> ConnectAddresses { get; set; }
        public string ForceHost { get; set; }
        public int Timeout { get; set; }
        public bool   MandatoryOption { get; set; }
        public List<ProtocolEndpoint> ProtoEndpoints { get; set; }
    }
}
