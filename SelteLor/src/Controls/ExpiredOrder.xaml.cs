/*
 * Shows an order whose time has run out, with its countries, order number and end time, plus a
 * button that opens the order's renewal path. Setting Order or calling RefreshView redraws the
 * labels, and a null order leaves them unchanged.
 */
using System.Windows;
using System.Windows.Controls;
using GaldaTro.Common;
using GaldaTro.Common.Connectors;
using GaldaTro.Common.Controls;
using UserControl = System.Windows.Controls.UserControl;

namespace SelteLor.Controls
{
    /// <summary>
    /// Interaction logic for ExpiredOrder.xaml
    /// </summary>
    public partial class ExpiredOrder : UserControl, IOrderContainer
    {
        public InternalOrderEntry Order
        {
            get { return _order; }
            set
            {
                _order = value;
                DisplayOrder();
            }
        }

        public void RefreshView()
        {
            DisplayOrder();
        }

        private InternalOrderEntry _order;

        private void DisplayOrder()
        {
            if (_order == null)
                return;
            
            lblCountries.Text = Config.ExpandCountries(_order.CountryCodes);
            lblOrder.Text = string.Format("#{0} {1} VPN", _order.OrderId, Config.FixOrderType(_order.Type));
            // TimeEnd is concatenated with its default ToString, so the format follows the current
            // culture.
            lblTimeLeft.Text = "Time end: " + _order.TimeEnd;
        }

        public ExpiredOrder()
        {
            InitializeComponent();
        }

        private void BtnRenewClick(object sender, RoutedEventArgs e)
        {
            // Passes the same order path as ActiveOrder's extend button to
            // App.Site.RunSecuredLink.
            App.Site.RunSecuredLink("/user/order/?id=" + _order.OrderId);
        }
    }
}
