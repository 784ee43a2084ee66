/*
 * Request for getLoginUri, carrying login, password and a return address sent as backUrl.
 */
namespace GaldaTro.Common.Types
{
    using CookComputing.XmlRpc;

    public struct LinkAuthData
    {
        #region Fields

        [XmlRpcMember("login")]
        public string Login;
        [XmlRpcMember("password")]
        public string Password;
        [XmlRpcMember("backUrl")]
        public string BackUrl;
        #endregion
    }
}
