/*
 * Shows a modal dialog for a stream's title, category, tags and how the choice is kept. Init
 * snapshots the values set by the caller and copies them into the controls. Picking a category
 * from a search writes CategoryId right away, while the OK click writes Title, Tags and InfoMode
 * and closes with OK. HasChanges compares those properties to the snapshot, and category names and
 * searches come from the parent form's Auth.
 */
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
        private readonly Props _parent;
        private readonly TextBox _title = new TextBox { Name = "title", Dock = DockStyle.Fill, MaxLength = 140 };
        private readonly Label _category = new Label { Name = "category", AutoSize = true, Margin = new Padding(0, 6, 0, 6) };
        private readonly TextBox _categorySearch = new TextBox { Name = "categorySearch", Dock = DockStyle.Fill };
        private readonly Button _searchButton = new Button { Name = "searchButton", Text = "Search", AutoSize = true };
        private readonly ListBox _categories = new ListBox { Name = "categories", Dock = DockStyle.Fill, Height = 90 };
        private readonly TextBox _tags = new TextBox { Name = "tags", Dock = DockStyle.Fill };
        private readonly RadioButton _askEveryTime = new RadioButton { Name = "askEveryTime", Text = "Ask every time", AutoSize = true };
        private readonly RadioButton _saveAsDefault = new RadioButton { Name = "saveAsDefault", Text = "Save as default", AutoSize = true };
        private readonly RadioButton _askButDoNotSave = new RadioButton { Name = "askButDoNotSave", Text = "Ask, but don't save", AutoSize = true };
        private readonly Button _ok = new Button { Name = "ok", Text = "OK", AutoSize = true };
        private readonly Label _status = new Label { Name = "status", AutoSize = true, ForeColor = Color.Silver };

        /// <summary>
        /// Snapshots taken by Init that HasChanges compares against. Tags are kept joined with ","
        /// so lists compare as strings.
        /// </summary>
        private string _initialTitle, _initialCategoryId, _initialTags;
        private StreamInfoMode _initialInfoMode;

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
                // A mode change always counts. In the don't-save mode, edits to the values do not.
                // Tags compare after joining: an initial ["a","b"] stored as "a,b" matches the
                // text "a, b" after OK trims it, so no change is reported.
                return InfoMode != _initialInfoMode || (InfoMode != StreamInfoMode.AskEveryTimeButDoNotSave
                    && (Title != _initialTitle || CategoryId != _initialCategoryId || joinTags(Tags) != _initialTags));
            }
        }

        internal StreamPopup(Props parent)
        {
            _parent = parent;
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
            mode.Controls.AddRange(new Control[] { _askEveryTime, _saveAsDefault, _askButDoNotSave });
            // Row 0 holds the three mode buttons across both columns. Rows 1 to 5 hold the
            // labelled fields, row 6 the status line and row 7 the buttons.
            layout.Controls.Add(mode, 0, 0);
            layout.SetColumnSpan(mode, 2);
            addRow(layout, 1, "Title", _title);
            addRow(layout, 2, "Category", _category);
            var search = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, ColumnCount = 2, Margin = new Padding(0) };
            search.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            search.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            search.Controls.Add(_categorySearch, 0, 0);
            search.Controls.Add(_searchButton, 1, 0);
            addRow(layout, 3, "Find category", search);
            addRow(layout, 4, "", _categories);
            addRow(layout, 5, "Tags (comma separated)", _tags);
            layout.Controls.Add(_status, 0, 6);
            layout.SetColumnSpan(_status, 2);
            // Right-to-left flow puts OK, added first, at the right edge with Cancel to its left.
            var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            // Cancel's DialogResult closes the dialog without the OK handler running, so Title,
            // Tags and InfoMode keep their prior values.
            var cancel = new Button { Name = "cancel", Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
            buttons.Controls.Add(_ok);
            buttons.Controls.Add(cancel);
            layout.Controls.Add(buttons, 0, 7);
            layout.SetColumnSpan(buttons, 2);
            Controls.Add(layout);
            AcceptButton = _ok;
            CancelButton = cancel;

            _searchButton.Click += (s, e) => searchCategories();
            _categories.SelectedIndexChanged += (s, e) =>
            {
                var selected = _categories.SelectedItem as Api.Category;
                if (selected != null)
                {
                    // CategoryId is written on selection rather than on OK, so the caller should
                    // read it only after an OK result.
                    CategoryId = selected.id.ToString();
                    _category.Text = selected.name;
                }
            };
            _ok.Click += (s, e) =>
            {
                Title = _title.Text.Trim();
                // Tags split on commas, trimmed, with blanks dropped: " a, ,b " gives ["a","b"].
                Tags = _tags.Text.Split(',').Select(t => t.Trim()).Where(t => t.Length > 0).ToArray();
                // With no radio button checked, the mode falls back to AskEveryTime.
                InfoMode = _saveAsDefault.Checked ? StreamInfoMode.SaveAsDefault
                    : _askButDoNotSave.Checked ? StreamInfoMode.AskEveryTimeButDoNotSave : StreamInfoMode.AskEveryTime;
                DialogResult = DialogResult.OK;
                Close();
            };
        }

        private static void addRow(TableLayoutPanel layout, int row, string label, Control control)
        {
            layout.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(0, 6, 12, 6) }, 0, row);
            // The label goes in column 0 and the control in column 1 of the given row.
            layout.Controls.Add(control, 1, row);
        }

        private static string joinTags(IEnumerable<string> values)
        {
            // A null list joins to "", matching an empty list.
            return values == null ? "" : string.Join(",", values);
        }

        private Auth auth
        {
            // The dialog depends on the parent form's StreamAuth being an Auth.
            get { return (Auth)_parent.StreamAuth; }
        }

        /// <summary>
        /// Fills the dialog from the values set and looks up the name of the chosen category.
        /// </summary>
        internal void Init()
        {
            // The snapshot is taken before the controls are filled, so HasChanges measures edits
            // made after the dialog opened.
            _initialTitle = Title;
            _initialCategoryId = CategoryId;
            _initialTags = joinTags(Tags);
            _initialInfoMode = InfoMode;
            _title.Text = Title ?? "";
            // Tags are shown with ", " for reading; this display separator does not affect
            // HasChanges, which joins both sides with joinTags.
            _tags.Text = string.Join(", ", Tags ?? Enumerable.Empty<string>());
            _askEveryTime.Checked = InfoMode == StreamInfoMode.AskEveryTime;
            _saveAsDefault.Checked = InfoMode == StreamInfoMode.SaveAsDefault;
            _askButDoNotSave.Checked = InfoMode == StreamInfoMode.AskEveryTimeButDoNotSave;
            _ok.Text = Mode == "prestream" ? "Start" : "OK";
            // An empty CategoryId shows "(none)". Otherwise the name is looked up, and a null
            // lookup shows the id in an "(unknown category …)" text.
            _category.Text = string.IsNullOrEmpty(CategoryId) ? "(none)" : auth.GetCategory(CategoryId) ?? "(unknown category " + CategoryId + ")";
            firstLoadEnd = false;
        }

        private void searchCategories()
        {
            // The list is cleared first, so a failed or empty search leaves no stale entries to
            // pick.
            _categories.Items.Clear();
            var found = auth.GetCategories(_categorySearch.Text.Trim());
            if (found == null)
            {
                _status.Text = "The categories could not be searched.";
                return;
            }
            // Items are added as the Api.Category objects themselves, which the selection handler
            // casts back to read id and name.
            _categories.Items.AddRange(found.Cast<object>().ToArray());
            _status.Text = _categories.Items.Count == 0 ? "No category found." : "";
        }
    }
}
