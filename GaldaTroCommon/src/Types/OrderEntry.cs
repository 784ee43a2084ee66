using System;
using CookComputing.XmlRpc;

namespace GaldaTro.Common.Types
{
    /// <summary>
    /// VPN order record mapped to XML-RPC struct members.
    /// </summary>
    public class OrderEntry
    {
        [XmlRpcMember("time_start")]
        public DateTime TimeStart;
        [XmlRpcMember("time_end")]
        public DateTime TimeEnd;
        [XmlRpcMember("duration")]
        public int Duration = 0;
        [XmlRpcMember("id")]
        public int Id = 0;
        /// <summary>
        /// Hidden keeps this method out of XML-RPC mapping. Any status other than exactly "active"
        /// or "expired", case included, maps to Unknown.
        /// </summary>
        [XmlRpcMethod(Hidden = true)]
        public OrderStatus GetStatus()
        {
            if (Status == "active")
            {
                return OrderStatus.Active;
            }
            if (Status == "expired")
            {
                return OrderStatus.Expired;
            }
            return OrderStatus.Unknown;
        }
        [XmlRpcMember("status")]
        public string Status = "";
        [XmlRpcMember("cn")]
        public string Cn = "";
        [XmlRpcMember("config_archive")]
        public string Config = "";
        [XmlRpcMember("country_codes")]
        public string CountryCodes = "";
        [XmlRpcMember("cost")]
        public string Cost = "";
        [XmlRpcMember("key")]
        public string Key = "";
        [XmlRpcMember("type")]
        public string Type = "";
        [XmlRpcMember("left")]
        public string TimeLeft = "";
    }
}
