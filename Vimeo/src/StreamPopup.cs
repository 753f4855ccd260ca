/*
 * A modal dialog that gathers stream and event settings. The caller sets the properties and Mode,
 * then calls Init. Init fetches the owner's live events on a pool thread and hands them back to
 * the UI thread in eventsLoaded. eventsLoaded fills the event list, sets firstLoadEnd and lets
 * selectEvent find the requested EventId. Choosing an existing event copies its titles and SRT
 * encryption into the fields. OK closes the dialog only when an event title is present, and the
 * caller then reads the properties back.
 */
namespace Vimeo
{
    using System;
    using System.Drawing;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows.Forms;
    using BriviRa.Xsplit.AddinFramework.Classes;
    using XSplit.ControlLibrary;
    using XSplit.ControlLibrary.Extensions;

    /// <summary>
    /// The stream info dialog: stream title, a new or an existing live event with its title, RTMP
    /// or SRT ingest with SRT encryption, and whether to ask every time or save as the default.
    /// Callers set the values, call Init (which starts loading the owner's events; firstLoadEnd
    /// turns true when they are in), show the dialog and read the values back after OK.
    /// </summary>
    public class StreamPopup : SkinForm
    {
        /// <summary>
        /// This id is held in eventId and returned by EventId while the first list entry, which has
        /// no event, is selected. A null or empty id that is set becomes this value.
        /// </summary>
        internal const string NEW_EVENT_ID = "new";

        private readonly Props parent;
        private readonly Auth auth;

        private readonly TextBox txtStreamTitle = new TextBox();
        private readonly ComboBox cboEvent = new ComboBox();
        private readonly TextBox txtEventTitle = new TextBox();
        private readonly RadioButton rbRtmp = new RadioButton();
        private readonly RadioButton rbSrt = new RadioButton();
        private readonly CheckBox chkSrtEncrypted = new CheckBox();
        private readonly Label lblDelay = new Label();
        private readonly RadioButton rbAskEveryTime = new RadioButton();
        private readonly RadioButton rbSaveAsDefault = new RadioButton();
        private readonly Label lblError = new Label();
        private readonly Button btnOK = new Button();
        private readonly Button btnCancel = new Button();

        /// <summary>
        /// Turns true once the owner's events are loaded (or failed to load).
        /// </summary>
        internal volatile bool firstLoadEnd;

        /// <summary>
        /// Holds the requested id before the events arrive, so selectEvent can still match it once
        /// the list is filled.
        /// </summary>
        private string eventId = NEW_EVENT_ID;
        /// <summary>
        /// Remembers which RTMP variant to report while the RTMP radio is checked. IngestionType
        /// returns RTMPS unless RTMP was set.
        /// </summary>
        private string rtmpType = Auth.IngestionTypes.RTMPS;
        /// <summary>
        /// Only used to decide whether lblDelay shows.
        /// </summary>
        private bool hasDelay;

        public StreamPopup(Props parent)
        {
            this.parent = parent;
            this.auth = parent.StreamAuth as Auth;
            this.initializeComponent();
        }

        private void initializeComponent()
        {
            this.Text = this.parent.GetLocalizedText("lblStreamInfo", "Stream info");
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterParent;
            this.MinimizeBox = this.MaximizeBox = false;
            this.ShowInTaskbar = false;
            this.ClientSize = new Size(420, 318);

            // y is the top of the current row and is shared by both helpers. label reads y without
            // moving it, and place moves it down by height + 8, so each label call must come
            // before its control. For example, a row at 12 with a 22-high box puts the next row at
            // 42.
            int y = 12;
            Label label(string key, string text)
            {
                var l = new Label() { Text = this.parent.GetLocalizedText(key, text), AutoSize = false, Bounds = new Rectangle(12, y + 3, 110, 20) };
                this.Controls.Add(l);
                return l;
            }
            void place(Control c, int height = 22)
            {
                c.Bounds = new Rectangle(126, y, 282, height);
                this.Controls.Add(c);
                y += height + 8;
            }

            label("lblStreamTitle", "Stream title");
            place(this.txtStreamTitle);
            label("lblEvent", "Event");
            this.cboEvent.DropDownStyle = ComboBoxStyle.DropDownList;
            // This entry's Event is null, so chosenEvent is null for it and onEventChosen treats
            // it as a new event.
            this.cboEvent.Items.Add(new EventItem(null, this.parent.GetLocalizedText("lblNewEvent", "New event")));
            this.cboEvent.SelectedIndex = 0;
            this.cboEvent.SelectedIndexChanged += (s, e) => this.onEventChosen();
            place(this.cboEvent);
            label("lblEventTitle", "Event title");
            place(this.txtEventTitle);

            label("lblIngest", "Ingest");
            this.rbRtmp.Text = "RTMP";
            this.rbSrt.Text = "SRT";
            // The two radios share this panel, so checking one unchecks the other. place sizes the
            // whole panel as one 26-high row.
            var ingest = new FlowLayoutPanel() { Margin = Padding.Empty };
            this.rbRtmp.AutoSize = this.rbSrt.AutoSize = true;
            ingest.Controls.AddRange(new Control[] { this.rbRtmp, this.rbSrt });
            this.rbRtmp.Checked = true;
            this.rbSrt.CheckedChanged += (s, e) => this.updateIngestControls();
            place(ingest, 26);
            this.chkSrtEncrypted.Text = this.parent.GetLocalizedText("chkSrtEncrypted", "Encrypt the SRT stream");
            place(this.chkSrtEncrypted);
            this.lblDelay.Text = this.parent.GetLocalizedText("lblSrtNoDelay", "The stream delay is turned off for SRT.");
            this.lblDelay.ForeColor = Color.DarkOrange;
            place(this.lblDelay, 18);

            this.rbAskEveryTime.Text = this.parent.GetLocalizedText("rbAskEveryTime", "Ask every time");
            this.rbSaveAsDefault.Text = this.parent.GetLocalizedText("rbSaveAsDefault", "Save as default");
            this.rbAskEveryTime.AutoSize = this.rbSaveAsDefault.AutoSize = true;
            var infoMode = new FlowLayoutPanel() { Margin = Padding.Empty };
            infoMode.Controls.AddRange(new Control[] { this.rbAskEveryTime, this.rbSaveAsDefault });
            this.rbAskEveryTime.Checked = true;
            place(infoMode, 26);

            this.lblError.ForeColor = Color.Red;
            place(this.lblError, 18);

            this.btnOK.Text = this.parent.GetLocalizedText("btnOK", "OK");
            // The buttons use the final y without moving it. The rows run 12, 42, 72, 102, 136,
            // 166, 192, 226, 252, so the buttons sit at 252 to 278 inside the 318-high client
            // area.
            this.btnOK.Bounds = new Rectangle(252, y, 75, 26);
            // OK gets no DialogResult, so onOK can keep the dialog open when its check fails.
            // Cancel closes the dialog through its DialogResult.
            this.btnOK.Click += (s, e) => this.onOK();
            this.btnCancel.Text = this.parent.GetLocalizedText("btnCancel", "Cancel");
            this.btnCancel.Bounds = new Rectangle(333, y, 75, 26);
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.btnCancel);
            this.AcceptButton = this.btnOK;
            this.CancelButton = this.btnCancel;
            // Sets the initial enabled and visible state, because the radio was checked before its
            // CheckedChanged handler was hooked up.
            this.updateIngestControls();
        }

        public string StreamTitle
        {
            get => this.txtStreamTitle.Text;
            // A null value is stored as an empty string, so the getter never returns null.
            set => this.txtStreamTitle.Text = value ?? "";
        }

        public string EventTitle
        {
            get => this.txtEventTitle.Text;
            set => this.txtEventTitle.Text = value ?? "";
        }

        /// <summary>
        /// The chosen event's id, or "new" for a new event.
        /// </summary>
        public string EventId
        {
            get => this.eventId;
            set
            {
                // Selects the event right away if the list already holds it. Otherwise selectEvent
                // waits until the load finishes.
                this.eventId = string.IsNullOrEmpty(value) ? NEW_EVENT_ID : value;
                this.selectEvent();
            }
        }

        /// <summary>
        /// "srt", or the RTMP kind ("rtmps" unless "rtmp" was set).
        /// </summary>
        public string IngestionType
        {
            get => this.rbSrt.Checked ? Auth.IngestionTypes.SRT : this.rtmpType;
            set
            {
                // Any value other than rtmp, rtmps or srt leaves rtmpType unchanged and checks
                // RTMP.
                if (value == Auth.IngestionTypes.RTMP || value == Auth.IngestionTypes.RTMPS)
                    this.rtmpType = value;
                this.rbSrt.Checked = value == Auth.IngestionTypes.SRT;
                this.rbRtmp.Checked = !this.rbSrt.Checked;
            }
        }

        public bool SrtEncrypted
        {
            get => this.chkSrtEncrypted.Checked;
            set => this.chkSrtEncrypted.Checked = value;
        }

        /// <summary>
        /// Whether the output has a stream delay, which SRT turns off.
        /// </summary>
        public bool HasDelay
        {
            // Write-only property; setting it refreshes whether the delay warning shows.
            set
            {
                this.hasDelay = value;
                this.updateIngestControls();
            }
        }

        /// <summary>
        /// "prestream" when the dialog comes up at the start of a stream.
        /// </summary>
        public string Mode { get; set; }

        public StreamInfoMode InfoMode
        {
            get => this.rbSaveAsDefault.Checked ? StreamInfoMode.SaveAsDefault : StreamInfoMode.AskEveryTime;
            set
            {
                this.rbSaveAsDefault.Checked = value == StreamInfoMode.SaveAsDefault;
                this.rbAskEveryTime.Checked = !this.rbSaveAsDefault.Checked;
            }
        }

        /// <summary>
        /// What the service has for the chosen existing event; empty for a new event.
        /// </summary>
        public string OriginalEventTitle => this.chosenEvent?.title;

        public string OriginalStreamTitle => this.chosenEvent?.stream_title;

        public string SrtLink => this.chosenEvent?.srt_link;

        public string SrtPassphrase => this.chosenEvent?.srt_passphrase;

        /// <summary>
        /// Null for the New event entry or when nothing is selected.
        /// </summary>
        private Api.Event chosenEvent => (this.cboEvent.SelectedItem as EventItem)?.Event;

        /// <summary>
        /// Starts loading the owner's live events into the event choice.
        /// </summary>
        internal void Init()
        {
            // Reset so that selectEvent does not fall back to New event before the fresh list
            // arrives.
            this.firstLoadEnd = false;
            // Mode must be set before Init for the Go live caption to apply.
            this.btnOK.Text = this.Mode == "prestream" ? this.parent.GetLocalizedText("btnGoLive", "Go live") : this.parent.GetLocalizedText("btnOK", "OK");
            this.cboEvent.Enabled = false;
            // Reading Handle creates the window handle, which the call marshaled back from the
            // pool thread needs even before the dialog is shown.
            _ = this.Handle;
            Task.Run(() =>
            {
                Api.Events events;
                try
                {
                    events = this.auth.GetAllEvents();
                }
                catch (Exception ex)
                {
                    // A failed load becomes an Events object carrying only the error text, so
                    // eventsLoaded handles success and failure the same way.
                    events = new Api.Events() { error = Utility.GetExceptionMessages(ex) };
                }
                this.InvokeIfRequired(new Action(() => this.eventsLoaded(events)), true, true);
            });
        }

        private void eventsLoaded(Api.Events events)
        {
            // The error is shown, but any data that came back is still added.
            if (!string.IsNullOrEmpty(events?.error))
                this.lblError.Text = events.error;
            // Events are added after the New event entry, so index 0 stays the new-event choice.
            events?.data?.ForEach(e => this.cboEvent.Items.Add(new EventItem(e, e.title)));
            this.cboEvent.Enabled = true;
            // Set before selectEvent so that an id missing from the list falls back to New event
            // instead of waiting again.
            this.firstLoadEnd = true;
            this.selectEvent();
        }

        private void selectEvent()
        {
            // Entry 0 has a null Id, so an id of "new" never matches here. Before the load this
            // does nothing, and after the load it selects Items[0].
            var item = this.cboEvent.Items.OfType<EventItem>().FirstOrDefault(i => i.Event?.Id == this.eventId);
            // The chosen event may not be loaded yet; it is selected once the list is in, and an id
            // that is not in the list gives a new event.
            if (item != null || this.firstLoadEnd)
            {
                this.cboEvent.SelectedItem = item ?? this.cboEvent.Items[0];
                this.onEventChosen();
            }
        }

        private void onEventChosen()
        {
            var e = this.chosenEvent;
            // Keeps EventId in step with what the user picks in the list.
            this.eventId = e?.Id ?? NEW_EVENT_ID;
            // Choosing New event keeps whatever titles are already typed.
            if (e == null)
                return;
            this.EventTitle = e.title;
            this.StreamTitle = e.stream_title;
            // The encryption setting is copied only from events that have an SRT link.
            if (!string.IsNullOrEmpty(e.srt_link))
                this.SrtEncrypted = e.srt_encryption_enabled;
        }

        private void updateIngestControls()
        {
            this.chkSrtEncrypted.Enabled = this.rbSrt.Checked;
            // The warning shows only for SRT on an output that has a delay.
            this.lblDelay.Visible = this.rbSrt.Checked && this.hasDelay;
        }

        private void onOK()
        {
            // The event title and the ingest type are required.
            if (string.IsNullOrWhiteSpace(this.EventTitle))
            {
                this.lblError.Text = this.parent.GetLocalizedText("msgEventTitleRequired", "Enter an event title.");
                this.txtEventTitle.Focus();
                return;
            }
            // Setting DialogResult closes the modal dialog with OK.
            this.DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Pairs an event, or null for New event, with the text the combo box displays through
        /// ToString.
        /// </summary>
        private class EventItem
        {
            internal readonly Api.Event Event;
            private readonly string text;

            internal EventItem(Api.Event e, string text)
            {
                this.Event = e;
                this.text = text;
            }

            public override string ToString() => this.text;
        }
    }
}
