using System.Windows;
using System.Windows.Controls.Primitives;

namespace SelteLor.Controls
{
    /// <summary>
    /// A two-way switch between the connection types: unchecked is PPTP, checked is OpenVPN.
    /// </summary>
    public class LeftRightChecker : ToggleButton
    {
        public LeftRightChecker()
        {
            Content = "PPTP";
        }

        protected override void OnChecked(RoutedEventArgs e)
        {
            Content = "OpenVPN";
            base.OnChecked(e);
        }

        protected override void OnUnchecked(RoutedEventArgs e)
        {
            Content = "PPTP";
            base.OnUnchecked(e);
        }
    }
}
