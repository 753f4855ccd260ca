/*
 * Asks for a name and an ingest region for a new X Live source. The Create source button closes
 * the dialog with OK. It is enabled only while the name is non-blank and a region is selected, so
 * a caller that sees OK can read SourceName and RegionId.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using XSplit.ControlLibrary;

namespace XLive
{
    internal sealed class CreateSourceDialog : SkinForm
    {
        /// <summary>
        /// Trimmed, so surrounding spaces typed by the user never reach the caller.
        /// </summary>
        internal string SourceName { get { return sourceName.Text.Trim(); } }
        /// <summary>
        /// Null when no region is selected, and the Create button stays disabled in that case.
        /// </summary>
        internal string RegionId
        {
            get
            {
                var selected = region.SelectedItem as RegionChoice;
                return selected == null ? null : selected.Id;
            }
        }

        private readonly TextBox sourceName = new TextBox { Text = "XSplit Broadcaster", Dock = DockStyle.Fill };
        private readonly ComboBox region = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
        internal CreateSourceDialog(IReadOnlyList<RegionChoice> regions, string recommended)
        {
            Text = "Create X Live source";
            BackColor = System.Drawing.Color.FromArgb(33, 33, 33);
            ForeColor = System.Drawing.Color.White;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.Font;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            var layout = new TableLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Fill,
                Padding = new Padding(16),
                ColumnCount = 1
            };
            // The layout has one fixed-width column, so each control added below becomes its own
            // row in the order it is added.
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 430));
            layout.Controls.Add(new Label { Text = "Name", AutoSize = true, Margin = new Padding(0, 0, 0, 6) });
            layout.Controls.Add(sourceName);
            layout.Controls.Add(new Label { Text = "Region", AutoSize = true, Margin = new Padding(0, 16, 0, 6) });
            layout.Controls.Add(new Label { Text = "Choose the ingest region closest to your encoder.", AutoSize = true, Margin = new Padding(0, 0, 0, 6) });
            layout.Controls.Add(region);

            var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, Margin = new Padding(0, 18, 0, 0) };
            var create = new Button { Text = "Create source", AutoSize = true, DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
            buttons.Controls.Add(create);
            buttons.Controls.Add(cancel);
            layout.Controls.Add(buttons);
            Controls.Add(layout);
            AcceptButton = create;
            CancelButton = cancel;

            foreach (var r in regions) region.Items.Add(r);
            // If recommended matches no Id, FirstOrDefault yields null, nothing is selected, and
            // the user must pick a region before creating.
            region.SelectedItem = regions.FirstOrDefault(r => r.Id == recommended);

            // Runs on every name or region change and once at the end of construction, so the
            // button's first state reflects the default name and the recommended region.
            System.Action validate = () => create.Enabled = !string.IsNullOrWhiteSpace(sourceName.Text) && region.SelectedItem != null;
            sourceName.TextChanged += (s, e) => validate();
            region.SelectedIndexChanged += (s, e) => validate();
            Shown += (s, e) => { sourceName.Focus(); sourceName.SelectAll(); };
            validate();
        }
    }
}
