namespace SelteLor.Controls
{
    /// <summary>
    /// Defines a control that shows an order
    /// </summary>
    public interface IOrderContainer
    {
        #region Properties

        /// <summary>
        /// Gets or sets the shown order
        /// </summary>
        GaldaTro.Common.Connectors.InternalOrderEntry Order { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Refreshes the view
        /// </summary>
        void RefreshView();

        #endregion
    }
}
