// Stand-in for the maker's UI library (DorbeVex.Client.Library.UI): a plain Form and MessageBox.
using System.Windows.Forms;

namespace DorbeVex.Client.Library.UI
{
	public class VALSAFENForm : Form
	{
	}

	public static class VALSAFENMessageBox
	{
		/// <summary>
		/// Shows a MessageBox; the last argument is passed as null by its caller and not used.
		/// </summary>
		public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons,
			MessageBoxIcon icon, object details)
		{
			return MessageBox.Show(owner, text, caption, buttons, icon);
		}
	}
}
