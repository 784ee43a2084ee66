namespace GaldaTro.Common.Types
{
    /// <summary>
    /// Raw OpenVPN config file contents.
    /// </summary>
    public class OpenVpnData
    {
        public byte[] File;
    }
}
