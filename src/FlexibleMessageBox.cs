/*
 * Hands each request straight to MessageBox.Show and returns the button the user chose; the owner
 * overload makes the box modal to that window, as ProgressWindow.MsgBox uses it.
 */
namespace FlexibleMessageBoxNS {
	using System.Windows.Forms;

	/// <summary>The program's message boxes: plain Windows Forms message boxes.</summary>
	public static class FlexibleMessageBox {
		public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon) {
			return MessageBox.Show(text, caption, buttons, icon);
		}

		public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton) {
			return MessageBox.Show(owner, text, caption, buttons, icon, defaultButton);
		}

		/// <summary>
		/// Only the text varies; caption, single OK button and error icon are fixed.
		/// </summary>
		public static DialogResult ShowError(string text) {
			return MessageBox.Show(text, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
		}
	}
}
