/*
 * Holds the X Live broadcast options saved with a channel and lets the user edit them in a dialog.
 * BroadcastSettings.Load reads the channel's StreamInfo JSON, or builds defaults when it is blank.
 * Validate is applied when settings are loaded, serialized or confirmed in the dialog, so later
 * code can rely on the ranges it checks. CreateBody and PublishBody turn the settings into request
 * bodies. StreamInfoDialog.TryEdit shows the editor on the main form's UI thread, closes it when
 * the caller's cancel check turns true, and hands back a new validated instance only on OK.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BriviRa.Xsplit.AddinFramework;
using XSplit.ControlLibrary;

namespace XLive
{
    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class BroadcastSettings
    {
        [JsonProperty("title")]
        public string Title = "X Live";
        [JsonProperty("askEveryTime")]
        public bool AskEveryTime = true;
        [JsonProperty("announce")]
        public bool Announce = true;
        [JsonProperty("chatOption")]
        public int ChatOption = 3;
        [JsonProperty("locale")]
        public string Locale = "en";
        [JsonProperty("lowLatency")]
        public bool LowLatency;

        /// <summary>
        /// With no saved StreamInfo, every field keeps its default except Title, which comes from
        /// the channel's xlive_title RTMP setting when that is non-blank. Saved JSON is
        /// deserialized and validated, and a parse failure, a JSON literal null or any Validate
        /// failure all become one InvalidOperationException telling the user to reopen the editor.
        /// </summary>
        internal static BroadcastSettings Load(Channel channel)
        {
            if (string.IsNullOrWhiteSpace(channel.StreamInfo))
                return new BroadcastSettings { Title = string.IsNullOrWhiteSpace(channel.GetRtmpConfig("xlive_title")) ? "X Live" : channel.GetRtmpConfig("xlive_title").Trim() };
            try
            {
                var settings = JsonConvert.DeserializeObject<BroadcastSettings>(channel.StreamInfo);
                // DeserializeObject returns null for the JSON text null, and throwing here sends
                // that case to the same catch as malformed input.
                if (settings == null) throw new JsonSerializationException();
                settings.Validate();
                return settings;
            }
            catch (Exception ex) when (ex is JsonException || ex is InvalidOperationException)
            {
                throw new InvalidOperationException("The saved X Live stream information is invalid. Open Set stream info to correct it.");
            }
        }

        /// <summary>
        /// A shallow copy is enough because every field is a string or a value type, so edits to
        /// the copy never reach the original.
        /// </summary>
        internal BroadcastSettings Copy() { return (BroadcastSettings)MemberwiseClone(); }

        /// <summary>
        /// Throws InvalidOperationException with a user-facing message at the first failed rule:
        /// Title non-null and at most 280 characters, ChatOption within 1–5, and Locale a non-blank
        /// name that GetCultureInfo accepts.
        /// </summary>
        internal void Validate()
        {
            if (Title == null || Title.Length > 280) throw new InvalidOperationException("Enter a broadcast title of up to 280 characters.");
            if (ChatOption < 1 || ChatOption > 5) throw new InvalidOperationException("Choose who can chat in this broadcast.");
            try
            {
                // GetCultureInfo throws CultureNotFoundException for an unknown name. The length
                // test also rejects a name that resolves to the invariant culture, and both cases
                // end in the same language message.
                if (string.IsNullOrWhiteSpace(Locale) || CultureInfo.GetCultureInfo(Locale).Name.Length == 0)
                    throw new CultureNotFoundException();
            }
            catch (CultureNotFoundException)
            {
                throw new InvalidOperationException("Choose a broadcast language.");
            }
        }

        /// <summary>
        /// Validating first means invalid settings are never turned into saved JSON.
        /// </summary>
        internal string Serialize() { Validate(); return JsonConvert.SerializeObject(this); }

        /// <summary>
        /// The user is prompted only when the settings ask for it and the caller has not suppressed
        /// prompting; for example, AskEveryTime true with suppressed true returns false.
        /// </summary>
        internal bool ShouldPrompt(bool suppressed)
        {
            return AskEveryTime && !suppressed;
        }

        internal JObject CreateBody(string sourceId, string region)
        {
            return new JObject(
                new JProperty("source_id", sourceId),
                new JProperty("region", region),
                new JProperty("is_low_latency", LowLatency));
        }

        /// <summary>
        /// should_not_tweet is the inverse of Announce, so Announce = true sends false.
        /// Title.Trim() needs a non-null Title, which Validate requires.
        /// </summary>
        internal JObject PublishBody()
        {
            return new JObject(
                new JProperty("state", "PUBLISH"),
                new JProperty("title", Title.Trim()),
                new JProperty("should_not_tweet", !Announce),
                new JProperty("locale", Locale),
                new JProperty("chat_option", ChatOption));
        }
    }

    internal sealed class StreamInfoDialog : SkinForm
    {
        /// <summary>
        /// Pairs a chat option number with its label, and ToString supplies the text the combo box
        /// shows.
        /// </summary>
        private sealed class ChatChoice
        {
            internal readonly int Value;
            private readonly string name;
            internal ChatChoice(int value, string name) { Value = value; this.name = name; }
            public override string ToString() { return name; }
        }

        internal BroadcastSettings Result { get; private set; }
        private readonly RadioButton ask = new RadioButton { Text = "Ask every time", AutoSize = true };
        private readonly RadioButton defaults = new RadioButton { Text = "Save as default", AutoSize = true };
        /// <summary>
        /// MaxLength matches the 280-character limit in Validate.
        /// </summary>
        private readonly TextBox title = new TextBox { Dock = DockStyle.Fill, MaxLength = 280 };
        private readonly CheckBox announce = new CheckBox { Text = "Post announcement on X", AutoSize = true };
        private readonly ComboBox chat = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
        private readonly ComboBox language = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
        private readonly ComboBox latency = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };

        internal StreamInfoDialog(BroadcastSettings settings, bool starting)
        {
            Text = "X Live stream information";
            BackColor = System.Drawing.Color.FromArgb(33, 33, 33);
            ForeColor = System.Drawing.Color.White;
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

            var mode = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 16) };
            mode.Controls.AddRange(new Control[] { ask, defaults });
            layout.Controls.Add(mode, 0, 0);
            layout.SetColumnSpan(mode, 2);

            AddRow(layout, 1, "Title", title);
            AddRow(layout, 2, "Chat permissions", chat);
            AddRow(layout, 3, "Language", language);
            AddRow(layout, 4, "Latency", latency);
            layout.Controls.Add(announce, 0, 5);
            layout.SetColumnSpan(announce, 2);
            var publicNotice = new Label { Text = "Broadcasts are public even when no announcement is posted.", AutoSize = true, MaximumSize = new System.Drawing.Size(470, 0), Margin = new Padding(0, 10, 0, 10), ForeColor = System.Drawing.Color.Silver };
            layout.Controls.Add(publicNotice, 0, 6);
            layout.SetColumnSpan(publicNotice, 2);

            var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            var ok = new Button { Text = starting ? "Start stream" : "Save information", AutoSize = true };
            var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
            buttons.Controls.Add(ok); buttons.Controls.Add(cancel);
            layout.Controls.Add(buttons, 0, 7);
            layout.SetColumnSpan(buttons, 2);
            Controls.Add(layout);
            AcceptButton = ok; CancelButton = cancel;
            // Lists options 1–5, the same range Validate accepts, so the First lookup below finds
            // a match for any validated settings.
            chat.Items.AddRange(new object[] { new ChatChoice(1, "Chat disabled"), new ChatChoice(2, "Everyone"), new ChatChoice(3, "Verified accounts"), new ChatChoice(4, "Accounts you follow"), new ChatChoice(5, "Your subscribers") });
            language.DisplayMember = "EnglishName";
            // Offers neutral cultures such as en or fr, sorted by English name, and skips the
            // invariant culture, whose name is empty.
            foreach (CultureInfo culture in CultureInfo.GetCultures(CultureTypes.NeutralCultures).Where(c => c.Name.Length > 0).OrderBy(c => c.EnglishName))
                language.Items.Add(culture);
            // GetCultureInfo throws for an unknown name, so the settings passed in are expected to
            // have passed Validate.
            var selectedCulture = CultureInfo.GetCultureInfo(settings.Locale);
            var selectedLanguage = language.Items.Cast<CultureInfo>().FirstOrDefault(c => c.Name == selectedCulture.Name);
            // A saved locale that is not a neutral culture, for example pt-BR, finds no match in
            // the list and is appended so the selection still shows it.
            if (selectedLanguage == null) { language.Items.Add(selectedCulture); selectedLanguage = selectedCulture; }
            language.SelectedItem = selectedLanguage;
            chat.SelectedItem = chat.Items.Cast<ChatChoice>().First(c => c.Value == settings.ChatOption);
            latency.Items.AddRange(new object[] { "Standard", "Low latency" });
            latency.SelectedIndex = settings.LowLatency ? 1 : 0;
            title.Text = settings.Title; announce.Checked = settings.Announce; ask.Checked = settings.AskEveryTime; defaults.Checked = !settings.AskEveryTime;
            // Builds a fresh BroadcastSettings from the controls instead of changing the one
            // passed in, and trims the title before validation.
            ok.Click += (s, e) =>
            {
                var edited = new BroadcastSettings { Title = title.Text.Trim(), AskEveryTime = ask.Checked, Announce = announce.Checked,
                    ChatOption = ((ChatChoice)chat.SelectedItem).Value, Locale = ((CultureInfo)language.SelectedItem).Name, LowLatency = latency.SelectedIndex == 1 };
                // Result and DialogResult are set only after Validate returns, so a rejected edit
                // never becomes the dialog's result.
                edited.Validate(); Result = edited; DialogResult = DialogResult.OK; Close();
            };
            Shown += (s, e) => { title.Focus(); title.SelectAll(); };
        }

        private static void AddRow(TableLayoutPanel layout, int row, string text, Control input)
        {
            layout.Controls.Add(new Label { Text = text, AutoSize = true, Margin = new Padding(0, 5, 14, 10) }, 0, row);
            input.Margin = new Padding(0, 0, 0, 10);
            layout.Controls.Add(input, 1, row);
        }

        /// <summary>
        /// Returns true with a new validated settings object only when the user confirms and
        /// cancelled() is still false afterwards; otherwise result is null. Throws when the host
        /// returns no usable main form.
        /// </summary>
        internal static bool TryEdit(IAddinHost host, Form owner, BroadcastSettings settings, bool starting, Func<bool> cancelled, out BroadcastSettings result)
        {
            var main = host.CallFunction2("getmainform", new object[] { "keephidden" }) as Form;
            if (main == null || main.IsDisposed) throw new InvalidOperationException("Broadcaster's main window is unavailable.");
            BroadcastSettings accepted = null;
            Action present = () =>
            {
                // Checked before anything is shown, so an already-cancelled request opens no
                // dialog.
                if (cancelled()) return;
                host.CallFunction2("getmainform", new object[0]);
                using (var dialog = new StreamInfoDialog(settings, starting))
                using (var watch = new Timer { Interval = 150 })
                {
                    // Polls the cancel callback every 150 ms while the modal dialog runs.
                    // ShowDialog pumps messages, so this Windows Forms timer ticks on the UI
                    // thread and can close the dialog with Cancel.
                    watch.Tick += (s, e) => { if (cancelled()) { dialog.DialogResult = DialogResult.Cancel; dialog.Close(); } };
                    watch.Start();
                    // Uses the caller's owner form when it is still open and visible, and
                    // otherwise parents the dialog to the main form.
                    var parent = owner != null && !owner.IsDisposed && owner.Visible ? owner : main;
                    // Checking cancelled() again drops a result that was confirmed at the same
                    // moment the operation was cancelled.
                    if (dialog.ShowDialog(parent) == DialogResult.OK && !cancelled()) accepted = dialog.Result;
                }
            };
            // Invoke runs present synchronously on the main form's thread, so accepted has been
            // set before it is read below.
            if (main.InvokeRequired) main.Invoke(present); else present();
            result = accepted;
            return accepted != null;
        }
    }
}
