using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SelteLor.Controls
{
    /// <summary>
    /// Interaction logic for WaiterUserControl.xaml: a throbber, two lines of text and the Retry and
    /// Retype buttons shown while a logon window waits for the service.
    /// </summary>
    public partial class WaiterUserControl : UserControl
    {
        public event RoutedEventHandler OnRetry;
        public event RoutedEventHandler OnRetype;

        public WaiterUserControl()
        {
            InitializeComponent();
        }

        public string FirstLine
        {
            get { return lblFirstLine.Text; }
            set { lblFirstLine.Text = value; }
        }

        public string SecondLine
        {
            get { return lblSecondLine.Text; }
            set { lblSecondLine.Text = value; }
        }

        /// <summary>
        /// An error is shown in red.
        /// </summary>
        public void SetError(bool error)
        {
            var brush = error ? Brushes.Red : Brushes.Black;
            lblFirstLine.Foreground = brush;
            lblSecondLine.Foreground = brush;
        }

        public void ClearText()
        {
            FirstLine = "";
            SecondLine = "";
        }

        private void BtnRetryClick(object sender, RoutedEventArgs e)
        {
            if (OnRetry != null)
                OnRetry(this, e);
        }

        private void BtnRetypeClick(object sender, RoutedEventArgs e)
        {
            if (OnRetype != null)
                OnRetype(this, e);
        }
    }
}
