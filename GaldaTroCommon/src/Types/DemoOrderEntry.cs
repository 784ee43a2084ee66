using System;
using CookComputing.XmlRpc;

namespace GaldaTro.Common.Types
{
    /// <summary>
    /// Demo account record mapped to XML-RPC struct members by the listed names.
    /// </summary>
    public class DemoOrderEntry
    {
        [XmlRpcMember("id")]
        public int Id = 0;
        [XmlRpcMember("email")]
        public string Email = "";
        [XmlRpcMember("time_start")]
        public DateTime TimeStart;
        [XmlRpcMember("time_end")]
        public DateTime TimeEnd;
        [XmlRpcMember("user_hash")]
        public string UserHash = "";
        [XmlRpcMember("user_ip")]
        public string UserIp = "";

        [XmlRpcMember("login")]
        public string Login = "";
        [XmlRpcMember("password")]
        public string Password = "";
        [XmlRpcMember("country_code")]
        public string CountryCode = "";
        [XmlRpcMember("type")]
        public string Type = "";
        [XmlRpcMember("status")]
        public string Status = "";
        [XmlRpcMember("server")]
        public string Server = "";
    }
}
