/*
 * Shows one live order in a WPF control and drives its connect and disconnect cycle. Assigning
 * Order loads the order's state, fills the labels, starts a one-second timer and hooks the order's
 * own events. The constructor hooks the app-wide GlobalEvents broadcasts for connecting,
 * connected, disconnecting and disconnected. Handlers that can run off the UI thread re-invoke
 * themselves through the Dispatcher, and most then funnel into ShowOrderStatus, which maps
 * ConnectStatus to control states. RunConnect sets, saves and broadcasts the new status before
 * BeginConnect or BeginDisconnect starts, and an active other order locks this control through
 * SyncOrderStatus.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using GaldaTro.Common;
using GaldaTro.Common.Connectors;
using GaldaTro.Common.Controls;
using GaldaTro.Common.Types;
using UserControl = System.Windows.Controls.UserControl;

namespace SelteLor.Controls
{
    /// <summary>
    /// Interaction logic for ActiveOrder.xaml
    /// </summary>
    public partial class ActiveOrder : UserControl, IOrderContainer
    {
        /// <summary>
        /// Null until Order is set, or until a Connecting or Disconnecting broadcast arrives while
        /// it is still null; the handlers then adopt the event's order.
        /// </summary>
        private InternalOrderEntry _order;

        /// <summary>
        /// The log window and the four subscriptions are made only while _logForm is null, so only
        /// the first non-null assignment does this; later assignments keep that window and add no
        /// subscriptions to the new order.
        /// </summary>
        public InternalOrderEntry Order
        {
            get { return _order; }
            set
            {
                _order = value;
                // A null value is stored, but nothing is displayed or subscribed.
                if (_order == null)
                    return;

                if (_logForm == null)
                {
                    _logForm = new FrmLog(_order);

                    _order.OnErrorEvent += DoErrorEvent;
                    _order.OnTextEvent += DoTextEvent;
                    _order.OnStatusChanged += OnStatusChanged;
                    _order.OnOrderChanged += OnOrderChanged;
                }

                DisplayOrder();
            }
        }

        /// <summary>
        /// Callable from any thread: off the UI thread it re-enters itself through
        /// Dispatcher.Invoke, which waits until ShowOrderStatus has run.
        /// </summary>
        public void RefreshView()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new NoParamHandler(RefreshView), DispatcherPriority.Normal);
                return;
            }
            ShowOrderStatus();
        }

        /// <summary>
        /// The change details and the order argument are not read; both order handlers only redraw
        /// from _order's status.
        /// </summary>
        private void OnOrderChanged(OrderChange change, InternalOrderEntry order)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new OrderChangedHandler(OnOrderChanged), DispatcherPriority.Normal, change, order);
                return;
            }
            ShowOrderStatus();
        }

        private void OnStatusChanged(InternalOrderEntry order, OrderStatus oldStatus, OrderStatus newStatus)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new OrderStatusChangedHandler(OnStatusChanged), DispatcherPriority.Normal, order, oldStatus, newStatus);
                return;
            }
            ShowOrderStatus();
        }

        /// <summary>
        /// Error and text events both reload the whole log into the window rather than appending
        /// one message.
        /// </summary>
        private void DoErrorEvent(object sender, Exception exception)
        {
            _logForm.SetItems(_order.Log);
        }

        private void DoTextEvent(object sender, string message)
        {
            _logForm.SetItems(_order.Log);
        }

        private void DisplayOrder()
        {
            if (_order == null)
                return;

            // Called before any field is read, so the labels, slider and status below use whatever
            // LoadOrderState puts on the order.
            _order.LoadOrderState();

            lblCountries.Text = Config.ExpandCountries(_order.CountryCodes);
            lblOrder.Text = string.Format("#{0} {1} VPN", _order.OrderId, Config.FixOrderType(_order.Type));

            // Expired means local time is past TimeEnd, which gives "Time left: <expired>" here,
            // while later ticks replace the whole text with just "<expired>".
            _expired = DateTime.Now > _order.TimeEnd;
            lblTimeLeft.Text = "Time left: " + (_expired ? "<expired>" : _order.TimeLeft);

            // System.Timers.Timer raises Elapsed on a thread-pool thread when no
            // SynchronizingObject is set, which is why UpdateTimeLeft marshals to the UI thread.
            _timer.Elapsed += UpdateTimeLeft;
            _timer.Enabled = true;

            // Checked means "openvpn" and anything else means PPTP, the same mapping DoConnect and
            // sliderType_OnModeChanged use.
            sliderType.IsChecked = (_order.ConnectionMode == "openvpn");

            ShowOrderStatus();
        }

        /// <summary>
        /// Everything is disabled first, then re-enabled for the current state. Only Disconnected
        /// allows extending, changing country and switching protocol. In the transitional states
        /// Connect stays disabled and its caption shows progress.
        /// </summary>
        private void ShowOrderStatus()
        {
            lblCountries.IsEnabled = false;
            lblOrder.IsEnabled = false;
            lblTimeLeft.IsEnabled = false;

            btnConnect.IsEnabled = false;
            btnLogs.IsEnabled = false;
            btnChangeCountry.IsEnabled = false;
            btnExtendOrder.IsEnabled = false;
            sliderType.IsEnabled = false;

            // A status with no case below leaves every control disabled after the reset above.
            switch (_order.ConnectStatus)
            {
                case InternalStatus.Connected:
                    btnLogs.IsEnabled = true;
                    btnConnect.Content = "Disconnect";
                    btnConnect.IsEnabled = true;
                    break;

                // Example: with Connecting, only Logs is enabled, Connect stays disabled from the
                // reset and its caption reads "Connecting...".
                case InternalStatus.ReConnecting:
                case InternalStatus.Connecting:
                case InternalStatus.Disconnecting:
                    btnLogs.IsEnabled = true;
                    if (_order.ConnectStatus == InternalStatus.Disconnecting)
                        btnConnect.Content = "Disconnecting...";
                    if (_order.ConnectStatus == InternalStatus.Connecting)
                        btnConnect.Content = "Connecting...";
                    if (_order.ConnectStatus == InternalStatus.ReConnecting)
                        btnConnect.Content = "Reconnecting...";
                    break;

                case InternalStatus.Disconnected:
                    lblCountries.IsEnabled = true;
                    lblOrder.IsEnabled = true;
                    lblTimeLeft.IsEnabled = true;

                    btnConnect.IsEnabled = true;
                    btnLogs.IsEnabled = true;
                    btnChangeCountry.IsEnabled = true;
                    btnExtendOrder.IsEnabled = true;
                    sliderType.IsEnabled = true;

                    btnConnect.Content = "Connect";
                    break;

                // Connect stays enabled on Error because RunConnect treats Error like Disconnected
                // and starts a new connect.
                case InternalStatus.Error:
                    btnLogs.IsEnabled = true;
                    btnConnect.Content = "Error";
                    btnConnect.IsEnabled = true;
                    break;
            }

            // This keeps one connection at a time. If any other order is not Disconnected, that
            // order's state overrides this control's buttons.
            var otherOrder = Config.ActiveOrders.FirstOrDefault(c => c.ConnectStatus != InternalStatus.Disconnected && c.OrderId != _order.OrderId);
            // FirstOrDefault takes the first entry in Config.ActiveOrders that is not Disconnected
            // and has a different OrderId. Example: if order 7 is Connecting and this control
            // shows order 9, order 9 is left with only Logs enabled and the caption "Connect".
            if (otherOrder != null)
                SyncOrderStatus(otherOrder);
        }

        /// <summary>
        /// Resets every control, then sets them from another order's status. While that order is
        /// active or in transition, only Logs is usable. Its Error case enables this control's
        /// Connect button with the caption "Error", the same as ShowOrderStatus does.
        /// </summary>
        private void SyncOrderStatus(InternalOrderEntry order)
        {
            lblCountries.IsEnabled = false;
            lblOrder.IsEnabled = false;
            lblTimeLeft.IsEnabled = false;

            btnConnect.IsEnabled = false;
            btnLogs.IsEnabled = false;
            btnChangeCountry.IsEnabled = false;
            btnExtendOrder.IsEnabled = false;
            sliderType.IsEnabled = false;

            switch (order.ConnectStatus)
            {
                case InternalStatus.Connected:
                case InternalStatus.ReConnecting:
                case InternalStatus.Connecting:
                case InternalStatus.Disconnecting:
                    btnLogs.IsEnabled = true;
                    btnConnect.Content = "Connect";
                    btnConnect.IsEnabled = false;
                    break;

                case InternalStatus.Disconnected:
                    lblCountries.IsEnabled = true;
                    lblOrder.IsEnabled = true;
                    lblTimeLeft.IsEnabled = true;

                    btnConnect.IsEnabled = true;
                    btnLogs.IsEnabled = true;
                    btnChangeCountry.IsEnabled = true;
                    btnExtendOrder.IsEnabled = true;
                    sliderType.IsEnabled = true;

                    btnConnect.Content = "Connect";
                    break;

                case InternalStatus.Error:
                    btnLogs.IsEnabled = true;
                    btnConnect.Content = "Error";
                    btnConnect.IsEnabled = true;
                    break;
            }
        }

        private void UpdateTimeLeft(object sender, System.Timers.ElapsedEventArgs elapsedEventArgs)
        {
            // Each tick also redraws the button states, so status changes show within a second
            // even without an event.
            RefreshView();
            if (lblTimeLeft.CheckAccess())
            {
                // Example: a TimeEnd 1 day, 2 hours, 3 minutes and 4 seconds away gives "Time
                // left: 1 days 2 hours 3 minutes 4 seconds"; a negative span is never shown
                // because the expired check picks "<expired>".
                TimeSpan t = _order.TimeEnd - DateTime.Now;
                _expired = DateTime.Now > _order.TimeEnd;
                lblTimeLeft.Text = _expired ? "<expired>" : string.Format("Time left: {0} days {1} hours {2} minutes {3} seconds", t.Days, t.Hours, t.Minutes, t.Seconds);
                return;
            }
            // From the timer thread the whole handler runs again on the UI thread, so the branch
            // above does the label update.
            lblTimeLeft.Dispatcher.Invoke(new System.Timers.ElapsedEventHandler(UpdateTimeLeft), DispatcherPriority.Normal, sender, elapsedEventArgs);
        }

        /// <summary>
        /// Lets RefreshView pass itself to Dispatcher.Invoke.
        /// </summary>
        public delegate void NoParamHandler();

        /// <summary>
        /// Fires every 1000 ms once DisplayOrder enables it.
        /// </summary>
        private readonly System.Timers.Timer _timer = new System.Timers.Timer(1000);

        /// <summary>
        /// Null until the first non-null Order assignment; the log handlers and BtnLogsClick
        /// dereference it.
        /// </summary>
        public FrmLog _logForm;
        private bool _expired;

        /// <summary>
        /// GlobalEvents broadcasts reach every order control, so each handler compares OrderIds to
        /// tell its own order from another one. Both Checked and Unchecked go to one handler.
        /// </summary>
        public ActiveOrder()
        {
            InitializeComponent();

            GlobalEvents.OnConnecting += DoConnectingEvent;
            GlobalEvents.OnConnected += DoConnectedEvent;
            GlobalEvents.OnDisconnected += DoDisconnectedEvent;
            GlobalEvents.OnDisconnecting += DoDisconnectingEvent;

            sliderType.Checked += sliderType_OnModeChanged;
            sliderType.Unchecked += sliderType_OnModeChanged;
        }

        private void DoDisconnectingEvent(object sender, OrderEventArgs args)
        {
            if (btnConnect.Dispatcher.CheckAccess())
            {
                if (_order == null)
                    _order = args.Order;

                // An event for another order does not change this order's status; it only locks
                // this control's buttons.
                if (args.Order.OrderId == _order.OrderId)
                {
                    // An order that is already Disconnected is not moved back into Disconnecting.
                    if (_order.ConnectStatus != InternalStatus.Disconnected)
                        _order.ConnectStatus = InternalStatus.Disconnecting;
                    ShowOrderStatus();
                } else
                    SyncOrderStatus(args.Order);
            }
            else
                btnConnect.Dispatcher.Invoke(new OrderEventHandler(DoDisconnectingEvent), DispatcherPriority.Normal, sender, args);
        }

        /// <summary>
        /// An event for its own order sets status to Connecting without saving it; another order's
        /// event locks this control through SyncOrderStatus.
        /// </summary>
        private void DoConnectingEvent(object sender, OrderEventArgs args)
        {
            if (_order == null)
                _order = args.Order;

            if (btnConnect.Dispatcher.CheckAccess())
            {
                if (_order == null)
                    return;

                if (args.Order.OrderId == _order.OrderId)
                {
                    _order.ConnectStatus = InternalStatus.Connecting;
                    ShowOrderStatus();
                }
                else
                    SyncOrderStatus(args.Order);
            }
            else
                btnConnect.Dispatcher.Invoke(new OrderEventHandler(DoConnectingEvent), DispatcherPriority.Normal, sender, args);
        }

        private void DoDisconnectedEvent(object sender, OrderEventArgs args)
        {
            if (btnConnect.Dispatcher.CheckAccess())
            {
                // With AutoReconnect on, a connection that dropped without the user's disconnect is
                // connected again by the control of its own order.
                if (Config.AutoReconnect && !Config.ManualDisconnect)
                {
                    if (args.Order.OrderId == _order.OrderId)
                    {
                        // The status is reset to Disconnected and saved before the Connecting
                        // broadcast and the new connect, which takes its mode from the slider.
                        _order.ConnectStatus = InternalStatus.Disconnected;
                        _order.SaveOrderState();
                        ShowOrderStatus();
                        GlobalEvents.Connecting(this, _order);
                        DoConnect();
                    }
                    else
                        SyncOrderStatus(args.Order);
                }
                else
                {
                    // Without auto-reconnect this branch does not set the status itself; it saves
                    // and redraws whatever status the order already has.
                    if (args.Order.OrderId == _order.OrderId)
                    {
                        _order.SaveOrderState();
                        ShowOrderStatus();
                    }
                    else
                        SyncOrderStatus(args.Order);
                }
            }
            else
                btnConnect.Dispatcher.Invoke(new OrderEventHandler(DoDisconnectedEvent), DispatcherPriority.Normal, sender, args);
        }

        private void DoConnectedEvent(object sender, OrderEventArgs args)
        {
            if (btnConnect.Dispatcher.CheckAccess())
            {
                // Only an event for this order moves it to Connected and saves that state.
                if (args.Order.OrderId == _order.OrderId)
                {
                    _order.ConnectStatus = InternalStatus.Connected;
                    _order.SaveOrderState();
                    ShowOrderStatus();
                }
                else
                    SyncOrderStatus(args.Order);
            } else
                btnConnect.Dispatcher.Invoke(new OrderEventHandler(DoConnectedEvent), DispatcherPriority.Normal, sender, args);
        }

        private void DoConnect()
        {
            // The mode is read from the slider at call time, not from _order.ConnectionMode.
            _order.BeginConnect(sliderType.IsChecked == true ? "openvpn" : "pptp");
        }

        private void DoDisconnect()
        {
            // Redraws before BeginDisconnect, so a status already set to Disconnecting shows its
            // caption before the disconnect starts.
            ShowOrderStatus();
            _order.BeginDisconnect();
        }

        /// <summary>
        /// Acts as a toggle. Error or Disconnected starts a connect, Connected starts a disconnect,
        /// and the transitional states do nothing. The second check sees the status set by the
        /// first, so one call never does both.
        /// </summary>
        public void RunConnect()
        {
            if (_order.ConnectStatus == InternalStatus.Error || _order.ConnectStatus == InternalStatus.Disconnected)
            {
                // The status is saved and the report queued before the broadcast. ManualDisconnect
                // is cleared before connecting so that a later drop can auto-reconnect in
                // DoDisconnectedEvent.
                _order.ConnectStatus = InternalStatus.Connecting;
                _order.SaveOrderState();
                StatsReporter.QueueReportEvent(EventType.RunOrder, _order);
                GlobalEvents.Connecting(this, _order);
                Config.ManualDisconnect = false;
                DoConnect();
            }
            if (_order.ConnectStatus == InternalStatus.Connected)
            {
                _order.ConnectStatus = InternalStatus.Disconnecting;
                _order.SaveOrderState();
                GlobalEvents.Disconnecting(this, _order);
                // Marks this disconnect as requested by the user, so DoDisconnectedEvent does not
                // reconnect afterwards.
                Config.ManualDisconnect = true;
                DoDisconnect();
            }
        }

        private void BtnConnectClick(object sender, RoutedEventArgs e)
        {
            RunConnect();
        }

        private void BtnLogsClick(object sender, RoutedEventArgs e)
        {
            // Loads the current log into the window before ShowDialog opens it.
            _logForm.SetItems(_order.Log);
            _logForm.ShowDialog();
        }

        private void BtnExtendOrderClick(object sender, RoutedEventArgs e)
        {
            // The order id goes into the path passed to App.Site.RunSecuredLink; the
            // change-country link adds sb=change-country.
            App.Site.RunSecuredLink(string.Format("/user/order/?id={0}", _order.OrderId));
        }

        private void BtnChangeCountryClick(object sender, RoutedEventArgs e)
        {
            App.Site.RunSecuredLink(string.Format("/user/order/?id={0}&sb=change-country", _order.OrderId));
        }

        private void sliderType_OnModeChanged(object sender, RoutedEventArgs e)
        {
            // Saves the new mode straight away, using the same checked-means-"openvpn" mapping as
            // DisplayOrder and DoConnect.
            _order.ConnectionMode = (sliderType.IsChecked == true) ? "openvpn" : "pptp";
            _order.SaveOrderState();
        }
    }
}
