namespace GaldaTro.Common.Types
{
    /// <summary>
    /// Per-protocol settings for one order. The fields are readonly, but their contents can be
    /// changed.
    /// </summary>
    public class OrderConfig
    {
        public readonly PptpData Pptp = new PptpData();
        public readonly L2TpData L2Tp = new L2TpData();
        public readonly OpenVpnData Ovpn = new OpenVpnData();
    }
}
