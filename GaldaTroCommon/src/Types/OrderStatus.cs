/*
 * Order states; Unknown comes first, so it is the default value.
 */
namespace GaldaTro.Common.Types
{
    public enum OrderStatus
    {
        #region Enums

        Unknown,
        Active,
        Expired
        #endregion
    }
}
