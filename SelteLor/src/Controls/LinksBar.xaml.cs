/*
 * Each label click opens a page under one base site through Process.Start, which hands the URL to
 * the shell so the default browser opens it. Changing BaseUrl moves all five links together.
 */
using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Input;

namespace SelteLor.Controls {
	/// <summary>
	///     Interaction logic for LinksBar.xaml
	/// </summary>
	public partial class LinksBar : UserControl {
		private const string BaseUrl = "http://provider.example";

		public LinksBar() {
			InitializeComponent();
		}

		private void LblWhyVpnMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
			Process.Start(string.Format("{0}/why/", BaseUrl));
		}

		private void LblPricesMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
			Process.Start(string.Format("{0}/prices/", BaseUrl));
		}

		private void LblTutorialsMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
			Process.Start(string.Format("{0}/tutorials/", BaseUrl));
		}

		private void LblFaqMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
			Process.Start(string.Format("{0}/faq/", BaseUrl));
		}

		private void LblSupportMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
			// The support label opens the contact path.
			Process.Start(string.Format("{0}/contact/", BaseUrl));
		}
	}
}
