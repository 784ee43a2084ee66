/*
 * Runs the sign-in window, which collects the account credentials, saves them to Config and signs
 * in on a background worker while the logon panel is swapped for a waiter control showing progress
 * or errors. BeginConnect is the one entry point for every attempt: the login button, the Return
 * key, the waiter's Retry button and the ILogonWindow.Login call all go through it.
 * ConnectCompleted then shows the error, restores the logon panel on cancel, or marks the session
 * authorized and replaces this window with MainWindow as the application's main window.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using GaldaTro.Common;
using GaldaTro.Common.Connectors;
using GaldaTro.Common.Types;
using log4net;

namespace SelteLor
{
    /// <summary>
    /// Логика взаимодействия для FrmLogon.xaml
    /// </summary>
    public partial class FrmLogon : Window, ILogonWindow
    {
        /// <summary>
        /// Base address for the sign-in status text and for the prices and recovery pages, which
        /// are built by appending a relative path.
        /// </summary>
        private const string SiteUri = "http://galdatro.net";

        /// <summary>
        /// A single worker is reused for every attempt, and its handlers are attached once in the
        /// constructor; it is set up to report progress and accept cancellation.
        /// </summary>
        private readonly BackgroundWorker _connector =
            new BackgroundWorker
            {
                WorkerReportsProgress = true,
                WorkerSupportsCancellation = true
            };
        #region Constructor

        /// <summary>
        /// Конструктор формы.
        /// Показывает текущие IP-адрес и страну.
        /// </summary>
        public FrmLogon()
        {
            InitializeComponent();
            _connector.DoWork += StartConnect;
            _connector.RunWorkerCompleted += ConnectCompleted;
            waiterUserControl.OnRetry += BtnRetryClick;
            waiterUserControl.OnRetype += BtnRetypeLoginClick;

            try
            {
                // The labels are filled from Config.IpData after this call; if the call or the
                // reads throw, the error is logged and both labels show Unknown, so the window
                // still opens.
                App.Site.GetDemoCountries(null, null);
                lblCountry.Text = Config.IpData.Country;
                lblIp.Text = Config.IpData.Ip;
            }
            catch (Exception ex)
            {
                Logger.Log.Error(ex.Message, ex);
                lblCountry.Text = "Unknown";
                lblIp.Text = "Unknown";
            }
        }
        #endregion

        private void BtnFreeDemoClick(object sender, RoutedEventArgs e)
        {
            // The typed e-mail is carried over to the demo window, which becomes the application's
            // main window before this one closes.
            var window = new FrmLogonDemo
            {
                edEmail = {Text = edEmail.Text}
            };
            Application.Current.MainWindow = window;
            window.Show();
            Close();
        }

        private void BtnLoginClick(object sender, RoutedEventArgs e)
        {
            Config.SiteLogin = edEmail.Text;
            Config.SitePassword = edPassword.PasswordBox.Password;
            // IsChecked is a nullable bool, so an indeterminate checkbox leaves the stored
            // SaveLogin value unchanged.
            if (chSaveLogin.IsChecked != null) Config.SaveLogin = chSaveLogin.IsChecked.Value;
            Config.Save();
            BeginConnect();
        }

        private void BeginConnect()
        {
            // RunWorkerAsync throws if the worker is still running, so a second click or Return
            // during an attempt is ignored.
            if (_connector.IsBusy)
                return;
            waiterUserControl.SetError(false);
            waiterUserControl.ClearText();
            waiterUserControl.Visibility = Visibility.Visible;
            waiterUserControl.FirstLine = string.Format("Connecting to server {0}", SiteUri);
            waiterUserControl.SecondLine = string.Format(" as \"{0}\"", Config.SiteLogin);
            waiterUserControl.btnRetry.IsEnabled = false;
            waiterUserControl.btnRetype.IsEnabled = false;
            waiterUserControl.imgThrobber.Visibility = Visibility.Visible;
            pnlLogon.Visibility = Visibility.Collapsed;
            // Clears the demo flag on the shared connector before it is passed to the worker as
            // its argument.
            App.Site.Demo = false;
            _connector.RunWorkerAsync(App.Site);
        }

        /// <summary>
        /// Runs on a background thread, so it must not touch controls; Connect gets both the worker
        /// and the event args, so it can report progress, see cancellation and set the outcome read
        /// in ConnectCompleted.
        /// </summary>
        private void StartConnect(object sender, DoWorkEventArgs e)
        {
            var worker = (BackgroundWorker)sender;
            // ReSharper disable PossibleNullReferenceException
            var connector = (SiteConnector)e.Argument;
            // ReSharper restore PossibleNullReferenceException
            connector.Connect(worker, e);
        }

        /// <summary>
        /// Runs on the UI thread after the worker finishes; Error is checked before Cancelled, so a
        /// thrown exception always shows as an error even if cancellation was also requested.
        /// </summary>
        private void ConnectCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)   // Exception thrown
            {
                // The error message replaces the progress text, and Retry and Retype are enabled
                // so the user can try again with or without editing the credentials.
                waiterUserControl.Visibility = Visibility.Visible;
                waiterUserControl.SetError(true);
                waiterUserControl.ClearText();
                waiterUserControl.FirstLine = e.Error.Message;
                waiterUserControl.btnRetry.IsEnabled = true;
                waiterUserControl.btnRetype.IsEnabled = true;
                waiterUserControl.imgThrobber.Visibility = Visibility.Hidden;
            }
            else if (e.Cancelled)  // Cancel pressed
            {
                waiterUserControl.Visibility = Visibility.Collapsed;
                pnlLogon.Visibility = Visibility.Visible;
                waiterUserControl.btnRetry.IsEnabled = true;
                waiterUserControl.btnRetype.IsEnabled = true;
                waiterUserControl.imgThrobber.Visibility = Visibility.Hidden;
            }
            else
            {
                // Authorized is what the tray menu and the tray double-click use to decide whether
                // to offer the main window or the logon window.
                Config.Authorized = true;
                Config.Demo = false;
                Application.Current.MainWindow = new MainWindow();
                Application.Current.MainWindow.Show();
                StatsReporter.QueueReportEvent(EventType.RunApp, null);
                Close();
            }
        }

        #region EventHandlers

        private void BtnRetryClick(object sender, RoutedEventArgs e)
        {
            BeginConnect();
        }

        private void BtnRetypeLoginClick(object sender, RoutedEventArgs e)
        {
            waiterUserControl.Visibility = Visibility.Collapsed;
            pnlLogon.Visibility = Visibility.Visible;
        }
        #endregion

        #region UI eventhandlers

        private void WindowInitialized(object sender, EventArgs e)
        {
            chSaveLogin.IsChecked = Config.SaveLogin;
            edEmail.Text= Config.SiteLogin;
            edPassword.PasswordBox.Password= Config.SitePassword;
        }

        private void BtnGetVpnClick(object sender, RoutedEventArgs e)
        {
            Process.Start(string.Format("{0}/prices/", SiteUri));
        }
        #endregion

        #region ILogonWindow implementation

        /// <summary>
        /// Only starts the asynchronous attempt and returns at once; the true result does not mean
        /// the sign-in succeeded, which is known only in ConnectCompleted.
        /// </summary>
        public bool Login()
        {
            BeginConnect();
            return true;
        }

        #endregion

        private void BtnRestoreClick(object sender, RoutedEventArgs e)
        {
            // The else binds to the inner if: with the guard on, answering No returns without
            // opening the page, and answering Yes enables traffic first; with the guard off the
            // page opens directly.
            if (Config.UseGuard)
                if(MessageBox.Show("To complete password recovery connection guard must be disabled. Disable it now?",
                    "Warning", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    Router.Default.EnableTraffic();
                }
                else
                    return;

            Process.Start(string.Format("{0}/recover/", SiteUri));
        }

        private void EdEmail_OnKeyDown(object sender, KeyEventArgs e)
        {
            
        }

        private void EdPassword_OnKeyDown(object sender, KeyEventArgs e)
        {
            
        }

        /// <summary>
        /// PreviewKeyDown tunnels from the window down, so Return pressed in any child control runs
        /// the same save-and-connect steps as the login button.
        /// </summary>
        private void FrmLogon_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                Config.SiteLogin = edEmail.Text;
                Config.SitePassword = edPassword.PasswordBox.Password;
                if (chSaveLogin.IsChecked != null) Config.SaveLogin = chSaveLogin.IsChecked.Value;
                Config.Save();
                BeginConnect();
            }
        }
    }
}
