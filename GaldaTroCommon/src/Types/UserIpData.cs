/*
 * Carries the getClientIP reply: the caller's IP, country name and code, default locale, and the
 * list of available servers by country.
 */
namespace GaldaTro.Common.Types
{
    using CookComputing.XmlRpc;

    public class UserIpData
    {
        #region Fields

        [XmlRpcMember("country_name")]
        public string Country;
        [XmlRpcMember("ip")]
        public string Ip;
        [XmlRpcMember("defLocale")]
        public string DefaultLocale;
        [XmlRpcMember("available_servers")]
        public ServerData[] Servers;
        [XmlRpcMember("country_code")]
        public string CountryCode;
        #endregion
    }
}
