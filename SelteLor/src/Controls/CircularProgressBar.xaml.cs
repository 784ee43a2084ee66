/*
 * A WPF user control whose only code lowers the default animation frame rate and loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace SelteLor.Controls
{
    public partial class CircularProgressBar : UserControl
    {
        /// <summary>
        /// Runs once before first use of the type; overriding Timeline's metadata sets the 30 fps
        /// default for every Timeline that doesn't set its own.
        /// </summary>
        static CircularProgressBar()
        {
            /* Optimizes animation performance, but at the cost of frame rate. */
            Timeline.DesiredFrameRateProperty.OverrideMetadata(
                typeof(Timeline),
                new FrameworkPropertyMetadata { DefaultValue = 30 });
        }

        public CircularProgressBar()
        {
            InitializeComponent();
        }
    }
}
