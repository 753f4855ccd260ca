/*
 * Builds the Kick output's settings form on top of the host's channel form: the constructor fills
 * channel defaults, attaches an Auth and adds account controls. RefreshAccount runs on each Load
 * and after every sign-in toggle, reading the signed-in user and their channels from Auth and
 * writing the first channel's address, key and name into Channel and the read-only text boxes. The
 * form also hands the host a single StreamMonitor whose viewer count is polled through Auth.
 */
using BriviRa.StreamingSdk;
using BriviRa.Xsplit.AddinFramework;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using XSplit.ControlLibrary;

namespace Kick
{
    /// <summary>
    /// The Kick output's settings form: registers the service with the host, signs the account
    /// in and out through the browser, shows the account's channel, and holds the limits that a
    /// stream is lowered to at start.
    /// </summary>
    public class Props : ChannelPropsForm1
    {
        public static string ServiceName = "Kick";
        public static string MenuName = "Kick";
        public static Bitmap ServiceIcon = createIcon(16);

        // The most that the service ingests: 1080p and 8000 kbps.
        public static int MaxStreamableResolutionWidth = 1920;
        public static int MaxStreamableResolutionHeight = 1080;
        /// <summary>
        /// Computed once when the class's static fields are set, in declaration order, from the two
        /// fields above: 1920 × 1080 = 2073600 pixels. Assigning a new width or height later does
        /// not update it.
        /// </summary>
        public static int MaxStreamableResolution = MaxStreamableResolutionWidth * MaxStreamableResolutionHeight;
        public static int MaxBitrateUpperLimit = 8000;

        private readonly Label _account = new Label { Name = "account", AutoSize = true };
        private readonly Label _channel = new Label { Name = "channel", AutoSize = true };
        private readonly Button _signIn = new Button { Name = "signIn", AutoSize = true };
        private readonly Button _streamInfo = new Button { Name = "streamInfo", Text = "Stream information…", AutoSize = true };
        private StreamMonitor _monitor;

        public override Guid _serviceId => new Guid("3E8B7C21-5A4D-4F0B-9C6E-1D2F7A9B4E63");

        public Props()
        {
            Text = "Kick Properties";
            _serviceName = ServiceName;
            StreamAuth = new Auth(this);
            ChannelDefaults2 = new Channel
            {
                ServiceName = ServiceName,
                VCodec = Channel.X264EncoderKey,
                ACodec = "libw7aac",
                AudioFormat = "17",
                ABitRate = "160000",
                MaxBitrate = "6000k",
                BufferSize = "6000k",
                KeyInt = "2",
                Preset = "veryfast",
                RtmpUrl = "",
                StreamName = ""
            };
            // Channel starts from a clone of the defaults, so ChannelDefaults2 keeps the default
            // values when the form edits Channel.
            Channel = ChannelDefaults2.Clone();
            buildUi();
        }

        /// <summary>
        /// Chaining to this() builds the defaults and the UI first; null args leaves that state as
        /// is, and a null args.Channel keeps the default channel.
        /// </summary>
        public Props(ChannelPropsArgs args) : this()
        {
            if (args == null) return;
            Host = args.AddinHost;
            isAdding = args.ShowWizardOnLoad;
            if (args.Channel != null) Channel = args.Channel;
        }

        internal Auth Auth
        {
            // The cast holds because the constructor sets StreamAuth to an Auth.
            get { return (Auth)StreamAuth; }
        }

        private static Bitmap createIcon(int size)
        {
            var icon = new Bitmap(size, size);
            using (var g = Graphics.FromImage(icon))
            {
                g.Clear(Color.FromArgb(83, 252, 24));
            }
            return icon;
        }

        private void buildUi()
        {
            // The account rows go below the output's own rows; the account gives the address,
            // key and link.
            txtRtmpUrl.ReadOnly = txtStreamName.ReadOnly = txtLink.ReadOnly = true;
            var panel = new FlowLayoutPanel { Location = new Point(6, 150), AutoSize = true, FlowDirection = FlowDirection.TopDown };
            panel.Controls.AddRange(new Control[] { _account, _channel, _signIn, _streamInfo });
            grpChannelCustom.Controls.Add(panel);
            // The group grows by 120 to make room for the panel placed at y = 150.
            grpChannelCustom.Height += 120;
            _signIn.Click += (s, e) =>
            {
                Auth.ToggleAuthorization(this);
                // Refreshing right after the toggle makes the labels and button text match the new
                // sign-in state.
                RefreshAccount();
            };
            _streamInfo.Click += (s, e) =>
            {
                string title, catId;
                BriviRa.Xsplit.AddinFramework.Classes.StreamInfoMode mode;
                IEnumerable<string> tags;
                bool save;
                // Opened in "settings" mode; the values it returns are not used here.
                Auth.showPrestreamDialog(out title, out catId, out mode, out tags, out save, "settings");
            };
            Load += (s, e) => RefreshAccount();
        }

        /// <summary>
        /// Loads the stored account and shows it with its channel; the channel's name becomes the
        /// output's channel, for its share link.
        /// </summary>
        internal void RefreshAccount()
        {
            Auth.LoadTokenInfoAsNeeded();
            var signedIn = Auth.GetUserAsNeeded(false);
            // GetChannels is only called once a user is signed in; otherwise channels stays null
            // and the block below is skipped.
            var channels = signedIn ? Auth.GetChannels() : null;
            if (channels != null && channels.Count > 0)
            {
                Channel.StreamChannel = channels.Keys.First();
                Channel.DisplayName = MenuName + " - " + Channel.StreamChannel;
                // Only the first channel is used. Its value holds the address and key separated by
                // '|', so a value "A|B" gives RtmpUrl "A" and StreamName "B".
                var stream = channels.Values.First().Split('|');
                Channel.RtmpUrl = stream[0];
                Channel.StreamName = stream[1];
                Auth.CheckRtmp();
                txtRtmpUrl.Text = Channel.RtmpUrl;
                txtStreamName.Text = Channel.StreamName;
                txtLink.Text = Channel.Link;
            }
            _account.Text = signedIn ? "Signed in as " + Auth.User.name : "Not signed in";
            // The channel line is only shown when signed in with at least one channel; otherwise
            // it is blank. When no channel is found, the text boxes keep their earlier values.
            _channel.Text = signedIn && channels != null && channels.Count > 0 ? string.Format("Channel: {0} ({1})", Channel.StreamChannel, Channel.RtmpUrl) : "";
            _signIn.Text = signedIn ? "Sign out" : "Sign in with Kick";
            _streamInfo.Enabled = signedIn;
        }

        public override IStreamStat CreateStreamMonitor(string channelName)
        {
            // One monitor is made per form and returned for every channelName, and the metrics
            // handler is registered only on first creation.
            if (_monitor == null)
            {
                _monitor = new StreamMonitor();
                _monitor.SetFetchChannelMetricsHandler(onFetchChannelMetrics);
            }
            return _monitor;
        }

        private void onFetchChannelMetrics()
        {
            try
            {
                int viewers = Auth.GetViewerCount();
                // A negative count leaves the last reported value in place.
                if (viewers >= 0) _monitor.SetViewerCount(viewers);
            }
            catch (Exception ex)
            {
                // A failed poll only leaves the count as it was.
                Utility.WriteException(ex);
            }
        }
    }
}
