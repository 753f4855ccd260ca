// Stand-in for the host's XSplit.ControlLibrary.frmMessageBox (the host's skinned message box):
// the WinForms message box does the work.
using System.Windows.Forms;

namespace XSplit.ControlLibrary
{
    public static class frmMessageBox
    {
        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
            => MessageBox.Show(owner, text, caption, buttons, icon);

        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
            => MessageBox.Show(owner, text, caption, buttons, icon, defaultButton);
    }
}
