/*
 * Demo sign-in window that drives two background workers against the shared App.Site connector. On
 * first activation it fetches the demo server list and fills the country combo. Login click,
 * Return or Login() then connects with the chosen server's code. Success marks Config authorized,
 * makes a new MainWindow the application's main window and closes this one. Errors and
 * cancellations from either worker appear in the waiter control, and Retry re-runs the country
 * fetch.
 */
using System;
using System.Windows;
using System.ComponentModel;
using System.Windows.Input;
using GaldaTro.Common;
using GaldaTro.Common.Connectors;
using GaldaTro.Common.Types;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

namespace SelteLor
{
	/// <summary>
	/// Interaction logic for FrmLogonDemo.xaml
	/// </summary>
	public partial class FrmLogonDemo : ILogonWindow
	{
		public FrmLogonDemo ()
		{
			InitializeComponent();

			// The workers are started from the UI thread, so their completed handlers run there
			// and can touch controls directly.
			_countriesWorker.RunWorkerCompleted += GetCountriesCompleted;
			_countriesWorker.DoWork += StartGetDemoCountries;

			_connWorker.RunWorkerCompleted += ConnectCompleted;
			_connWorker.DoWork += StartConnect;

			waiterUserControl.Visibility = Visibility.Collapsed;
			waiterUserControl.btnRetype.Visibility = Visibility.Collapsed;
			waiterUserControl.OnRetry += BtnRetryOnClick;

			lblText.Text = Config.TextLogon;
		}

		#region Connect

		private void StartConnect(object sender, DoWorkEventArgs e) {
			var worker = (BackgroundWorker)sender;
			// The argument is the App.Site passed to RunWorkerAsync. Any cancellation or error
			// produced inside Connect is what ConnectCompleted receives.
			var site = (SiteConnector)e.Argument;

			site.Connect(worker, e);
		}


		private void ConnectCompleted(object sender, RunWorkerCompletedEventArgs e) {
			if (e.Error != null) {
				waiterUserControl.Visibility = Visibility.Visible;
				waiterUserControl.FirstLine = e.Error.Message;
				waiterUserControl.btnRetry.IsEnabled = true;
				waiterUserControl.btnRetype.Visibility = Visibility.Collapsed;
				waiterUserControl.imgThrobber.Visibility = Visibility.Hidden;
				return;
			}

			if (e.Cancelled) {
				waiterUserControl.Visibility = Visibility.Visible;
				waiterUserControl.FirstLine = "Cancelled";
				waiterUserControl.btnRetry.IsEnabled = true;
				waiterUserControl.btnRetype.IsEnabled = true;
				waiterUserControl.imgThrobber.Visibility = Visibility.Hidden;
				return;
			}


			// Reaching here means neither error nor cancellation. MainWindow is reassigned before
			// Close so the application still has a main window once this one closes.
			Config.Authorized = true;

			waiterUserControl.Visibility = Visibility.Collapsed;
			pnlUser.Visibility = Visibility.Visible;

			Application.Current.MainWindow = new MainWindow();
			Application.Current.MainWindow.Show();

			GaldaTro.Common.StatsReporter.QueueReportEvent(EventType.RunDemo,null);
			Close();
		}

		#endregion

		#region Events


		private void BtnRetryOnClick(object sender, RoutedEventArgs routedEventArgs) {
			BeginGetCountries();
		}

		private void BtnLoginFullClick(object sender, RoutedEventArgs e) {
			// Carries the typed email into the full logon window, makes that window the main
			// window, then closes this one.
			var frm = new FrmLogon {
				edEmail = { Text = edEmail.Text }
			};

			Application.Current.MainWindow = frm;
			frm.Show();
			Close();
		}

		private void WindowInitialized(object sender, EventArgs e) {
		}

		#endregion

		#region Methods
		/// <summary>
		/// Lets only the first activation start the country fetch. BeginGetCountries clears the
		/// flag and nothing sets it back, so later fetches come only from Retry.
		/// </summary>
		bool _allowGetCountries = true;

		private void BeginGetCountries() {
			_allowGetCountries = false;
			waiterUserControl.Visibility = Visibility.Visible;
			waiterUserControl.FirstLine = "Fetching countries list...";
			waiterUserControl.btnRetry.IsEnabled = false;
			waiterUserControl.btnRetype.IsEnabled = false;
			waiterUserControl.imgThrobber.Visibility = Visibility.Visible;

			cbxCountries.Visibility = Visibility.Collapsed;
			// Marks the shared connector as demo before passing that same object to the worker.
			App.Site.Demo = true;
			_countriesWorker.RunWorkerAsync(App.Site);
		}

		readonly BackgroundWorker _countriesWorker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };

		private void StartGetDemoCountries(object sender, DoWorkEventArgs e) {
			var worker = (BackgroundWorker)sender;
			var site = (SiteConnector)e.Argument;

			site.GetDemoCountries(worker, e);
		}

		private void GetCountriesCompleted(object sender, RunWorkerCompletedEventArgs e) {
			if (e.Error != null) {
				waiterUserControl.Visibility = Visibility.Visible;
				// Switches the waiter to its error look and clears old text before showing the
				// message.
				waiterUserControl.SetError(true);
				waiterUserControl.ClearText();
				waiterUserControl.FirstLine = e.Error.Message;
				waiterUserControl.btnRetry.IsEnabled = true;
				waiterUserControl.imgThrobber.Visibility = Visibility.Hidden;
				return;
			}

			if (e.Cancelled) {
				waiterUserControl.Visibility = Visibility.Visible;
				waiterUserControl.FirstLine = "Cancelled";
				waiterUserControl.btnRetry.IsEnabled = true;
				waiterUserControl.imgThrobber.Visibility = Visibility.Hidden;
				return;
			}

			waiterUserControl.Visibility = Visibility.Collapsed;
			pnlUser.Visibility = Visibility.Visible;

			// Rebuilds the list from Config.IpData.Servers rather than from e.Result; clearing
			// first stops a retry from duplicating entries.
			cbxCountries.Items.Clear();
			foreach (ServerData servData in Config.IpData.Servers) {
				cbxCountries.Items.Add(servData);
			}

			cbxCountries.Visibility = Visibility.Visible;
			cbxCountries.Focus();
		}


		private void WindowActivated(object sender, EventArgs e)
		{
			if (!_allowGetCountries)
				return;
			BeginGetCountries();
		}

		private void BtnLoginClick(object sender, RoutedEventArgs e)
		{
			BeginConnect();
		}

		readonly BackgroundWorker _connWorker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };

		private void BeginConnect() {
			// Ignores repeated clicks or Return presses while a connect is running; RunWorkerAsync
			// throws if called on a busy worker.
			if (_connWorker.IsBusy)
				return;

			if (cbxCountries.SelectedItem == null) {
				MessageBox.Show("Select server from list");
				return;
			}
			ServerData serverData = (ServerData)cbxCountries.SelectedItem;
			Config.SiteLogin = edEmail.Text;
			Config.Demo = true;

			waiterUserControl.Visibility = Visibility.Visible;
			pnlUser.Visibility = Visibility.Collapsed;
			waiterUserControl.btnRetry.IsEnabled = false;
			waiterUserControl.btnRetype.Visibility = Visibility.Hidden;
			waiterUserControl.imgThrobber.Visibility = Visibility.Visible;
			waiterUserControl.FirstLine = string.Format("Connecting to server as \"{0}\"", Config.SiteLogin);
			waiterUserControl.SecondLine = "in demo-mode...";

			cbxCountries.Visibility = Visibility.Collapsed;

			App.Site.Demo = true;
			// The server code and the default locale come from the same IpData the list was built
			// from.
			App.Site.Country = serverData.Code;
			App.Site.Locale = Config.IpData.DefaultLocale;

			_connWorker.RunWorkerAsync(App.Site);

		}

		/// <summary>
		/// Returns true even when no connect starts, because the outcome only arrives later in
		/// ConnectCompleted.
		/// </summary>
		public bool Login() {
			BeginConnect();
			return true;
		}
		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			
		}

		#endregion

		private void FrmLogonDemo_OnPreviewKeyDown(object sender, KeyEventArgs e)
		{
			// Return is caught in the preview phase, before the focused control handles it, and
			// starts a connect just as the Login button does.
			if (e.Key == Key.Return)
				BeginConnect();
		}
	}
}
