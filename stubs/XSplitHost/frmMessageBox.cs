// Stand-in for the host's message box (XSplit.ControlLibrary.frmMessageBox): a plain WinForms
// dialog with the text, the caption and the buttons (OK when none are given).
using System.Windows.Forms;

namespace XSplit.ControlLibrary
{
    public class frmMessageBox : Form
    {
        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons? buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1)
        {
            using (var box = new frmMessageBox { Text = caption, StartPosition = FormStartPosition.CenterParent, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink })
            {
                var panel = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
                var results = ButtonResults(buttons ?? MessageBoxButtons.OK);
                for (int i = results.Length - 1; i >= 0; i--)
                {
                    var button = new Button { Text = results[i].ToString(), DialogResult = results[i] };
                    panel.Controls.Add(button);
                    if (i == (int)defaultButton / 256) box.AcceptButton = button;
                }
                box.Controls.Add(new Label { Text = text, AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(12) });
                box.Controls.Add(panel);
                return owner == null ? box.ShowDialog() : box.ShowDialog(owner);
            }
        }

        static DialogResult[] ButtonResults(MessageBoxButtons buttons)
        {
            switch (buttons)
            {
                case MessageBoxButtons.OKCancel: return new[] { DialogResult.OK, DialogResult.Cancel };
                case MessageBoxButtons.AbortRetryIgnore: return new[] { DialogResult.Abort, DialogResult.Retry, DialogResult.Ignore };
                case MessageBoxButtons.YesNoCancel: return new[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel };
                case MessageBoxButtons.YesNo: return new[] { DialogResult.Yes, DialogResult.No };
                case MessageBoxButtons.RetryCancel: return new[] { DialogResult.Retry, DialogResult.Cancel };
                default: return new[] { DialogResult.OK };
            }
        }
    }
}
