/*
 * Request for the demo XML-RPC call, sending email, country and locale instead of login
 * credentials.
 */
namespace GaldaTro.Common.Types
{
    using CookComputing.XmlRpc;

    public struct DemoAuthData
    {
        #region Fields

        [XmlRpcMember("email")]
        public string Email;
        [XmlRpcMember("country")]
        public string Country;
        [XmlRpcMember("locale")]
        public string Locale;
        #endregion
    }
}
