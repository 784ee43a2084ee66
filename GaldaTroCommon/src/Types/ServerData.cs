/*
 * Holds one available server as a country name and code read from XML-RPC replies; its text form
 * is the name.
 */
namespace GaldaTro.Common.Types
{
    using System;
    using CookComputing.XmlRpc;

    public struct ServerData
    {
        [XmlRpcMember("country_name")]
        public String Name;

        [XmlRpcMember("country_code")]
        public String Code;

        [XmlRpcMethod(Hidden = true)]
        public override String ToString()
        {
            return Name;
        }
    }
}
