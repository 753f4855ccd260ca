/*
 * A fixed-size dialog that edits an output's maximum video bitrate. The caller sets Mode, Channel
 * and DefaultCodec before showing it. When no Channel was given, OnLoad takes the owner's service
 * defaults, then loads the bitrate box from the channel. OK writes the box back into that same
 * Channel before the dialog closes, so the caller reads the result from Channel.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace BriviRa.Xsplit.AddinFramework
{
    /// <summary>
    /// The colours of the wizard's links, in the plug-in's style.
    /// </summary>
    public class LinkColors
    {
        public Color ActiveLinkColor { get; set; }
        public Color LinkColor { get; set; }
        public Color DisabledLinkColor { get; set; }
        public Color VisitedLinkColor { get; set; }
    }

    /// <summary>
    /// The setup wizard of an output: when adding, it starts from the service's defaults; it asks
    /// for the maximum video bitrate the connection can carry and gives back the channel on OK.
    /// </summary>
    public class AutoSetup : Form
    {
        /// <summary>
        /// Any Mode other than AUTOSETUP_MODE_ADD shows the edit introduction.
        /// </summary>
        public const byte AUTOSETUP_MODE_ADD = 0;
        public const byte AUTOSETUP_MODE_EDIT = 1;

        readonly ChannelProps owner;
        readonly Label lblIntro = new Label { AutoSize = false, Location = new Point(12, 12), Size = new Size(360, 40) };
        readonly Label lblBitrate = new Label { Text = "Maximum video bitrate (kbps):", Location = new Point(12, 60), AutoSize = true };
        /// <summary>
        /// Until OnLoad reads the channel, the box starts at 2500, within a range of 100 to 100000
        /// kbps.
        /// </summary>
        readonly NumericUpDown numBitrate = new NumericUpDown { Location = new Point(220, 58), Minimum = 100, Maximum = 100000, Increment = 100, Value = 2500 };
        readonly LinkLabel lnkHelp = new LinkLabel { Text = "How fast is my connection?", Location = new Point(12, 90), AutoSize = true, Tag = "https://link.example/help/bandwidth" };
        /// <summary>
        /// The button's DialogResult closes the dialog, but its Click handler, ApplyToChannel,
        /// still runs first.
        /// </summary>
        readonly Button btnOK = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(216, 124) };
        readonly Button btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(297, 124) };

        public AutoSetup(ChannelProps owner, bool pvDebug, bool devDebug)
        {
            this.owner = owner;
            Text = "Setup wizard";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(384, 160);
            Controls.AddRange(new Control[] { lblIntro, lblBitrate, numBitrate, lnkHelp, btnOK, btnCancel });
            AcceptButton = btnOK;
            CancelButton = btnCancel;
            lnkHelp.LinkClicked += (s, e) => Utils.OpenLinkInBrowser((string)lnkHelp.Tag);
            btnOK.Click += (s, e) => ApplyToChannel();
        }

        public byte Mode { get; set; }
        public IAddinHost Host { get; set; }
        public Channel Channel { get; set; }
        public string DefaultCodec { get; set; }
        public bool UseDefaultStageResolution { get; set; }

        /// <summary>
        /// The getter returns a new snapshot, so changing its properties does not recolour the
        /// link; assign a whole LinkColors instead.
        /// </summary>
        public LinkColors LinkColors
        {
            get => new LinkColors { ActiveLinkColor = lnkHelp.ActiveLinkColor, LinkColor = lnkHelp.LinkColor, DisabledLinkColor = lnkHelp.DisabledLinkColor, VisitedLinkColor = lnkHelp.VisitedLinkColor };
            set
            {
                lnkHelp.ActiveLinkColor = value.ActiveLinkColor;
                lnkHelp.LinkColor = value.LinkColor;
                lnkHelp.DisabledLinkColor = value.DisabledLinkColor;
                lnkHelp.VisitedLinkColor = value.VisitedLinkColor;
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            lblIntro.Text = Mode == AUTOSETUP_MODE_ADD
                ? "Let's set up your new " + owner?.Text + " output."
                : "Let's tune the settings of this output.";
            if (Channel == null)
                Channel = owner?.ChannelDefaults2?.Clone() ?? new Channel();
            // "6000k" parses as 6000. Null or unparsable text leaves the box at 2500. Out-of-range
            // values are clamped, so "150000k" shows 100000, because assigning a Value outside
            // Minimum and Maximum throws.
            if (decimal.TryParse((Channel.MaxBitrate ?? "").Replace("k", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out var bitrate))
                numBitrate.Value = Math.Max(numBitrate.Minimum, Math.Min(numBitrate.Maximum, bitrate));
        }

        void ApplyToChannel()
        {
            // The value is truncated to a whole number and stored with a "k" suffix, e.g. 2500
            // becomes "2500k".
            Channel.MaxBitrate = ((int)numBitrate.Value).ToString(CultureInfo.InvariantCulture) + "k";
            // Only an empty codec is filled, so an output that already has an encoder keeps it.
            if (string.IsNullOrEmpty(Channel.VCodec))
                Channel.VCodec = DefaultCodec;
        }
    }
}
