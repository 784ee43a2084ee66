/*
 * Lists event kinds; Install comes first and so is the enum default.
 */
namespace GaldaTro.Common
{
    public enum EventType
    {
        #region Enums

        Install,
        RunApp,
        RunDemo,
        RunOrder,
        Uninstall
        #endregion
    }
}
