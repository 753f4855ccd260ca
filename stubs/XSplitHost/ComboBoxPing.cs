// Stand-in for the host's XSplit.ControlLibrary.ComboBoxPing (the ingest list with ping times), and
// the XSplit.ControlLibrary.Controls namespace that the plug-ins import.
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
        /// The host draws each row with its ping; the stand-in draws the row's text.
        /// </summary>
        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            e.DrawBackground();
            if (e.Index >= 0)
                TextRenderer.DrawText(e.Graphics, GetItemText(Items[e.Index]), e.Font, e.Bounds, e.ForeColor, TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
            e.DrawFocusRectangle();
            base.OnDrawItem(e);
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
