/*
 * Shows or hides a thin strip depending on whether the shared config is in demo mode. Each
 * animation method builds a one-shot storyboard that animates LayoutRoot's Height over half a
 * second, then returns the Visibility the caller should assign, so the constructor sets the motion
 * and the visibility in one step.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace SelteLor.Controls {
	/// <summary>
	/// Interaction logic for DemoControl.xaml
	/// </summary>
	public partial class DemoControl : UserControl {
		/// <summary>
		/// Height of the expanded strip in device-independent units; Show animates up to it and
		/// Hide animates down from it to 0.
		/// </summary>
		private const double ExpandedHeight = 28;

		public DemoControl() {
			InitializeComponent();

			if (GaldaTro.Common.Config.Demo)
				Visibility = ShowAnimation();
			else
				Visibility = HideAnimation();
		}

		/// <summary>
		/// Анимация появления контрола
		/// </summary>
		public Visibility ShowAnimation() {
			var heightAnimation = new DoubleAnimation();
			// Starts from the current rendered height. When called from the constructor, before
			// any layout pass, ActualHeight is still 0, so the strip grows from 0 to 28.
			heightAnimation.From = LayoutRoot.ActualHeight;
			heightAnimation.To = ExpandedHeight;

			heightAnimation.BeginTime = TimeSpan.FromSeconds(0);
			heightAnimation.Duration = new Duration(TimeSpan.FromSeconds(0.5));

			Storyboard.SetTarget(heightAnimation, LayoutRoot);
			// HeightProperty is the inherited FrameworkElement dependency property, applied to
			// LayoutRoot through SetTarget.
			Storyboard.SetTargetProperty(heightAnimation, new PropertyPath(HeightProperty));

			var s = new Storyboard();
			s.Children.Add(heightAnimation);
			s.Begin();

			return Visibility.Visible;
		}

		/// <summary>
		/// Анимация исчезновения контрола
		/// </summary>
		public Visibility HideAnimation() {
			var heightAnimation = new DoubleAnimation();
			// Always starts from 28 rather than the current height, so the collapse is the same
			// fixed 28-to-0 motion whatever state the strip is in.
			heightAnimation.From = ExpandedHeight;
			heightAnimation.To = 0;

			heightAnimation.BeginTime = TimeSpan.FromSeconds(0);
			heightAnimation.Duration = new Duration(TimeSpan.FromSeconds(0.5));

			Storyboard.SetTarget(heightAnimation, LayoutRoot);
			Storyboard.SetTargetProperty(heightAnimation, new PropertyPath(HeightProperty));

			var s = new Storyboard();
			s.Children.Add(heightAnimation);
			s.Begin();

			return Visibility.Collapsed;
		}

		private void WindowInitialized(object sender, EventArgs e) {
		}
	}
}
