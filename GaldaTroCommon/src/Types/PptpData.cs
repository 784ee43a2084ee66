namespace GaldaTro.Common.Types
{
    /// <summary>
    /// PPTP connection settings.
    /// </summary>
    public class PptpData
    {
        public string Login = "";
        public string Password = "";
        public string Host = "";
    }
}
