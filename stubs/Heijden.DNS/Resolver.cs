// Stand-in for Heijden.DNS, the DNS resolver through which Router.ResolveHost finds a VPN server's
// addresses. That library is not served: this keeps the members Router uses and hands the query on
// to the DnsClient package, which asks DnsServer, port 53, for the host's A records.
using System;
using System.Linq;
using System.Net;
using DnsClient;

namespace Heijden.DNS
{
    public enum TransportType
    {
        Udp
    }

    public class Resolver
    {
        public int Retries { get; set; }
        public bool Recursion { get; set; }
        public TransportType TransportType { get; set; }

        /// <summary>
        /// Seconds to wait for each answer.
        /// </summary>
        public int TimeOut { get; set; }

        public bool UseCache { get; set; }
        public string DnsServer { get; set; }

        /// <summary>
        /// An address given as a literal comes back as it is, without a query.
        /// </summary>
        public IPAddress[] GetHostAddresses(string name)
        {
            IPAddress literal;
            if (IPAddress.TryParse(name, out literal))
                return new[] { literal };

            var options = new LookupClientOptions(new NameServer(IPAddress.Parse(DnsServer), NameServer.DefaultPort))
            {
                Retries = Retries,
                Recursion = Recursion,
                Timeout = TimeSpan.FromSeconds(TimeOut),
                UseCache = UseCache
            };
            IDnsQueryResponse response = new LookupClient(options).Query(name, QueryType.A);
            return response.Answers.ARecords().Select(r => r.Address).ToArray();
        }
    }
}
