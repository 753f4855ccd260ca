// Stand-in for the host's XSplit.ControlLibrary.frmMessageBox: a plain WinForms message box whose
// text is a label (named "message") and whose buttons give the DialogResult.
using System.Drawing;
using System.Windows.Forms;

namespace XSplit.ControlLibrary
{
    public class frmMessageBox : Form
    {
        frmMessageBox(string text, string caption, MessageBoxButtons buttons, MessageBoxDefaultButton defaultButton)
        {
            Text = caption;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            var layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Padding = new Padding(12) };
            layout.Controls.Add(new Label { Name = "message", Text = text, AutoSize = true, MaximumSize = new Size(420, 0) });
            var row = new FlowLayoutPanel { AutoSize = true };
            var results = Results(buttons);
            foreach (var result in results)
            {
                var button = new Button { Name = result.ToString(), Text = result.ToString(), DialogResult = result };
                row.Controls.Add(button);
                if (row.Controls.Count - 1 == (int)defaultButton / 256 % results.Length) AcceptButton = button;
                if (result == DialogResult.Cancel || result == DialogResult.No) CancelButton = button;
            }
            layout.Controls.Add(row);
            Controls.Add(layout);
        }

        static DialogResult[] Results(MessageBoxButtons buttons)
        {
            switch (buttons)
            {
                case MessageBoxButtons.OKCancel: return new[] { DialogResult.OK, DialogResult.Cancel };
                case MessageBoxButtons.YesNo: return new[] { DialogResult.Yes, DialogResult.No };
                default: return new[] { DialogResult.OK };
            }
        }

        /// <summary>
        /// No buttons given (null) means OK.
        /// </summary>
        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons? buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None,
            MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1)
        {
            using (var box = new frmMessageBox(text, caption, buttons ?? MessageBoxButtons.OK, defaultButton))
            {
                return owner == null ? box.ShowDialog() : box.ShowDialog(owner);
            }
        }
    }
}
