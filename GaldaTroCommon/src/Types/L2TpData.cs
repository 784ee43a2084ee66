namespace GaldaTro.Common.Types
{
    /// <summary>
    /// L2TP connection settings.
    /// </summary>
    public class L2TpData
    {
        public string Login = "";
        public string Password = "";
        public string Key = "";
        public string Host = "";
    }
}
