/*
 * Shows a demo order with a minute countdown and one connect and disconnect button that always
 * uses PPTP. Setting Order builds a RasConnector for that order, hooks its text and error events,
 * and starts a one-second timer. GlobalEvents broadcasts drive the button caption and
 * ConnectStatus without checking which order they are for. Handlers that can run off the UI thread
 * re-invoke themselves through the Dispatcher before they touch controls.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using GaldaTro.Common.Connectors;
using GaldaTro.Common.Controls;
using GaldaTro.Common;
using GaldaTro.Common.Types;
using UserControl = System.Windows.Controls.UserControl;

namespace SelteLor.Controls
{
    /// <summary>
    /// Interaction logic for DemoOrder.xaml
    /// </summary>
    public partial class DemoOrder : UserControl
    {
        /// <summary>
        /// Replaced by a new RasConnector on every Order assignment, including null.
        /// </summary>
        private RasConnector _conn;
        private InternalOrderEntry _order;

        private readonly System.Timers.Timer _timer = new System.Timers.Timer(1000);
        private bool _expired;

        public DemoOrder()
        {
            InitializeComponent();

            GlobalEvents.OnConnecting += DoConnecting;
            GlobalEvents.OnConnected += DoConnected;
            GlobalEvents.OnDisconnecting += DoDisconnecting;
            GlobalEvents.OnDisconnected += DoDisconnected;
        }

        /// <summary>
        /// Reacts to any order's Disconnected broadcast with no OrderId check, and dereferences
        /// Order, so Order must already be set.
        /// </summary>
        private void DoDisconnected(object sender, OrderEventArgs args)
        {
            if (btnConnect.Dispatcher.CheckAccess())
            {
                btnConnect.IsEnabled = true;
                btnConnect.Content = "Connect";
                Order.ConnectStatus = InternalStatus.Disconnected;
            } else
                btnConnect.Dispatcher.Invoke(new OrderEventHandler(DoDisconnected), DispatcherPriority.Normal, sender, args);
        }

        private void DoDisconnecting(object sender, OrderEventArgs args)
        {
            if (btnConnect.Dispatcher.CheckAccess())
            {
                btnConnect.IsEnabled = false;
                btnConnect.Content = "Disconnecting...";
                // Assigning through the Order property runs the setter, which builds a connector
                // and calls ShowOrder. DoConnecting writes _order directly and skips both.
                if (Order == null)
                    Order = args.Order;
                Order.ConnectStatus = InternalStatus.Disconnecting;
            }
            else
                btnConnect.Dispatcher.Invoke(new OrderEventHandler(DoDisconnecting), DispatcherPriority.Normal, sender, args);
        }

        private void DoConnected(object sender, OrderEventArgs args)
        {
            if (btnConnect.Dispatcher.CheckAccess())
            {
                btnConnect.IsEnabled = true;
                btnConnect.Content = "Disconnect";
                Order.ConnectStatus = InternalStatus.Connected;
            }
            else
                btnConnect.Dispatcher.Invoke(new OrderEventHandler(DoConnected), DispatcherPriority.Normal, sender, args);
        }

        private void DoConnecting(object sender, OrderEventArgs args)
        {
            if (btnConnect.Dispatcher.CheckAccess())
            {
                if (_order == null)
                    _order = args.Order;

                btnConnect.IsEnabled = false;
                btnConnect.Content = "Connecting...";
                Order.ConnectStatus = InternalStatus.Connecting;
            }
            else
                btnConnect.Dispatcher.Invoke(new OrderEventHandler(DoConnecting), DispatcherPriority.Normal, sender, args);
        }

        public InternalOrderEntry Order
        {
            get { return _order; }
            set
            {
                _order = value;
                // The connector is made from the new value before ShowOrder checks it for null.
                _conn = new RasConnector(_order);
                _conn.OnTextEvent += DoTextEvent;
                _conn.OnErrorEvent += DoErrorEvent;
                ShowOrder();
            }
        }

        private void DoErrorEvent(object sender, Exception exception)
        {
            // Connector errors appear as a message box; text events are ignored.
            MessageBox.Show(exception.Message);
        }

        private void DoTextEvent(object sender, string message)
        {
        }

        private void ShowOrder()
        {
            if (_order == null)
                return;

            lblCountries.Text = Config.ExpandCountries(_order.CountryCodes);
            lblOrder.Text = string.Format("#{0} {1} VPN", _order.OrderId, Config.FixOrderType(_order.Type));

            _expired = DateTime.Now > _order.TimeEnd;
            // The "00" format rounds and pads to two digits. Example: 90.4 minutes left gives "90
            // min" and 5.6 gives "06 min". When expired the label reads "0 min" and the button
            // below is disabled with the caption "Demo expired".
            lblTimeLeft.Text = _expired ? "0 min" : (_order.TimeEnd - DateTime.Now).TotalMinutes.ToString("00", System.Globalization.CultureInfo.InvariantCulture) + " min";

            if (_expired)
            {
                btnConnect.IsEnabled = false;
                btnConnect.Content = "Demo expired";
            }

            _timer.Elapsed += UpdateTimeLeft;
            _timer.Enabled = true;
        }

        /// <summary>
        /// Disconnected starts a PPTP connect; any other status disconnects. The button stays
        /// disabled until a Connected or Disconnected event arrives.
        /// </summary>
        private void BtnConnectClick(object sender, RoutedEventArgs e)
        {
            if (_order == null)
                return;

            // ManualDisconnect is cleared or set the same way as in ActiveOrder.RunConnect, which
            // ActiveOrder's auto-reconnect check reads. This path neither saves state nor queues a
            // report.
            if (Order.ConnectStatus == InternalStatus.Disconnected)
            {
                btnConnect.IsEnabled = false;
                Config.ManualDisconnect = false;
                _order.ConnectStatus = InternalStatus.Connecting;
                GlobalEvents.Connecting(this, _order);
                _order.BeginConnect("pptp");
            }
            else
            {
                Config.ManualDisconnect = true;
                _order.ConnectStatus = InternalStatus.Disconnecting;
                GlobalEvents.Disconnecting(this, _order);
                _order.BeginDisconnect();
            }
        }

        private void UpdateTimeLeft(object sender, System.Timers.ElapsedEventArgs elapsedEventArgs)
        {
            if (lblTimeLeft.CheckAccess())
            {
                _expired = DateTime.Now > _order.TimeEnd;
                // Same formula as ShowOrder. Only the label is refreshed, so the button state set
                // by ShowOrder is left as it was.
                lblTimeLeft.Text = _expired ? "0 min" : (_order.TimeEnd - DateTime.Now).TotalMinutes.ToString("00", System.Globalization.CultureInfo.InvariantCulture) + " min";
            }
            else
                lblTimeLeft.Dispatcher.Invoke(new System.Timers.ElapsedEventHandler(UpdateTimeLeft), DispatcherPriority.Normal, sender, elapsedEventArgs);
        }

        private void lblOrder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Each log line is preceded by a newline, so the text starts with one; an empty log
            // gives an empty string, and the message box still opens.
            string text = _order.Log.Aggregate("", (c, n) => c + Environment.NewLine + n);
            if (text != null)
                MessageBox.Show(text);
        }
    }
}
