using System.Windows;
using System.Windows.Controls;

namespace SelteLor.Controls
{
    /// <summary>
    /// Interaction logic for WatermarkPasswordBoxUserControl.xaml: a PasswordBox that shows
    /// "Password" while it is empty.
    /// </summary>
    public partial class WatermarkPasswordBoxUserControl : UserControl
    {
        public WatermarkPasswordBoxUserControl()
        {
            InitializeComponent();
        }

        private void PasswordBoxPasswordChanged(object sender, RoutedEventArgs e)
        {
            lblWatermark.Visibility = PasswordBox.Password.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
