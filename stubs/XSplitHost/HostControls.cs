// Stand-in for the host's XSplit.ControlLibrary: plain WinForms types and helpers with only the
// members that the plug-ins call.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace XSplit.ControlLibrary
{
    /// <summary>
    /// The host's ingest list with ping times. The stand-in lists the servers; it runs no pings.
    /// </summary>
    public class ComboBoxPing : ComboBox
    {
        public bool AutoAdjustItemHeight { get; set; }
        public ushort PingInterval { get; set; }
        public ushort PingMaxSamples { get; set; }
        public ushort PingTimeout { get; set; }
        public Color SeparatorColor { get; set; }
        public int SeparatorMargin { get; set; }
        public DashStyle SeparatorStyle { get; set; }
        public int SeparatorWidth { get; set; }
        public bool StartPingThreadsOnDropDown { get; set; }

        public void killHiddenPings() { }

        public ComboBoxPing()
        {
            ValueMember = "Value";
            DisplayMember = "Key";
        }

        /// <summary>
        /// A dictionary as data source lists its pairs.
        /// </summary>
        public new object DataSource
        {
            get => base.DataSource;
            set => base.DataSource = value is System.Collections.IDictionary d ? new BindingSource(d, null) : value;
        }
    }

    /// <summary>
    /// The host's message box: a plain form with the text and the buttons asked for.
    /// </summary>
    public class frmMessageBox : Form
    {
        readonly Label lblText = new Label { Dock = DockStyle.Fill, Padding = new Padding(12) };
        readonly FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 40 };

        frmMessageBox(string text, string caption, MessageBoxButtons mbb)
        {
            Text = caption;
            lblText.Text = text;
            ClientSize = new Size(400, 160);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Controls.Add(lblText);
            Controls.Add(buttons);
            var results = mbb == MessageBoxButtons.OKCancel ? new[] { DialogResult.Cancel, DialogResult.OK }
                : mbb == MessageBoxButtons.YesNo ? new[] { DialogResult.No, DialogResult.Yes }
                : mbb == MessageBoxButtons.YesNoCancel ? new[] { DialogResult.Cancel, DialogResult.No, DialogResult.Yes }
                : mbb == MessageBoxButtons.RetryCancel ? new[] { DialogResult.Cancel, DialogResult.Retry }
                : mbb == MessageBoxButtons.AbortRetryIgnore ? new[] { DialogResult.Ignore, DialogResult.Retry, DialogResult.Abort }
                : new[] { DialogResult.OK };
            foreach (var r in results)
                buttons.Controls.Add(new Button { Text = r.ToString(), DialogResult = r });
            AcceptButton = (IButtonControl)buttons.Controls[buttons.Controls.Count - 1];
            CancelButton = (IButtonControl)buttons.Controls[0];
        }

        public string Message => lblText.Text;

        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons mbb, MessageBoxIcon mbi)
        {
            using (var box = new frmMessageBox(text, caption, mbb))
                return owner == null ? box.ShowDialog() : box.ShowDialog(owner);
        }
    }

    public static class Win32
    {
        public static bool IsWindowTopMost(IntPtr handle)
        {
            return Control.FromHandle(handle)?.FindForm()?.TopMost ?? false;
        }
    }

    public static class Utils
    {
        /// <summary>
        /// Handles the waiting window messages; true would mean stop waiting (the host quits).
        /// </summary>
        public static bool DoEvents()
        {
            Application.DoEvents();
            return false;
        }

        public static int MakeDWord(int low, int high)
        {
            return (high << 16) | (low & 0xffff);
        }

        public static void LogException(Exception e, string message)
        {
            System.Diagnostics.Trace.WriteLine(message + " " + e);
        }
    }
}

namespace XSplit.ControlLibrary.Controls
{
    /// <summary>
    /// The host's custom controls live here; the plug-ins import the namespace but the stand-in
    /// needs none of them.
    /// </summary>
    internal static class NamespaceDoc
    {
    }
}
