/*
 * Hosts the tray icon in a window that is never shown, and its context menu and double-click drive
 * navigation between the logon windows and the main window. The menu items shown are worked out
 * again on each open from Config.Authorized. ShowLogonWindow reuses a demo or logon window that is
 * already the application's main window, or creates a new FrmLogon, and returns it as
 * ILogonWindow. The guard item toggles Config.UseGuard and switches traffic through
 * Router.Default, but only while no active order is in the Prepared state.
 */
using System.Linq;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using GaldaTro.Common;
using GaldaTro.Common.Connectors;
using GaldaTro.Common.Types;

namespace SelteLor
{
    /// <summary>
    /// Interaction logic for TrayController.xaml
    /// </summary>
    public partial class TrayController : Window
    {
        #region Constructor

        /// <summary>
        /// Default constructor
        /// </summary>
        public TrayController()
        {
            InitializeComponent();
            // The window is never shown, so the icon is created here rather than on Loaded.
            tb.ForceCreate(false);
        }

        #endregion

        #region EventHandlers

        void MiLoginDataClick(object sender, RoutedEventArgs e)
        {
        }

        #endregion

        #region Internal procedures and functions

        /// <summary>
        /// Restores and activates whatever window is currently the application's main window,
        /// whatever its type.
        /// </summary>
        private void ShowMainWindow()
        {
            Application.Current.MainWindow.Visibility = Visibility.Visible;
            Application.Current.MainWindow.Activate();
            Application.Current.MainWindow.ShowInTaskbar = true;
            Application.Current.MainWindow.WindowState = WindowState.Normal;

            var mainWindow = Application.Current.MainWindow as MainWindow;
            if (mainWindow != null)
                mainWindow.Activate();
        }

        public ILogonWindow ShowLogonWindow()
        {
            // A demo window already open is brought back and returned as is, so signing in from
            // the tray does not replace it with the regular logon form.
            var demoWindow = Application.Current.MainWindow as FrmLogonDemo;
            if (demoWindow != null)
            {
                demoWindow.Visibility = Visibility.Visible;
                demoWindow.Activate();
                demoWindow.ShowInTaskbar = true;
                demoWindow.WindowState = WindowState.Normal;
                return demoWindow;
            }

            var wind = Application.Current.MainWindow as FrmLogon;
            if (wind == null)
            {
                // Only created when the main window is not already a FrmLogon, so repeated calls
                // reuse one logon window.
                Application.Current.MainWindow = new FrmLogon();
            }
            Application.Current.MainWindow.Visibility = Visibility.Visible;
            Application.Current.MainWindow.Activate();
            Application.Current.MainWindow.ShowInTaskbar = true;
            Application.Current.MainWindow.WindowState = WindowState.Normal;

            return Application.Current.MainWindow as ILogonWindow;
        }

        #endregion

        #region UI eventhandlers

        private void MiShowMainClick(object sender, RoutedEventArgs e)
        {
            ShowMainWindow();
        }

        private void MiExitClick(object sender, RoutedEventArgs e)
        {
            // Set before Shutdown so the flag is already true while the application's windows are
            // closing.
            App.Terminating = true;
            Application.Current.Shutdown();
        }

        private void MiEnableGuardClick(object sender, RoutedEventArgs e)
        {
            // Reads the checked state after the click has toggled it, so checked means the user
            // has just turned the guard on.
            if (miEnableGuard.IsChecked)
            {
                Config.UseGuard = true;

                // All is true for an empty list, so with no active orders traffic is always
                // switched; any order in the Prepared state leaves traffic as it is and only the
                // setting changes.
                if (Config.ActiveOrders.All(o => o.ConnectStatus != InternalStatus.Prepared))
                    Router.Default.DisableTraffic();
                return;
            }
            else
            {
                Config.UseGuard = false;

                if (Config.ActiveOrders.All(o => o.ConnectStatus != InternalStatus.Prepared))
                    Router.Default.EnableTraffic();
            }
        }

        private void TbTrayMouseDoubleClick(object sender, RoutedEventArgs e)
        {
            if (Config.Authorized)
                ShowMainWindow();
            else
                ShowLogonWindow();
        }

        private void TbPreviewTrayContextMenuOpen(object sender, RoutedEventArgs e)
        {
            // Every item is reset to visible first, so the collapses below apply only to the
            // current state and none carry over from the last time the menu opened.
            miEnableGuard.Visibility = Visibility.Visible;
            miExit.Visibility = Visibility.Visible;
            miLoginData.Visibility = Visibility.Visible;
            miShowMain.Visibility = Visibility.Visible;
            miLogin.Visibility = Visibility.Visible;
            miVisitSite.Visibility = Visibility.Visible;
            miCabinet.Visibility = Visibility.Visible;
            miLogoff.Visibility = Visibility.Visible;

// ReSharper disable RedundantCheckBeforeAssignment
            if (Config.Authorized)
            {
                miLoginData.Header = Config.SiteLogin;
                miLogin.Visibility = Visibility.Collapsed;
                miVisitSite.Visibility = Visibility.Collapsed;
            }
            else
            {
                miLoginData.Visibility = Visibility.Collapsed;
                miShowMain.Visibility = Visibility.Collapsed;
                miCabinet.Visibility = Visibility.Collapsed;
                miLogoff.Visibility = Visibility.Collapsed;
            }
// ReSharper restore RedundantCheckBeforeAssignment
        }

        private void MiVisitSiteClick(object sender, RoutedEventArgs e)
        {
            Process.Start("http://galdatro.net");
        }

        private void MiLoginClick(object sender, RoutedEventArgs e)
        {
            ShowLogonWindow();
        }

        private void MiCabinetClick(object sender, RoutedEventArgs e)
        {
            // A new connector is created for each click, and only the relative path is passed to
            // it.
            var connector = new SiteConnector();
            connector.RunSecuredLink("/user/orders/");
        }

        private void MiLogoffClick(object sender, RoutedEventArgs e)
        {
            // Cleared first so the tray double-click and menu treat the session as signed out; the
            // main window is only hidden, and because it is still the main window a new FrmLogon
            // is created and made the main window by ShowLogonWindow.
            Config.Authorized = false;
            var mainWindow = Application.Current.MainWindow as MainWindow;
            if (mainWindow != null)
                mainWindow.Hide();

            ShowLogonWindow();
        }

        #endregion
    }
}
