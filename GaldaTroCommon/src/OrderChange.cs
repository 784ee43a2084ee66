/*
 * Kind of change to an order; Remove is the default value.
 */
namespace GaldaTro.Common
{
    public enum OrderChange
    {
        #region Enums

        Remove,
        Modify,
        Update,
        Add
        #endregion
    }
}
