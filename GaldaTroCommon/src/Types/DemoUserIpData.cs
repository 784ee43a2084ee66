/*
 * Carries the getDemoClientIP reply: the caller's IP, country name and code, and available
 * servers, with no default locale field.
 */
namespace GaldaTro.Common.Types
{
    using CookComputing.XmlRpc;

    public class DemoUserIpData
    {
        #region Fields

        [XmlRpcMember("country_name")]
        public string Country;
        [XmlRpcMember("ip")]
        public string Ip;
        [XmlRpcMember("available_servers")]
        public ServerData[] Servers;
        [XmlRpcMember("country_code")]
        public string CountryCode;
        #endregion
    }
}
