/*
 * Mirrors four global Config options into checkboxes. On initialization it reloads Config and
 * copies the values into the boxes; the save button writes the boxes back and persists them with
 * Config.Save.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using GaldaTro.Common;

namespace SelteLor.Controls {
    /// <summary>
    /// Interaction logic for Settings.xaml
    /// </summary>
    public partial class Settings : UserControl {
	    public Settings() {
		    InitializeComponent();
	    }

	    private void UserControlInitialized(object sender, EventArgs e) {
		    Config.Load(true, true, null);
		    chAutoRun.IsChecked = Config.AutoRun;
		    chAutoUpdate.IsChecked = Config.CheckForUpdates;
		    chAutoConnectLastUsed.IsChecked = Config.StartLastUsed;
		    chUseGuard.IsChecked = Config.UseGuard;
	    }

	    private void BtnSaveClick(object sender, RoutedEventArgs e) {
		    // An indeterminate (null) checkbox counts as true for every option. The UseGuard line
		    // is written differently but gives the same result.
		    Config.AutoRun = chAutoRun.IsChecked ?? true;
		    Config.CheckForUpdates = chAutoUpdate.IsChecked ?? true;
		    Config.StartLastUsed = chAutoConnectLastUsed.IsChecked ?? true;
		    Config.UseGuard = chUseGuard.IsChecked == null || chUseGuard.IsChecked.Value;
		    Config.Save();
	    }
    }
}
