/*
 * Holds three flags whose setters also switch the control's visual state. Only IsError can select
 * "Error"; setting IsNormal or IsWarning, even to true, always goes to "NotError". The flags never
 * clear each other, so several can be true at once.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace SelteLor.Controls {
	/// <summary>
	/// Interaction logic for MessageBalloon.xaml
	/// </summary>
	public partial class MessageBalloon : UserControl {

		public bool IsNormal {
			get {
				return _isNormal;
			}
			set {
				_isNormal = value;
				// Passing false applies the state without running its transitions.
				VisualStateManager.GoToState(this, "NotError", false);
			}
		}

		public bool IsWarning {
			get { return _isWarning; }
			set {
				_isWarning = value;
				VisualStateManager.GoToState(this, "NotError", false);
			}
		}

		public bool IsError {
			get { return _isError; }
			set {
				// The state changes before the field is stored.
				VisualStateManager.GoToState(this, value ? "Error" : "NotError", false);
				_isError = value;
			}
		}

		private bool _isNormal;
		private bool _isWarning;
		private bool _isError;

		public MessageBalloon() {
			InitializeComponent();
		}
	}
}
