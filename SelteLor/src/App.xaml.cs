using System;
using System.Threading;
using System.Windows;
using H.NotifyIcon;
using GaldaTro.Common.Connectors;
using SelteLor.Controls;
using Microsoft.Win32;
using GaldaTro.Common;
using GaldaTro.Common.Types;
using System.Linq;

namespace SelteLor
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App
    {
        public static readonly TrayController Tray = new TrayController();
        public static readonly SiteConnector Site = new SiteConnector();
        public static OrderMonitor OrderMon = new OrderMonitor();
        
        public static bool CanRun = true;

        /// <summary>
        /// Without a "Global\" prefix the mutex name lives in the session namespace, so copies
        /// running in different user sessions do not see each other.
        /// </summary>
        private const string MtxName = "__SelteLorMtx__";

        public static bool Terminating = false;
        static Mutex _mInstance;

        /// <summary>
        /// Обработка закрытия формы
        /// Закрываем линки с соединениями и 
        /// отключаем блокировку шлюзов
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            // Only the first order found Connected is disconnected; ActiveOrder keeps one
            // connection at a time.
            var connections = Config.ActiveOrders.FirstOrDefault(o => o.ConnectStatus == InternalStatus.Connected);
            if (connections != null)
            {
                // The disconnect is marked as manual before it starts, so OnDisconnected does not
                // drop the gateways when the guard is on.
                Config.ManualDisconnect = true;
                connections.BeginDisconnect();
            }

            // Traffic is re-enabled whatever the guard setting, so a block set after an unexpected
            // drop does not outlive the process.
            Router.Default.EnableTraffic();

            Tray.tb.Visibility = Visibility.Collapsed;
            base.OnExit(e);
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Logging starts first so that failures in the rest of startup can be recorded.
            Logger.InitLogger();
            StatsReporter.StartReporter();
            Config.Load(true, true, null);

            bool createNew;
            // The first instance creates and owns the named mutex. A later instance waits up to 5
            // seconds for the owner to release it, as an exiting copy does; otherwise it shows a
            // message and exits with code 1.
            _mInstance = new Mutex(true, MtxName, out createNew);
            if (!createNew)
            {
                try
                {
                    if (!_mInstance.WaitOne(5000))
                    {
                        MessageBox.Show("Another copy of this program is already running!");
                        Environment.Exit(1);
                    }
                }
                catch (Exception er)
                {
                    Logger.Log.Error(er.Message);
                }
            }
            GC.KeepAlive(_mInstance);

            if (Config.CheckForUpdates)
            {
                Updater.Start();
            }

            // With CanRun false, startup stops after the update check and before any event
            // handlers, router setup or windows.
            if (!CanRun)
            {
                return;
            }

            GlobalEvents.OnConnected += OnConnected;
            GlobalEvents.OnDisconnected += OnDisconnected;
            GlobalEvents.OnConnecting += OnConnecting;
            GlobalEvents.OnDisconnecting += OnDisconnecting;
            

            Tray.miEnableGuard.IsChecked = Config.UseGuard;
            Router.Default.InitRouter();
            // The app keeps running when its windows close and ends only on an explicit Shutdown,
            // since it lives in the tray.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            if (Config.HotRestart)
            {
                OnAppRestarted();
            }
            else
            {
                OnAppStarted();
            }
            // Cleared after the restore so the next start goes through OnAppStarted unless the
            // flag is set again.
            Config.HotRestart = false;

            OrderMon.Start();
        }

        void OnDisconnecting(object sender, OrderEventArgs args)
        {
            args.Order.SaveOrderState();
        }

        void OnDisconnected(object sender, OrderEventArgs args)
        {
            if (!CheckAccess())
            {   
                // Invoke is synchronous, so the raising thread waits until the UI thread has
                // handled the event.
                Dispatcher.Invoke(new OrderEventHandler(OnDisconnected), System.Windows.Threading.DispatcherPriority.Normal, sender, args);
                return;
            }

            args.Order.ConnectStatus = InternalStatus.Disconnected;

            var message = "";

            // A mode other than these three leaves the first line of the message empty.
            if (args.Order.ConnectionMode == "openvpn")
            {
                message = "Open VPN connection closed." + Environment.NewLine;    
            }

            if (args.Order.ConnectionMode == "pptp")
            {
                message = "PPTP connection closed." + Environment.NewLine;
            }

            if (args.Order.ConnectionMode == "l2tp")
            {
                message = "L2TP connection closed." + Environment.NewLine;
            }

            message += String.Format("#{0} {1} VPN", args.Order.OrderId, Config.FixOrderType(args.Order.Type)) + Environment.NewLine;
            message += Config.ExpandCountries(args.Order.CountryCodes) + Environment.NewLine;

            var expired = DateTime.Now > args.Order.TimeEnd;
            message += "Time left: " + (expired ? "<expired>" : args.Order.TimeLeft);

            Tray.tb.IconSource = (System.Windows.Media.Imaging.BitmapImage)FindResource("RedIcon");

            var mb = new MessageBalloon { IsError = true, lblMessage = { Text = message } };
            Tray.tb.ShowCustomBalloon(mb, System.Windows.Controls.Primitives.PopupAnimation.Slide, 12000);

            // With the guard on, only a drop the user did not start blocks the gateways; OnExit
            // enables traffic again.
            if (Config.UseGuard && !Config.ManualDisconnect)
            {
                Router.Default.DropGateways();
            }
            
        }

        void OnConnecting(object sender, OrderEventArgs args)
        {
            
        }

        void OnConnected(object sender, OrderEventArgs args)
        {
            if (!CheckAccess())
            {
                Dispatcher.Invoke(new OrderEventHandler(OnConnected), System.Windows.Threading.DispatcherPriority.Normal, sender, args);
                return;
            }

            var message = "";

            if (args.Order.ConnectionMode == "openvpn")
            {
                message = "Open VPN connection established." + Environment.NewLine;    
            }

            if (args.Order.ConnectionMode == "pptp")
            {
                message = "PPTP connection established." + Environment.NewLine;
            }

            if (args.Order.ConnectionMode == "l2tp")
            {
                message = "L2TP connection established." + Environment.NewLine;
            }

            message += String.Format("#{0} {1} VPN", args.Order.OrderId, Config.FixOrderType(args.Order.Type)) + Environment.NewLine;
            message += Config.ExpandCountries(args.Order.CountryCodes) + Environment.NewLine;
            var expired = DateTime.Now > args.Order.TimeEnd;

            message += "Time left: " + (expired ? "<expired>" : args.Order.TimeLeft);

            args.Order.IsActive = true;
            // The status is set before the order is recorded as last used and saved, so the saved
            // state holds Connected.
            args.Order.ConnectStatus = InternalStatus.Connected;

            Config.SetLastUsedOrder(args.Order);
            Tray.tb.IconSource = (System.Windows.Media.Imaging.BitmapImage)FindResource("GreenIcon");
            var mb = new MessageBalloon { IsNormal = true, lblMessage = { Text = message } };
            Tray.tb.ShowCustomBalloon(mb, System.Windows.Controls.Primitives.PopupAnimation.Slide, 16000);

            args.Order.SaveOrderState();
        }

        void OnAppRestarted()
        {
            // Registry.GetValue returns the given default when the value is absent and null when
            // the key is absent. A null or empty name falls back to the logon window below.
            var current = Registry.GetValue(@"HKEY_CURRENT_USER\Software\GaldaTro\Client\HotRestart", "CurrentWindow", "") as string;
            var authorized = Registry.GetValue(@"HKEY_CURRENT_USER\Software\GaldaTro\Client\HotRestart", "Authorized", "False") as string;
            var authorizedBool = false;
            
            var visibleWindow = Registry.GetValue(@"HKEY_CURRENT_USER\Software\GaldaTro\Client\HotRestart", "WindowVisible", "False") as string;
            var visible = false;

            if (!string.IsNullOrEmpty(authorized))
            {
                // Boolean.Parse accepts only "True" or "False", in any case and with surrounding
                // spaces. Any other stored text throws here.
                authorizedBool = Boolean.Parse(authorized);
            }

            if (!string.IsNullOrEmpty(visibleWindow))
            {
                visible = Boolean.Parse(visibleWindow);
            }

            // The tray window is never shown, so a snapshot naming it counts as no window.
            if (string.IsNullOrEmpty(current) || current.Contains("TrayController"))
            {
                Config.Authorized = false;
                current = "FrmLogon";
                visible = true;
            }
           
            Config.Authorized = authorizedBool;
            
            // FrmLogonDemo is tested before FrmLogon because its name contains "FrmLogon". In the
            // reverse order a demo snapshot would open the plain logon window.
            if (current.Contains("FrmLogonDemo"))
            {
                // A window of the same type that is already the main window is kept as it is, and
                // the saved visibility is not applied to it.
                if (Current.MainWindow is FrmLogonDemo)
                {
                    return;
                }

                Current.MainWindow = new FrmLogonDemo { Visibility = visible ? Visibility.Visible : Visibility.Collapsed };
               
                return;
            }

            if (current.Contains("FrmLogon"))
            {
                if (Current.MainWindow is FrmLogon)
                {
                    return;
                }

                Current.MainWindow = new FrmLogon { Visibility = visible ? Visibility.Visible : Visibility.Collapsed };
                return;
            }

            // A name that matches none of the three checks leaves this method without opening any
            // window.
            if (current.Contains("MainWindow"))
            {
                if (Current.MainWindow is MainWindow)
                {
                    return;
                }

                // The main window reads the client data and the orders as it opens, so they are
                // loaded first, as the logon window's sign-in loads them.
                try
                {
                    Site.Demo = false;
                    Site.Connect(null, null);
                }
                catch (Exception ex)
                {
                    // A failed sign-in drops the restored authorization and falls back to the
                    // logon window instead of opening the main window.
                    Logger.Log.Error(ex.Message, ex);
                    Config.Authorized = false;
                    Tray.ShowLogonWindow();
                    return;
                }

                Current.MainWindow = new MainWindow { Visibility = visible ? Visibility.Visible : Visibility.Collapsed };
            }
        }

        void OnAppStarted()
        {
            if (Config.StartLastUsed)
            {
                var window = Tray.ShowLogonWindow();

                // Automatic sign-in needs SaveLogin plus a stored login and password. Otherwise
                // the logon window waits for the user.
                if (!Config.SaveLogin)
                {
                    return;
                }

                if (String.IsNullOrEmpty(Config.SiteLogin) || String.IsNullOrEmpty(Config.SitePassword))
                {
                    return;
                }

                // Sign-in runs only when a window was returned.
                if (window != null)
                {
                    window.Login();
                }
            }
            else
            {
                Tray.ShowLogonWindow();
            }
        }

        private void ApplicationLoadCompleted(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {

        }

        private void ApplicationDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // The exception is marked handled only when one is present, so the app logs it and
            // keeps running instead of ending.
            if (e.Exception != null)
            {
                Logger.Log.Error(e.Exception.Message, e.Exception);
                e.Handled = true;
            }
        }
    }
}
