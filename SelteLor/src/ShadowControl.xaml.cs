using System.Windows.Controls;

namespace SelteLor {
	/// <summary>
	/// Interaction logic for ShadowControl.xaml
	/// </summary>
	public partial class ShadowControl : UserControl {
		/// <summary>
		/// Shows only its XAML layout and has no logic of its own.
		/// </summary>
		public ShadowControl() {
			InitializeComponent();
		}
	}
}
