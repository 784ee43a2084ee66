namespace GaldaTro.Common.Types
{
    using CookComputing.XmlRpc;

    /// <summary>
    /// Sign-in data; LoadConfig goes out as "withConfig".
    /// </summary>
    public struct AuthData
    {
        #region Fields

        [XmlRpcMember("login")]
        public string Login;
        [XmlRpcMember("password")]
        public string Password;
        [XmlRpcMember("withConfig")]
        public bool LoadConfig;
        #endregion
    }
}
