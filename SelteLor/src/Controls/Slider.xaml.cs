/*
 * A mode selector whose value lives in the _current string. Clicking a text block and assigning
 * Current both end in UpdateToCurrent, which raises OnModeChanged with null event args.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SelteLor.Controls {
	/// <summary>
	/// Interaction logic for Slider.xaml
	/// </summary>
	public partial class Slider : UserControl {

		#region Properties

		public event RoutedEventHandler OnModeChanged;

		public string Current {
			get { return _current; }
			set {
				_current = value;
				UpdateToCurrent();
			}
		}

		#endregion

		#region Variables

		private string _current = "openvpn";

		#endregion

		#region Constructor

		public Slider() {
			InitializeComponent();
		}

		#endregion

		#region Methods

		private void TextBlockMouseDown(object sender, MouseButtonEventArgs e) {
			var textBlock = sender as TextBlock;
			if(textBlock == null)
				return;

			// The comparison ignores case, so clicking the label that is already selected raises
			// no event. The stored value is lowercased; for example, clicking "OpenVPN" stores
			// "openvpn".
			if(textBlock.Text.ToLower() == _current.ToLower())
				return;

			_current = textBlock.Text.ToLower();

			UpdateToCurrent();
		}

		private void UpdateToCurrent() {
			try {

			}
			finally {
				// The event is raised from finally, so it still fires if code in the try block
				// throws.
				if(OnModeChanged != null) {
					OnModeChanged(this, null);
				}
			}
		}

		#endregion
	}
}
