using BriviRa.Xsplit.AddinFramework.Classes;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using XSplit.ControlLibrary;

namespace Kick
{
    /// <summary>
    /// The stream information asked for at start (or from the settings form): title, a category
    /// found by searching the service's categories, custom tags, and whether to ask every time,
    /// save as the default, or ask without saving. Set Title, CategoryId, Mode, InfoMode and Tags,
    /// call Init, show it, and read them back when it closes with OK.
    /// </summary>
    internal sealed class StreamPopup : SkinForm
    {
        readonly Props parent;
        readonly TextBox title = new TextBox { Name = "title", Dock = DockStyle.Fill, MaxLength = 140 };
        readonly Label category = new Label { Name = "category", AutoSize = true, Margin = new Padding(0, 6, 0, 6) };
        readonly TextBox categorySearch = new TextBox { Name = "categorySearch", Dock = DockStyle.Fill };
        readonly Button searchButton = new Button { Name = "searchButton", Text = "Search", AutoSize = true };
        readonly ListBox categories = new ListBox { Name = "categories", Dock = DockStyle.Fill, Height = 90 };
        readonly TextBox tags = new TextBox { Name = "tags", Dock = DockStyle.Fill };
        readonly RadioButton askEveryTime = new RadioButton { Name = "askEveryTime", Text = "Ask every time", AutoSize = true };
        readonly RadioButton saveAsDefault = new RadioButton { Name = "saveAsDefault", Text = "Save as default", AutoSize = true };
        readonly RadioButton askButDoNotSave = new RadioButton { Name = "askButDoNotSave", Text = "Ask, but don't save", AutoSize = true };
        readonly Button ok = new Button { Name = "ok", Text = "OK", AutoSize = true };
        readonly Label status = new Label { Name = "status", AutoSize = true, ForeColor = Color.Silver };

        string initialTitle, initialCategoryId, initialTags;
        StreamInfoMode initialInfoMode;

        /// <summary>
        /// True until Init has filled the dialog.
        /// </summary>
        internal bool firstLoadEnd = true;

        internal string Title { get; set; }
        internal string CategoryId { get; set; }
        internal string Mode { get; set; }
        internal StreamInfoMode InfoMode { get; set; }
        internal IEnumerable<string> Tags { get; set; }

        /// <summary>
        /// Whether the choice is to be kept: the mode changed, or the values changed in a mode
        /// that saves them.
        /// </summary>
        internal bool HasChanges
        {
            get
            {
                return InfoMode != initialInfoMode || (InfoMode != StreamInfoMode.AskEveryTimeButDoNotSave
                    && (Title != initialTitle || CategoryId != initialCategoryId || joinTags(Tags) != initialTags));
            }
        }

        internal StreamPopup(Props parent)
        {
            this.parent = parent;
            Text = "Kick stream information";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.Font;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            var layout = new TableLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Fill, Padding = new Padding(16), ColumnCount = 2 };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 350));
            var mode = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 12) };
            mode.Controls.AddRange(new Control[] { askEveryTime, saveAsDefault, askButDoNotSave });
            layout.Controls.Add(mode, 0, 0);
            layout.SetColumnSpan(mode, 2);
            addRow(layout, 1, "Title", title);
            addRow(layout, 2, "Category", category);
            var search = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, ColumnCount = 2, Margin = new Padding(0) };
            search.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            search.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            search.Controls.Add(categorySearch, 0, 0);
            search.Controls.Add(searchButton, 1, 0);
            addRow(layout, 3, "Find category", search);
            addRow(layout, 4, "", categories);
            addRow(layout, 5, "Tags (comma separated)", tags);
            layout.Controls.Add(status, 0, 6);
            layout.SetColumnSpan(status, 2);
            var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            var cancel = new Button { Name = "cancel", Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
            buttons.Controls.Add(ok);
            buttons.Controls.Add(cancel);
            layout.Controls.Add(buttons, 0, 7);
            layout.SetColumnSpan(buttons, 2);
            Controls.Add(layout);
            AcceptButton = ok;
            CancelButton = cancel;

            searchButton.Click += (s, e) => searchCategories();
            categories.SelectedIndexChanged += (s, e) =>
            {
                var selected = categories.SelectedItem as Api.Category;
                if (selected != null)
                {
                    CategoryId = selected.id.ToString();
                    category.Text = selected.name;
                }
            };
            ok.Click += (s, e) =>
            {
                Title = title.Text.Trim();
                Tags = tags.Text.Split(',').Select(t => t.Trim()).Where(t => t.Length > 0).ToArray();
                InfoMode = saveAsDefault.Checked ? StreamInfoMode.SaveAsDefault
                    : askButDoNotSave.Checked ? StreamInfoMode.AskEveryTimeButDoNotSave : StreamInfoMode.AskEveryTime;
                DialogResult = DialogResult.OK;
                Close();
            };
        }

        static void addRow(TableLayoutPanel layout, int row, string label, Control control)
        {
            layout.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(0, 6, 12, 6) }, 0, row);
            layout.Controls.Add(control, 1, row);
        }

        static string joinTags(IEnumerable<string> values)
        {
            return values == null ? "" : string.Join(",", values);
        }

        Auth auth
        {
            get { return (Auth)parent.StreamAuth; }
        }

        /// <summary>
        /// Fills the dialog from the values set and looks up the name of the chosen category.
        /// </summary>
        internal void Init()
        {
            initialTitle = Title;
            initialCategoryId = CategoryId;
            initialTags = joinTags(Tags);
            initialInfoMode = InfoMode;
            title.Text = Title ?? "";
            tags.Text = string.Join(", ", Tags ?? Enumerable.Empty<string>());
            askEveryTime.Checked = InfoMode == StreamInfoMode.AskEveryTime;
            saveAsDefault.Checked = InfoMode == StreamInfoMode.SaveAsDefault;
            askButDoNotSave.Checked = InfoMode == StreamInfoMode.AskEveryTimeButDoNotSave;
            ok.Text = Mode == "prestream" ? "Start" : "OK";
            category.Text = string.IsNullOrEmpty(CategoryId) ? "(none)" : auth.GetCategory(CategoryId) ?? "(unknown category " + CategoryId + ")";
            firstLoadEnd = false;
        }

        void searchCategories()
        {
            categories.Items.Clear();
            var found = auth.GetCategories(categorySearch.Text.Trim());
            if (found == null)
            {
                status.Text = "The categories could not be searched.";
                return;
            }
            categories.Items.AddRange(found.Cast<object>().ToArray());
            status.Text = categories.Items.Count == 0 ? "No category found." : "";
        }
    }
}
