/*
 * Connection states; Disconnected comes first, so it is the default value.
 */
namespace GaldaTro.Common
{
    public enum InternalStatus
    {
        #region Enums

        Disconnected,
        Connected,
        ReConnecting,
        Connecting,
        Disconnecting,
        Error,
        Prepared
        #endregion
    }
}
