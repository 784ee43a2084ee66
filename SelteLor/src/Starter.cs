/*
 * Constructing a Starter shows the logon window modally and blocks until it closes.
 */
namespace SelteLor
{
	public class Starter
	{
		public Starter()
		{
			var frmLogon = new FrmLogon();
			frmLogon.ShowDialog();
		}

	}
}
