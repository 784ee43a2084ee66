/*
 * Lists the user's orders in a panel and keeps a shown IP address and country up to date. The
 * constructor starts a polling thread that checks the shared _doScan flag every pass. When the
 * flag is set, the thread asks App.Site for fresh data and writes it to the labels through the
 * dispatcher; the connect and disconnect events set that flag. Order change events from
 * GlobalEvents are moved onto the UI thread and then either update one order control in place or
 * rebuild the whole panel through SetControls, which fills pnlControls according to the current
 * State. Closing the window only hides it, and several buttons open pages of the website.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using GaldaTro.Common;
using GaldaTro.Common.Connectors;
using SelteLor.Controls;
using System.Linq;
using System.Windows.Threading;

namespace SelteLor
{
    public partial class MainWindow : Window
    {
        #region Members

        /// <summary>
        /// Chooses what SetControls builds: Demo shows one demo order, Active shows the active and
        /// history lists, and Settings shows the settings control.
        /// </summary>
        private enum State
        {
            Demo,
            Active,
            Settings
        }

        /// <summary>
        /// Lets SetIpData queue a call to itself on the dispatcher when it is reached from the
        /// polling thread.
        /// </summary>
        private delegate void SimpleDelegate();

        /// <summary>
        /// The parameterless SetControls reads this field, so each handler stores the new state
        /// here before it calls SetControls.
        /// </summary>
        private State _state;
        /// <summary>
        /// The UI-thread event handlers and the polling thread both write this flag; it starts true
        /// so that the first pass of the loop looks up the IP data at once.
        /// </summary>
        private bool _doScan = true;

        #endregion

        #region Constructor

        public MainWindow()
        {
            InitializeComponent();

            // следим за изменениями в состоянии пользователей
            GlobalEvents.OnOrderChanged += DoOrderChanged;
            GlobalEvents.OnConnected += DoConnected;
            GlobalEvents.OnDisconnected += DoDisconnected;

            lblText.Text = Config.TextTop;

            // Starts polling last, after the handlers are subscribed and the labels exist, because
            // SetIpData writes to lblIp and lblCountry.
            StartIpUpdate();
        }

        #endregion

        /// <summary>
        /// Обновление IP-адреса и страны владельца
        /// </summary>
        /// <returns>Возвращает false при ошибке обновления</returns>
        private bool UpdateIpConfig()
        {
            try
            {
                // An exception is logged and turned into false, so DoUpdateIpConfig treats it like
                // any other failed lookup and sets _doScan again for a retry.
                return App.Site.DoGetUserCountries();
            }
            catch (Exception ex)
            {
                Logger.Log.Error(ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// Обнаружить изменение IP-адреса
        /// </summary>
        private void StartIpUpdate()
        {
            // The thread runs DoUpdateIpConfig, whose loop ends only once App.Terminating becomes
            // true.
            var t = new System.Threading.Thread(DoUpdateIpConfig);
            t.Start();
        }

        private void DoUpdateIpConfig()
        {
            // Counts passes since the last forced refresh.
            int count = 0;
            while (!App.Terminating)
            {
                // The flag is cleared before the lookup, so a connect or disconnect during it asks
                // for another; a failed lookup sets it again and is retried on every pass until
                // one succeeds.
                if (_doScan)
                {
                    _doScan = false;

                    if (UpdateIpConfig())
                        SetIpData();
                    else
                        _doScan = true;
                }

                // The 2000 passed here sets the spacing between passes of the loop.
                ThreadEx.SleepEx(System.Threading.Thread.CurrentThread, 2000);

                count++;

                // The test first holds on the 121st pass after a reset, when count reaches 121.
                // count then goes back to 0 and the flag is set, so the lookup repeats at
                // intervals even when no connect or disconnect event arrives.
                if (count > 120)
                {
                    count = 0;
                    _doScan = true;
                }
            }
        }

        private void SetIpData()
        {
            // On the polling thread CheckAccess returns false, so the method calls itself on the
            // dispatcher, and that second call takes the else branch; Invoke blocks the polling
            // thread until the labels are written.
            if (!this.Dispatcher.CheckAccess())
                this.Dispatcher.Invoke(new SimpleDelegate(SetIpData), DispatcherPriority.Normal, null);
            else
            {
                // The labels are read from Config.IpData, not from a return value, so they show
                // whatever that object holds at this moment.
                lblIp.Text = Config.IpData.Ip;
                lblCountry.Text = Config.IpData.Country;
            }
        }

        #region GlobalEvents

        /// <summary>
        /// Пользователь отключен
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void DoDisconnected(object sender, OrderEventArgs args)
        {
            // Setting the flag only asks for a lookup; the polling thread runs it on its next
            // pass, at most one pause later.
            _doScan = true;
        }

        /// <summary>
        /// Пользователь подключен
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void DoConnected(object sender, OrderEventArgs args)
        {
            // Treated like a disconnect: the IP data is looked up again on the next pass.
            _doScan = true;
        }

        /// <summary>
        /// Событие изменения существующего заказа
        /// </summary>
        /// <param name="change">Тип события</param>
        /// <param name="order">Изменившийся заказ</param>
        private void DoOrderChanged(OrderChange change, InternalOrderEntry order)
        {
            // The event may be raised on any thread, so it is raised again on the UI thread with
            // the same arguments, and the return keeps the body from running twice.
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new OrderChangedHandler(DoOrderChanged), DispatcherPriority.Normal, change, order);
                return;
            }

            // A null order is dropped before the switch, so even Update and Add
            // rebuild nothing when they arrive without an order.
            if (order == null)
                return;

            switch (change)
            {
                // Remove and Modify both work on an existing control. It is found by OrderId among
                // the panel children that implement IOrderContainer, so OfType skips the headings
                // and the button.
                case OrderChange.Remove:
                case OrderChange.Modify:
                    
                    // ищем контрол для этого заказа
                    var ctl = pnlControls.Children.OfType<IOrderContainer>().FirstOrDefault(c => c.Order.OrderId == order.OrderId);
                    // When no control matches, the event is logged and ignored. This happens, for
                    // example, in Settings state, where the panel holds only the settings control.
                    if (ctl == null)
                    {
                        Logger.Log.Error("Unable to find child for order with id = " + order.OrderId);
                        return;
                    }
                    
                    // пользователь удален - удаляем контрол
                    if (change == OrderChange.Remove)
                    {
                        // Children.Remove needs the element itself, while ctl is typed as the
                        // interface, so it is cast back to UserControl.
                        pnlControls.Children.Remove((System.Windows.Controls.UserControl)ctl);
                        return;
                    }

                    // пользователь изменен - вызываем рефреш
                    ctl.Order = order;
                    // The control redraws itself from the new entry it was just given.
                    ctl.RefreshView();
                    
                    break;

                // Update and Add do not insert a single control; they rebuild the whole panel from
                // Config in the current state.
                case OrderChange.Update:
                    SetControls();
                    break;

                case OrderChange.Add:
                    SetControls();
                    break;
            }
        }

        #endregion

        #region UI events

        /// <summary>
        /// Нажатие на кнопку "Get VPN/Demo today"
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BtnGetFullClick(object sender, RoutedEventArgs e)
        {
            // Formats the prices path under the site base and opens it with Process.Start.
            System.Diagnostics.Process.Start(string.Format("{0}/prices/", "http://vpnsite.example"));
        }

        /// <summary>
        /// Goes back to the order lists from any other view.
        /// </summary>
        private void BtnDashBoardClick(object sender, RoutedEventArgs e)
        {
            _state = State.Active;
            SetControls();
        }

        private void WindowInitialized(object sender, EventArgs e)
        {
            // Config.Demo picks one of two button layouts; the other layout is set to Hidden, so
            // it still keeps its layout space.
            if (Config.Demo)
            {
                threeButtonsGrid.Visibility = Visibility.Visible;
                twoButtonsGrid.Visibility = Visibility.Hidden;
            }
            else
            {
                threeButtonsGrid.Visibility = Visibility.Hidden;
                twoButtonsGrid.Visibility = Visibility.Visible;
            }

            lblIp.Text = Config.IpData.Ip;
            lblCountry.Text = Config.IpData.Country;

            // The first build of the panel follows the same demo flag as the button layout.
            _state = Config.Demo ? State.Demo : State.Active;
            SetControls();

            // Only ActiveOrder controls are searched, and those exist only in Active state, so in
            // demo mode nothing connects; if the stored id matches no shown order, nothing happens
            // either.
            if (Config.StartLastUsed)
            {
                int orderId = Config.GetLastUsedOrder();
                var ctl = pnlControls.Children.OfType<ActiveOrder>().FirstOrDefault(o => o.Order.OrderId == orderId);
                if (ctl != null)
                    ctl.RunConnect();
            }
        }

        /// <summary>
        /// Stores the given state and then rebuilds, the same as setting _state and calling the
        /// parameterless overload.
        /// </summary>
        private void SetControls(State state)
        {
            _state = state;
            SetControls();
        }

        private void SetControls()
        {
            // Each call rebuilds from nothing, so after any rebuild DoOrderChanged can find only
            // the newly created controls.
            pnlControls.Children.Clear();

            switch (_state)
            {
                case State.Demo:
                    {
                        // The demo view shows only the first entry of Config.ActiveOrders.
                        var ctl = new DemoOrder
                                  {
                                      Order = Config.ActiveOrders[0],
                                      HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                                      VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
                                  };
                        pnlControls.Children.Add(ctl);
                    }
                    break;

                case State.Active:

                    #region ActiveOrder

                    var activeOrders = Config.ActiveOrders;
                    // With two active orders, for example, the panel gets a heading followed by
                    // two ActiveOrder controls. With none, it gets a red notice and a button that
                    // opens the prices page.
                    if (activeOrders.Count > 0)
                    {
                        var tb1 = new System.Windows.Controls.TextBlock
                                  {
                                      Foreground = new SolidColorBrush(Colors.Black),
                                      Text = "Active orders:",
                                      FontSize = 18,
                                      FontWeight = System.Windows.FontWeights.Bold,
                                      Margin = new Thickness(0, 8, 26, 0),
                                  };

                        pnlControls.Children.Add(tb1);

                        foreach (var order in activeOrders)
                        {
                            var ctl = new ActiveOrder
                                      {
                                          HorizontalAlignment = HorizontalAlignment.Stretch,
                                          VerticalAlignment = VerticalAlignment.Stretch,
                                          Order = order,
                                          Margin = new Thickness(6, 8, 26, 0),
                                      };
                            pnlControls.Children.Add(ctl);
                        }
                    }
                    else
                    {
                        var tb1 = new System.Windows.Controls.TextBlock
                        {
                            Foreground = new SolidColorBrush(Color.FromArgb(255, 204, 0, 0)),
                            Text = "You do not have active orders.",
                            FontSize = 18,
                            FontWeight = System.Windows.FontWeights.Bold,
                            Margin = new Thickness(20),
                        };

                        pnlControls.Children.Add(tb1);

                        // Takes its style from btnSyncNow so the created button looks like the
                        // window's own buttons.
                        var btn = new System.Windows.Controls.Button
                                  {
                                      Height = 50,
                                      HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                                      VerticalAlignment = System.Windows.VerticalAlignment.Top,
                                      FontFamily = new FontFamily("/SelteLor;component/Fonts/#Myriad Pro"),
                                      FontSize = 21.333,
                                      Foreground = new SolidColorBrush(Colors.White),
                                      Style = btnSyncNow.Style,
                                      Width = 180,
                                      Margin = new Thickness(20),
                                      Content = "Order VPN now",
                                  };
                        btn.Click += BtnPricesClick;

                        pnlControls.Children.Add(btn);
                    }

                    #endregion

                    #region ExpiredOrder

                    // The history section is built after the active section whatever the active
                    // count is; when there are no expired orders it adds nothing, not even a
                    // heading.
                    var expOrders = Config.ExpiredOrders;
                    if (expOrders.Count > 0)
                    {
                        var tb1 = new System.Windows.Controls.TextBlock
                                  {
                                      Foreground = new SolidColorBrush(Colors.Black),
                                      Text = "History orders:",
                                      FontSize = 18,
                                      FontWeight = System.Windows.FontWeights.Bold,
                                      Margin = new Thickness(0, 12, 24, 0),
                                  };
                        pnlControls.Children.Add(tb1);

                        foreach (var order in expOrders)
                        {
                            var ctl = new ExpiredOrder
                                      {
                                          HorizontalAlignment = HorizontalAlignment.Stretch,
                                          VerticalAlignment = VerticalAlignment.Stretch,
                                          Order = order,
                                          Margin = new Thickness(9, 12, 24, 0),
                                      };
                            pnlControls.Children.Add(ctl);
                        }
                    }

                    // The enabled states mark the current view: Active disables Dashboard and
                    // enables Settings, Settings does the opposite, and Demo leaves both as they
                    // were.
                    btnSettings.IsEnabled = true;
                    btnDashBoard.IsEnabled = false;

                    #endregion

                    break;

                case State.Settings:
                    {
                        var ctl = new Settings
                                  {
                                      HorizontalAlignment = HorizontalAlignment.Stretch,
                                      VerticalAlignment = VerticalAlignment.Stretch,
                                  };

                        pnlControls.Children.Add(ctl);

                        btnSettings.IsEnabled = false;
                        btnDashBoard.IsEnabled = true;
                    }
                    break;
            }
        }

        /// <summary>
        /// Логон
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BtnLoginFullClick(object sender, RoutedEventArgs e)
        {
            // FrmLogon becomes Application.Current.MainWindow and is shown before this window is
            // asked to close.
            Application.Current.MainWindow = new FrmLogon();
            Application.Current.MainWindow.Show();
            Close();
        }

        private void BtnSettingsClick(object sender, RoutedEventArgs e)
        {
            _state = State.Settings;
            SetControls();
        }

        private void BtnCheckIpClick(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start(string.Format("{0}/report/", "http://vpnsite.example"));
        }

        private void WindowStateChanged(object sender, EventArgs e)
        {
            // Minimizing removes the taskbar button; any other window state makes the window
            // visible and restores the button.
            if (WindowState == WindowState.Minimized)
            {
                Window.ShowInTaskbar = false;
                return;
            }

            Window.Visibility = Visibility.Visible;
            Window.ShowInTaskbar = true;
        }

        private void WindowClosing(object sender, CancelEventArgs e)
        {
            // The close is cancelled and the window is only hidden, so the window object and its
            // polling thread stay alive.
            e.Cancel = true;

            Window.Visibility = Visibility.Hidden;
            Window.ShowInTaskbar = false;
        }
        #endregion

        #region Sync

        /// <summary>
        /// Запуск синхронизации
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void btnSyncNow_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any exception from the connect call is logged and reported in a message box
                // instead of leaving the click handler.
                App.Site.Connect(null, null);
            }
            catch (Exception ex)
            {
                Logger.Log.Error(ex.Message, ex);
                MessageBox.Show("Error occured while updating order list!");
            }
        }

        #endregion

        #region Links

        /// <summary>
        /// Each link handler formats a fixed path under the same site base and opens it with
        /// Process.Start.
        /// </summary>
        private void BtnWhyVpnClick(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start(string.Format("{0}/why/", "http://vpnsite.example"));
        }

        /// <summary>
        /// Also used as the click handler of the button that SetControls creates when there are no
        /// active orders.
        /// </summary>
        private void BtnPricesClick(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start(string.Format("{0}/prices/", "http://vpnsite.example"));
        }

        private void BtnTutorialsClick(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start(string.Format("{0}/tutorials/", "http://vpnsite.example"));
        }

        private void BtnFaqClick(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start(string.Format("{0}/faq/", "http://vpnsite.example"));
        }

        private void BtnSupportClick(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start(string.Format("{0}/contact/", "http://vpnsite.example"));
        }

        #endregion

        private void ActiveOrder_Loaded(object sender, RoutedEventArgs e)
        {
        }
    }
}
