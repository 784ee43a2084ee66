// Stand-in for Xceed's WatermarkTextBox (Extended WPF Toolkit), which the logon windows use for the
// e-mail field. The toolkit is not served: this is a TextBox that shows its Watermark while it is
// empty.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    public class WatermarkTextBox : TextBox
    {
        public static readonly DependencyProperty WatermarkProperty = DependencyProperty.Register(
            "Watermark", typeof(object), typeof(WatermarkTextBox),
            new PropertyMetadata(null, (d, e) => ((WatermarkTextBox)d).ShowWatermark()));

        public object Watermark
        {
            get { return GetValue(WatermarkProperty); }
            set { SetValue(WatermarkProperty, value); }
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            ShowWatermark();
        }

        /// <summary>
        /// The watermark is painted as the background, so the caret and the typing stay the
        /// TextBox's own.
        /// </summary>
        private void ShowWatermark()
        {
            if (!string.IsNullOrEmpty(Text) || Watermark == null)
            {
                ClearValue(BackgroundProperty);
                return;
            }
            var label = new TextBlock { Text = Watermark.ToString(), Foreground = Brushes.Gray, Margin = new Thickness(3, 0, 0, 0) };
            Background = new VisualBrush(label) { Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Center };
        }
    }
}
