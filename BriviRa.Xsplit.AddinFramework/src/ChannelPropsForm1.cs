using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using XSplit.ControlLibrary;
using BriviRa.StreamingSdk;
using BriviRa.Xsplit.AddinFramework.Classes;

namespace BriviRa.Xsplit.AddinFramework
{
    /// <summary>
    /// The common output settings form that every plug-in form derives from. It loads the Channel
    /// into its controls when it loads, and OK validates, writes the controls back and closes with
    /// DialogResult.OK; Cancel closes with DialogResult.Cancel and Delete with DialogResult.Abort.
    /// A service that signs in (RequiresLogin) shows the account group, any other the custom
    /// RTMP group.
    /// </summary>
    public class ChannelPropsForm1 : ChannelProps
    {
        const int Port443Timeout = 3000;
        const string StageText = "Same as stage";

        #region Controls

        protected GroupBox grpChannelCustom, grpChannel, grpVideoEncoding, grpAudioEncoding, grpNetworkConnection;
        protected TextBox txtName, txtRtmpUrl, txtStreamName, txtLink, txtDescription, txtUsername, txtPassword;
        protected ComboBox cboFlashUserAgent2, cboStreamChannel, cboIngest, cboCodec, cboMode, cboResolution, cboFramerate;
        protected ComboBox cboAudioCodec, cboAudioFormat, cboAudioBitrate, cboAdapter;
        protected Label lblName, lblChannel, lblLiveUsername, lblLivePassword, lblStreamChannel, lblIngest, lblTestBW, lblVersion;
        protected Label lblPreset, lblKeyint, lblBuffer, lblExtra;
        protected NumericUpDown numMaxBitrate2, numQuality, numStreamDelay;
        protected CheckBox chkStrictCBR, chkRecordStream, chkMultitrack;
        protected Panel pnlMainBorder, pnlBwTest, pnlNResolution, pnlNFPS, pnlNPreset, pnlNMaxKeyint, pnlNQuality, pnlStrictCBR, pnlNBuffer, pnlNExtra, pnlNConfigure;
        protected FlowLayoutPanel flpMultitrack, flpStreamDelay;
        protected PictureBox pictureBox1;
        protected LinkLabel lnkSignUpHere;
        protected Button btnOK, btnCancel, btnDeleteChannel, btnConfigure;

        /// <summary>
        /// Kept for the plug-ins' designer code; they are not shown. numMaxBitrate2 is the bitrate.
        /// </summary>
        protected NumericUpDown numMaxBitrate;
        protected TextBox txtnumBitrate;
        protected PictureBox pictureBox2, pbMultitrack;

        readonly Label lblFlashUserAgent = new Label();
        readonly Panel[] vesRows;

        #endregion

        #region Settings that plug-ins set or override

        public virtual Guid _serviceId => Guid.Empty;
        public Guid ServiceId => _serviceId;
        protected string _serviceName;

        protected bool isAdding, devDebug, pvDebug, programmaticChange;

        /// <summary>
        /// True while the channel list is stale; FetchChannels2 fetches only then and clears it.
        /// </summary>
        protected bool fetchChannels = true;

        /// <summary>
        /// The frame rate shown; null follows the stage.
        /// </summary>
        protected decimal? _framerate;

        protected Dictionary<string, string> vCodecs = new Dictionary<string, string>();
        protected string DefaultCodec { get; set; }

        protected Dictionary<string, string> AudioCodecs { get; } = new Dictionary<string, string>
        {
            ["libw7aac"] = "AAC",
            ["libopus"] = "Opus"
        };

        /// <summary>
        /// "id|rate/channels" to the text shown; the id is what Channel.AudioFormat keeps and what
        /// AudioBitrates is keyed by.
        /// </summary>
        protected Dictionary<string, string> AudioFormatsEx { get; } = new Dictionary<string, string>
        {
            ["16|44100/1"] = "44.1 kHz, mono",
            ["17|44100/2"] = "44.1 kHz, stereo",
            ["18|48000/2"] = "48 kHz, stereo"
        };

        /// <summary>
        /// The audio bitrates, in bits per second, offered for each audio format id.
        /// </summary>
        protected IDictionary<int, int[]> AudioBitrates { get; } = new Dictionary<int, int[]>
        {
            [16] = new[] { 32000, 48000, 64000, 96000 },
            [17] = new[] { 64000, 96000, 128000, 160000, 192000, 256000, 320000 },
            [18] = new[] { 64000, 96000, 128000, 160000, 192000, 256000, 320000 }
        };

        /// <summary>
        /// Shows the audio bitrates in kbps instead of bps; the channel keeps bps either way.
        /// </summary>
        protected virtual bool UseKbitAudioRate => false;

        /// <summary>
        /// The largest bitrate, in kbps, that the bitrate box accepts.
        /// </summary>
        protected virtual int DefaultMaxBitrate { get; set; } = 20000;

        /// <summary>
        /// The bitrate, in kbps, that a new output starts with.
        /// </summary>
        protected virtual int DefaultHighestBitrate { get; set; } = 6000;

        /// <summary>
        /// Buffer size = max bitrate × this, for new outputs and the encoding dialog's Reset.
        /// </summary>
        protected decimal MaxBitrateToBufferSizeMultiplier { get; set; } = 1;

        /// <summary>
        /// A new output follows the stage resolution instead of the defaults' size.
        /// </summary>
        public bool UseDefaultStageResolution { get; set; }

        protected bool FetchChannelsOnUsernameInput { get; set; } = true;

        bool requiresLogin, selectFlashUserAgent, hideFramerateSetting, hideResolutionSetting;

        /// <summary>
        /// Shows the account group instead of the custom RTMP group, and (unless
        /// SkipRepositionForRequiresLoginProperty) moves the output name into the account group.
        /// </summary>
        protected bool RequiresLogin
        {
            get => requiresLogin;
            set
            {
                requiresLogin = value;
                grpChannel.Visible = value;
                grpChannelCustom.Visible = !value;
                if (value && !SkipRepositionForRequiresLoginProperty && txtName.Parent != grpChannel)
                    MoveNameRowToAccountGroup();
                PositionVesTable();
            }
        }

        protected virtual bool SkipRepositionForRequiresLoginProperty => false;

        protected bool SelectFlashUserAgent
        {
            get => selectFlashUserAgent;
            set
            {
                selectFlashUserAgent = lblFlashUserAgent.Visible = cboFlashUserAgent2.Visible = value;
                grpChannelCustom.Height = value ? 182 : 156;
                PositionVesTable();
            }
        }

        protected bool HideFramerateSetting
        {
            get => hideFramerateSetting;
            set { hideFramerateSetting = value; PositionVesTable(); }
        }

        protected bool HideResolutionSetting
        {
            get => hideResolutionSetting;
            set { hideResolutionSetting = value; PositionVesTable(); }
        }

        protected string SignUpLinkText
        {
            get => lnkSignUpHere.Text;
            set => lnkSignUpHere.Text = value;
        }

        protected string SignUpLinkUrl { get; set; }

        public string LastAuthorizedCentralAccountId { get; protected set; }

        public string FileVersion => FileVersionInfo.GetVersionInfo(GetType().Assembly.Location).FileVersion;

        /// <summary>
        /// The service's own profile in the profile data store.
        /// </summary>
        public string ProfileId2 => ServiceId.ToString();

        #endregion

        public ChannelPropsForm1()
        {
            foreach (var key in new[] { Channel.X264EncoderKey, Channel.NVENCExtEncoderKey, Channel.NVENCHevcEncoderKey, Channel.AV1NVencExtEncoderKey,
                Channel.QuickSync2ExtEncoderKey, Channel.QuickSyncHevcEncoderKey, Channel.AV1QuickSync2ExtEncoderKey,
                Channel.VideoCodecEngine2ExtEncoderKey, Channel.VCEHevcEncoderKey, Channel.AV1AMDExtEncoderKey, Channel.AVerMediaHwEncoderKey })
            {
                if (OnBeforeAddEachVideoCodec(key, Channel.GetVideoCodecName(key)))
                    vCodecs[key] = Channel.GetVideoCodecName(key);
            }
            DefaultCodec = vCodecs.Keys.FirstOrDefault();
            ChannelDefaults2 = new Channel
            {
                VCodec = DefaultCodec, MaxBitrate = FormatKbit(DefaultHighestBitrate), BufferSize = FormatKbit(DefaultHighestBitrate * MaxBitrateToBufferSizeMultiplier),
                CBR = "1", KeyInt = "2", Preset = "veryfast", ACodec = "libw7aac", AudioFormat = "17", ABitRate = "128000"
            };

            SuspendLayout();
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(600, 560);

            pictureBox1 = new PictureBox { Bounds = new Rectangle(3, 11, 62, 62), SizeMode = PictureBoxSizeMode.Zoom };
            lblVersion = new Label { Bounds = new Rectangle(3, 78, 62, 18), TextAlign = ContentAlignment.MiddleCenter };

            grpChannelCustom = new GroupBox { Text = "Output", Bounds = new Rectangle(71, 12, 520, 156) };
            int y = AddRow(grpChannelCustom, 19, lblName = new Label(), "Name:", txtName = new TextBox());
            y = AddRow(grpChannelCustom, y, new Label(), "RTMP URL:", txtRtmpUrl = new TextBox());
            y = AddRow(grpChannelCustom, y, new Label(), "Stream key:", txtStreamName = new TextBox());
            y = AddRow(grpChannelCustom, y, new Label(), "Link:", txtLink = new TextBox());
            y = AddRow(grpChannelCustom, y, new Label(), "Description:", txtDescription = new TextBox());
            AddRow(grpChannelCustom, y, lblFlashUserAgent, "User agent:", cboFlashUserAgent2 = new ComboBox { Items = { "", "FMLE/3.0 (compatible; FMSc/1.0)" } });
            lblFlashUserAgent.Visible = cboFlashUserAgent2.Visible = false;

            grpChannel = new GroupBox { Bounds = new Rectangle(71, 12, 520, 130), Visible = false };
            grpChannel.Controls.Add(lblChannel = new Label { Text = "Account", Location = new Point(5, 0), AutoSize = true });
            y = AddRow(grpChannel, 19, lblLiveUsername = new Label(), "User name:", txtUsername = new TextBox());
            y = AddRow(grpChannel, y, lblLivePassword = new Label(), "Password:", txtPassword = new TextBox { UseSystemPasswordChar = true });
            y = AddRow(grpChannel, y, lblStreamChannel = new Label(), "Channel:", cboStreamChannel = new ComboBox());
            AddRow(grpChannel, y, lblIngest = new Label(), "Server:", cboIngest = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 310);
            // The engine's bandwidth tester is not part of the form; the host tests an output.
            pnlBwTest = new Panel { Bounds = new Rectangle(424, y, 90, 21), Visible = false };
            pnlBwTest.Controls.Add(lblTestBW = new Label { Text = "Test bandwidth", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
            grpChannel.Controls.Add(pnlBwTest);
            txtUsername.TextChanged += txtUsername_TextChanged;
            txtUsername.Validated += txtUsername_Validated;

            var pnlBitrate = VesRow("Bitrate (kbps):", numMaxBitrate2 = new NumericUpDown { Minimum = 100, Maximum = DefaultMaxBitrate, Increment = 100 });
            pnlBitrate.Controls.Add(numMaxBitrate = new NumericUpDown { Maximum = int.MaxValue, Visible = false });
            pnlBitrate.Controls.Add(txtnumBitrate = new TextBox { Visible = false });
            pnlBitrate.Controls.Add(pictureBox2 = new PictureBox { Visible = false });
            vesRows = new[]
            {
                VesRow("Encoder:", cboCodec = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }),
                pnlBitrate,
                VesRow("Rate control:", cboMode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }),
                pnlNQuality = VesRow("Quality (CRF):", numQuality = new NumericUpDown { Maximum = 51 }),
                pnlStrictCBR = VesRow("", chkStrictCBR = new CheckBox { Text = "Strict CBR" }),
                pnlNResolution = VesRow("Resolution:", cboResolution = new ComboBox { Items = { StageText, "1920x1080", "1280x720", "854x480", "640x360" } }),
                pnlNFPS = VesRow("Frame rate:", cboFramerate = new ComboBox { Items = { StageText, "24", "25", "30", "50", "60" } }),
                pnlNPreset = VesRow("Preset:", lblPreset = new Label()),
                pnlNMaxKeyint = VesRow("Key interval (s):", lblKeyint = new Label()),
                pnlNBuffer = VesRow("Buffer:", lblBuffer = new Label()),
                pnlNExtra = VesRow("Extra options:", lblExtra = new Label { AutoEllipsis = true }),
                pnlNConfigure = VesRow("", btnConfigure = new Button { Text = "Configure..." })
            };
            grpVideoEncoding = new GroupBox { Text = "Video encoding", Bounds = new Rectangle(71, 0, 520, 0) };
            grpVideoEncoding.Controls.AddRange(vesRows);
            cboMode.SelectedIndexChanged += (s, e) =>
            {
                // Quality applies to the quality mode, strict CBR to constant bitrate.
                numQuality.Enabled = (cboMode.SelectedValue as string) == "0";
                chkStrictCBR.Enabled = !numQuality.Enabled;
            };
            btnConfigure.Click += btnConfigure_Click;

            grpAudioEncoding = new GroupBox { Text = "Audio encoding", Bounds = new Rectangle(71, 0, 520, 0) };
            PlaceRows(grpAudioEncoding, new[]
            {
                VesRow("Codec:", cboAudioCodec = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }),
                VesRow("Format:", cboAudioFormat = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }),
                VesRow("Bitrate:", cboAudioBitrate = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList })
            });
            cboAudioFormat.SelectedIndexChanged += (s, e) => FillAudioBitrates(SelectedAudioBitrate());

            grpNetworkConnection = new GroupBox { Text = "Network connection", Bounds = new Rectangle(71, 0, 520, 0) };
            PlaceRows(grpNetworkConnection, new[] { VesRow("Adapter:", cboAdapter = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Items = { "Default" } }) });
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up))
                foreach (var address in nic.GetIPProperties().UnicastAddresses.Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork))
                    cboAdapter.Items.Add(address.Address.ToString());

            chkRecordStream = new CheckBox { Text = "Record the stream", AutoSize = true, Left = 71 };
            flpMultitrack = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Left = 230 };
            flpMultitrack.Controls.Add(chkMultitrack = new CheckBox { Text = "Multitrack audio", AutoSize = true });
            flpMultitrack.Controls.Add(pbMultitrack = new PictureBox { Visible = false });
            flpStreamDelay = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Left = 400 };
            flpStreamDelay.Controls.Add(new Label { Text = "Delay (s):", AutoSize = true, Padding = new Padding(0, 5, 0, 0) });
            flpStreamDelay.Controls.Add(numStreamDelay = new NumericUpDown { Maximum = 3600, Width = 60 });
            lnkSignUpHere = new LinkLabel { AutoSize = true, Left = 71 };
            lnkSignUpHere.LinkClicked += (s, e) => Utils.OpenLinkInBrowser(SignUpLinkUrl ?? lnkSignUpHere.Tag as string);

            btnDeleteChannel = new Button { Text = "Delete", Left = 71 };
            btnOK = new Button { Text = "OK", Left = 435 };
            btnCancel = new Button { Text = "Cancel", Left = 516, DialogResult = DialogResult.Cancel };
            btnDeleteChannel.Click += btnDeleteChannel_Click;
            btnOK.Click += btnOK_Click;
            AcceptButton = btnOK;
            CancelButton = btnCancel;

            pnlMainBorder = new Panel { BorderStyle = BorderStyle.FixedSingle };
            Controls.AddRange(new Control[] { pictureBox1, lblVersion, grpChannelCustom, grpChannel, grpVideoEncoding, grpAudioEncoding, grpNetworkConnection,
                chkRecordStream, flpMultitrack, flpStreamDelay, lnkSignUpHere, btnDeleteChannel, btnOK, btnCancel, pnlMainBorder });
            Bind(cboMode, new Dictionary<string, string> { ["1"] = "Constant bitrate", ["0"] = "Quality (VBR)" }, "1");
            PositionVesTable();
            ResumeLayout(false);
        }

        #region Layout

        /// <summary>
        /// A caption and its input on one line of a group; returns the top of the next line.
        /// </summary>
        static int AddRow(Control parent, int top, Label caption, string text, Control input, int width = 410)
        {
            caption.Text = text;
            caption.SetBounds(5, top + 3, 90, 18);
            input.SetBounds(100, top, width, input.Height);
            parent.Controls.Add(caption);
            parent.Controls.Add(input);
            return top + 26;
        }

        /// <summary>
        /// One cell of a settings table: a caption and its input in a panel of their own.
        /// </summary>
        static Panel VesRow(string text, Control input)
        {
            var row = new Panel { Size = new Size(250, 26) };
            row.Controls.Add(new Label { Text = text, Bounds = new Rectangle(0, 4, 95, 18) });
            input.SetBounds(97, 0, 150, input.Height);
            row.Controls.Add(input);
            return row;
        }

        /// <summary>
        /// Puts the cells two to a line from the top of the group and fits the group to them.
        /// </summary>
        static void PlaceRows(GroupBox group, IEnumerable<Control> rows)
        {
            int i = 0;
            foreach (var row in rows)
            {
                row.Location = new Point(8 + i % 2 * 255, 18 + i / 2 * 28);
                if (row.Parent != group)
                    group.Controls.Add(row);
                i++;
            }
            group.Height = 24 + (i + 1) / 2 * 28;
        }

        /// <summary>
        /// Lays out the video encoding table (without the hidden resolution or frame rate cells)
        /// and then the sections of the form one under another.
        /// </summary>
        void PositionVesTable()
        {
            foreach (var row in vesRows)
                row.Visible = !(row == pnlNResolution && HideResolutionSetting || row == pnlNFPS && HideFramerateSetting);
            PlaceRows(grpVideoEncoding, vesRows.Where(row => !(row == pnlNResolution && HideResolutionSetting || row == pnlNFPS && HideFramerateSetting)));

            int y = 12;
            foreach (var section in new Control[] { RequiresLogin ? grpChannel : grpChannelCustom, grpVideoEncoding, grpAudioEncoding, grpNetworkConnection })
            {
                section.Top = y;
                y = section.Bottom + 6;
            }
            pnlMainBorder.SetBounds(grpVideoEncoding.Left - 3, 9, grpVideoEncoding.Width + 6, y - 12);
            chkRecordStream.Top = flpMultitrack.Top = flpStreamDelay.Top = y + 4;
            y += 36;
            lnkSignUpHere.Visible = !string.IsNullOrEmpty(SignUpLinkUrl);
            if (lnkSignUpHere.Visible)
            {
                lnkSignUpHere.Top = y;
                y += 24;
            }
            ClientSize = new Size(ClientSize.Width, y + 38);
            btnDeleteChannel.Top = btnOK.Top = btnCancel.Top = y + 6;
            OnAfterPositionVesTable();
        }

        protected virtual void OnAfterPositionVesTable()
        {
        }

        /// <summary>
        /// Puts the output name on the first line of the account group and moves the group's other
        /// lines one line down.
        /// </summary>
        void MoveNameRowToAccountGroup()
        {
            foreach (Control control in grpChannel.Controls)
                if (control.Top >= 19)
                    control.Top += 26;
            grpChannel.Height += 26;
            AddRow(grpChannel, 19, lblName, lblName.Text, txtName, grpChannel.Width - 108);
        }

        #endregion

        #region Channel to controls and back

        protected override void OnLoad(EventArgs e)
        {
            OnBeforeFixChannelSettings(!isAdding);
            btnDeleteChannel.Visible = !isAdding;
            lblVersion.Text = FileVersion;
            SetChannelToUi();
            PositionVesTable();
            base.OnLoad(e);
        }

        /// <summary>
        /// A new output (or an edited one that has none) gets a copy of the service's defaults.
        /// </summary>
        protected virtual void OnBeforeFixChannelSettings(bool isEditing)
        {
            if (Channel != null)
                return;
            Channel = ChannelDefaults2.Clone();
            if (UseDefaultStageResolution)
            {
                Channel.VideoWidth = Channel.VideoHeight = 0;
                Channel.DontUseDefaultMixerResolution = false;
            }
        }

        protected virtual void SetChannelToUi()
        {
            var c = Channel;
            txtName.Text = c.Name;
            txtRtmpUrl.Text = c.RtmpUrl;
            txtStreamName.Text = c.StreamName;
            txtLink.Text = c.Link;
            txtDescription.Text = c.Description;
            cboFlashUserAgent2.Text = c.FlashUserAgent;
            txtUsername.Text = c.Username;
            txtPassword.Text = c.Password;
            cboStreamChannel.Text = c.StreamChannel ?? "";

            Bind(cboCodec, vCodecs, c.VCodec);
            numMaxBitrate2.Maximum = DefaultMaxBitrate;
            cboMode.SelectedValue = c.CBR == "0" ? "0" : "1";
            chkStrictCBR.Checked = c.CBR == "2";
            SetValue(numQuality, int.TryParse(c.Quality, out var quality) ? quality : 23);
            cboResolution.Text = c.DontUseDefaultMixerResolution ? c.VideoWidth + "x" + c.VideoHeight : StageText;
            _framerate = c.DontUseDefaultMixerFPS ? Math.Round(10000000m / int.Parse(c.Frametime, CultureInfo.InvariantCulture), 2) : (decimal?)null;
            cboFramerate.Text = _framerate?.ToString("0.##", CultureInfo.InvariantCulture) ?? StageText;
            ShowEncodingValues();

            Bind(cboAudioCodec, AudioCodecs, c.ACodec);
            Bind(cboAudioFormat, AudioFormatsEx, AudioFormatsEx.Keys.FirstOrDefault(k => k.StartsWith(c.AudioFormat + "|")));
            FillAudioBitrates(c.ABitRate);

            cboAdapter.SelectedIndex = Math.Max(0, cboAdapter.Items.IndexOf(c.GetRtmpConfig(Channel.RtmpConfig.RtmpConfig_NIC)));
            chkRecordStream.Checked = c.RecordStream;
            chkMultitrack.Checked = c.Multitrack == true;
            SetValue(numStreamDelay, c.Delay != 0 && int.TryParse(c.GetRtmpConfig(Channel.RTMP_DelayName), NumberStyles.Integer, CultureInfo.InvariantCulture, out var delay) ? delay / 1000 : 0);

            if (RequiresLogin)
                FetchChannels2();
        }

        protected virtual void SetChannelFromUi()
        {
            var c = Channel;
            c.Name = txtName.Text.Trim();
            if (RequiresLogin)
            {
                c.Username = txtUsername.Text.Trim();
                c.Password = txtPassword.Text;
                c.StreamChannel = cboStreamChannel.SelectedValue as string ?? cboStreamChannel.Text.Trim();
                c.PreferredRtmpUrl = cboIngest.SelectedValue as string ?? c.PreferredRtmpUrl;
            }
            else
            {
                c.RtmpUrl = txtRtmpUrl.Text.Trim();
                c.StreamName = txtStreamName.Text.Trim();
                c.Link = txtLink.Text.Trim();
                c.Description = txtDescription.Text.Trim();
                if (SelectFlashUserAgent)
                    c.FlashUserAgent = cboFlashUserAgent2.Text.Trim();
            }

            c.VCodec = cboCodec.SelectedValue as string ?? c.VCodec;
            c.MaxBitrate = FormatKbit(numMaxBitrate2.Value);
            c.CBR = (cboMode.SelectedValue as string) == "0" ? "0" : chkStrictCBR.Checked ? "2" : "1";
            c.Quality = ((int)numQuality.Value).ToString(CultureInfo.InvariantCulture);
            if (!HideResolutionSetting)
            {
                // "1280x720"; anything else follows the stage.
                var size = Regex.Match(cboResolution.Text, @"^\s*(\d+)\s*x\s*(\d+)\s*$", RegexOptions.IgnoreCase);
                c.VideoWidth = size.Success ? int.Parse(size.Groups[1].Value) : 0;
                c.VideoHeight = size.Success ? int.Parse(size.Groups[2].Value) : 0;
                c.DontUseDefaultMixerResolution = size.Success;
            }
            if (!HideFramerateSetting)
            {
                // Both hold the frame time in 100 ns units, which the engine XML divides into
                // 10000000 to get frames per second: 30 gives 333333.
                _framerate = decimal.TryParse(cboFramerate.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out var fps) && fps > 0 ? fps : (decimal?)null;
                c.Framerate = c.Frametime = _framerate == null ? null : Math.Round(10000000m / _framerate.Value).ToString(CultureInfo.InvariantCulture);
                c.DontUseDefaultMixerFPS = _framerate != null;
            }

            c.ACodec = cboAudioCodec.SelectedValue as string ?? c.ACodec;
            if (cboAudioFormat.SelectedValue is string format)
                c.AudioFormat = format.Split('|')[0];
            c.ABitRate = SelectedAudioBitrate() ?? c.ABitRate;

            c.SetRtmpConfig(Channel.RtmpConfig.RtmpConfig_NIC, cboAdapter.SelectedIndex > 0 ? (string)cboAdapter.SelectedItem : "");
            c.RecordStream = chkRecordStream.Checked;
            if (chkMultitrack.Checked || c.Multitrack != null)
                c.Multitrack = chkMultitrack.Checked;
            c.Delay = (int)numStreamDelay.Value;
            c.SetRtmpConfig(Channel.RTMP_DelayName, c.Delay > 0 ? (c.Delay * 1000).ToString(CultureInfo.InvariantCulture) : "");
        }

        /// <summary>
        /// The values that the encoding dialog edits, as the table shows them.
        /// </summary>
        void ShowEncodingValues()
        {
            SetValue(numMaxBitrate2, ParseKbit(Channel.MaxBitrate));
            lblPreset.Text = Channel.Preset;
            lblKeyint.Text = Channel.KeyInt;
            lblBuffer.Text = Channel.BufferSize;
            lblExtra.Text = Channel.CodecCommands;
        }

        void FillAudioBitrates(string bitsPerSecond)
        {
            cboAudioBitrate.Items.Clear();
            if (cboAudioFormat.SelectedValue is string format && int.TryParse(format.Split('|')[0], out var id) && AudioBitrates.TryGetValue(id, out var rates))
                foreach (var rate in rates)
                    cboAudioBitrate.Items.Add(AudioBitrateText(rate));
            cboAudioBitrate.SelectedItem = int.TryParse(bitsPerSecond, out var bps) ? AudioBitrateText(bps) : null;
        }

        string AudioBitrateText(int bitsPerSecond) => UseKbitAudioRate
            ? (bitsPerSecond / 1000m).ToString("0.###", CultureInfo.CurrentCulture)
            : bitsPerSecond.ToString(CultureInfo.CurrentCulture);

        /// <summary>
        /// The chosen audio bitrate in bits per second, or null.
        /// </summary>
        string SelectedAudioBitrate()
        {
            if (!(cboAudioBitrate.SelectedItem is string text) || !decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out var rate))
                return null;
            return ((int)(UseKbitAudioRate ? rate * 1000 : rate)).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Lists the pairs (key to text) in the box and selects the key; no selection when it is
        /// not there. A plug-in may answer null (nothing to list).
        /// </summary>
        static void Bind(ComboBox box, IEnumerable<KeyValuePair<string, string>> items, string selectedKey)
        {
            var list = items?.ToList() ?? new List<KeyValuePair<string, string>>();
            box.DisplayMember = "Value";
            box.ValueMember = "Key";
            box.DataSource = list;
            box.SelectedIndex = list.FindIndex(item => item.Key == selectedKey);
        }

        internal static decimal ParseKbit(string value) =>
            decimal.TryParse(value?.Replace("k", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out var kbit) ? kbit : 0;

        internal static string FormatKbit(decimal kbit) => ((int)kbit).ToString(CultureInfo.InvariantCulture) + "k";

        internal static void SetValue(NumericUpDown box, decimal value) => box.Value = Math.Min(box.Maximum, Math.Max(box.Minimum, value));

        #endregion

        #region Channel list

        protected void txtUsername_TextChanged(object sender, EventArgs e)
        {
            fetchChannels = true;
        }

        protected void txtUsername_Validated(object sender, EventArgs e)
        {
            if (FetchChannelsOnUsernameInput)
                FetchChannels2();
        }

        /// <summary>
        /// When the list is stale, asks the plug-in for the account's channels and ingest servers
        /// with the user name and password typed here.
        /// </summary>
        protected virtual void FetchChannels2()
        {
            if (!fetchChannels || StreamAuth == null)
                return;
            fetchChannels = false;
            StreamAuth.Username = txtUsername.Text.Trim();
            StreamAuth.Password = txtPassword.Text;
            Bind(cboStreamChannel, StreamAuth.GetChannels(), Channel?.StreamChannel);
            Bind(cboIngest, StreamAuth.GetRtmpTargets(), Channel?.PreferredRtmpUrl);
        }

        #endregion

        #region Video codecs and the encoding dialog

        /// <summary>
        /// Called for each video encoder while the list is built; false leaves it out.
        /// </summary>
        protected virtual bool OnBeforeAddEachVideoCodec(string key, string value) => true;

        protected virtual VideoEncodingConfig GetVideoEncodingConfigDialog() => new VideoEncodingConfig();

        /// <summary>
        /// The dialog is filled; by default Reset sets its buffer to max bitrate × multiplier.
        /// </summary>
        protected virtual void OnVideoEncodingConfigBeforeShowDialog(VideoEncodingConfig vec)
        {
            vec.AfterInitFields = reset =>
            {
                if (reset)
                    vec.numBuffer.Value = vec.numBuffer2.Value = vec.numMaxBitrate.Value * MaxBitrateToBufferSizeMultiplier;
            };
        }

        void btnConfigure_Click(object sender, EventArgs e)
        {
            using (var vec = GetVideoEncodingConfigDialog())
            {
                vec.BufferMultiplier = MaxBitrateToBufferSizeMultiplier;
                vec.numMaxBitrate.Maximum = numMaxBitrate2.Maximum;
                vec.InitFields(Channel, numMaxBitrate2.Value);
                OnVideoEncodingConfigBeforeShowDialog(vec);
                if (vec.ShowDialog(this) != DialogResult.OK)
                    return;
                vec.SaveFields(Channel);
                ShowEncodingValues();
            }
        }

        #endregion

        #region Validation, OK, Cancel, Delete

        /// <summary>
        /// A service that signs in needs a user name and a password.
        /// </summary>
        protected virtual bool OnBeforeValidate()
        {
            if (RequiresLogin && (txtUsername.Text.Trim().Length == 0 || txtPassword.Text.Length == 0))
            {
                ShowError(GetLocalizedText("msgEnterUsernamePassword", "Please enter your user name and password."));
                return false;
            }
            return true;
        }

        protected bool OnBeforeValidate(bool isBwTesting) => OnBeforeValidate();

        /// <summary>
        /// An output needs a name, except for a bandwidth test, which saves nothing.
        /// </summary>
        protected virtual bool ChannelIsValid2(bool isBwTesting)
        {
            if (isBwTesting || txtName.Text.Trim().Length > 0)
                return true;
            ShowError(GetLocalizedText("msgEmptyName", "Please enter a name for this output."));
            txtName.Focus();
            return false;
        }

        protected virtual bool OnAfterValidate() => true;

        protected bool OnAfterValidate(bool isBwTesting) => OnAfterValidate();

        /// <summary>
        /// Validates, then writes the controls into the Channel; isClosing also sets the OK result.
        /// </summary>
        public virtual bool ValidateAndSave(bool isBwTesting, bool isClosing = false)
        {
            if (!OnBeforeValidate(isBwTesting) || !ChannelIsValid2(isBwTesting) || !OnAfterValidate(isBwTesting))
                return false;
            Save(isClosing);
            return true;
        }

        protected virtual void Save()
        {
            SetChannelFromUi();
            if (!string.IsNullOrEmpty(_serviceName))
                Channel.ServiceName = _serviceName;
            Channel.PluginVersion = FileVersion;
        }

        protected void Save(bool isClosing)
        {
            Save();
            if (isClosing)
                DialogResult = DialogResult.OK;
        }

        void btnOK_Click(object sender, EventArgs e)
        {
            if (ValidateAndSave(false, true))
                DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Abort tells the host to remove the output.
        /// </summary>
        void btnDeleteChannel_Click(object sender, EventArgs e)
        {
            if (ShowError(this, GetLocalizedText("msgDeleteOutput", "Delete this output?"), Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                DialogResult = DialogResult.Abort;
        }

        #endregion

        #region Messages, log, port check

        public void ShowError(string message) => ShowError(this, message, Text);

        /// <summary>
        /// Shows a message box over owner (the title defaults to the form's); extraData is for
        /// the host's message box and unused by this one.
        /// </summary>
        public virtual DialogResult ShowError(IWin32Window owner, string message, string title,
            MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.Exclamation, string extraData = null)
        {
            return frmMessageBox.Show(owner, message, string.IsNullOrEmpty(title) ? Text : title, buttons, icon);
        }

        public void WriteLogLine(string message) => Utils.WriteToDebugView(message);

        /// <summary>
        /// Whether the plug-in's API host answers on port 443 (true when it has none); when it
        /// does not, showPromptIfClosed tells the user.
        /// </summary>
        protected bool CheckPort443(bool showPromptIfClosed)
        {
            var domain = StreamAuth?.ApiDomain;
            if (string.IsNullOrEmpty(domain))
                return true;
            bool open;
            using (var client = new TcpClient())
            {
                try
                {
                    open = client.ConnectAsync(domain, 443).Wait(Port443Timeout);
                }
                catch (Exception)
                {
                    // Refused or unresolved.
                    open = false;
                }
            }
            if (!open && showPromptIfClosed)
                ShowError(string.Format(GetLocalizedText("msgPort443Closed", "Cannot reach {0} on port 443. Please check your firewall or proxy settings."), domain));
            return open;
        }

        #endregion

        #region Profile data store

        /// <summary>
        /// A value kept for the profile, or default(T) when there is none.
        /// </summary>
        public T GetProfileData<T>(string profileId, string name)
        {
            return ReadProfileData(profileId).TryGetValue(name, out var value) ? new JavaScriptSerializer().ConvertToType<T>(value) : default(T);
        }

        /// <summary>
        /// Keeps the value for the profile; null removes it.
        /// </summary>
        public void SetProfileData(string profileId, string name, object value)
        {
            var data = ReadProfileData(profileId);
            if (value == null)
                data.Remove(name);
            else
                data[name] = value;
            var file = ProfileDataFile(profileId);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, Utils.ToJson(data));
        }

        static Dictionary<string, object> ReadProfileData(string profileId)
        {
            var file = ProfileDataFile(profileId);
            return File.Exists(file) ? Utils.FromJson<Dictionary<string, object>>(File.ReadAllText(file)) : new Dictionary<string, object>();
        }

        /// <summary>
        /// One JSON file per profile in the host user's folder under the local application data.
        /// </summary>
        static string ProfileDataFile(string profileId) => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "XSplit", StaticClass.ProductNameShort,
            XSplit.CommonUtils.Utils.ReplaceInvalidPathFileCharacters(ChannelList.UserMail, "_"), "profiles",
            XSplit.CommonUtils.Utils.ReplaceInvalidPathFileCharacters(profileId ?? "", "_") + ".json");

        #endregion

        #region Accounts

        protected virtual IAuthTokenProvider CreateAuthTokenProvider() => null;

        /// <summary>
        /// Signs in an account for the host's account list; the base form has none to offer.
        /// </summary>
        public virtual bool TryAuthorizeForAccounts(IWin32Window owner) => false;

        #endregion

        #region Handlers for the plug-ins' own controls

        Control hotLabel, pressedLabel;

        /// <summary>
        /// Make a label behave as a button: raised when the mouse is over it, sunken while pressed.
        /// </summary>
        protected void lbl_MouseHover(object sender, EventArgs e) => SetLabelState(sender, sender, pressedLabel);

        protected void lbl_MouseLeave(object sender, EventArgs e) => SetLabelState(sender, null, null);

        protected void lbl_Leave(object sender, EventArgs e) => SetLabelState(sender, null, null);

        protected void lbl_MouseDown(object sender, MouseEventArgs e) => SetLabelState(sender, sender, sender);

        protected void lbl_MouseUp(object sender, MouseEventArgs e) => SetLabelState(sender, sender, null);

        protected void lbl_Paint(object sender, PaintEventArgs e)
        {
            var label = (Control)sender;
            ControlPaint.DrawBorder3D(e.Graphics, label.ClientRectangle,
                label == pressedLabel ? Border3DStyle.Sunken : label == hotLabel ? Border3DStyle.Raised : Border3DStyle.Etched);
        }

        void SetLabelState(object sender, object hot, object pressed)
        {
            hotLabel = hot as Control;
            pressedLabel = pressed as Control;
            ((Control)sender).Invalidate();
        }

        /// <summary>
        /// For an owner-drawn combo box: the item's text on the usual background.
        /// </summary>
        protected void PresetComboBox_DrawItem(object sender, DrawItemEventArgs e)
        {
            var box = (ComboBox)sender;
            e.DrawBackground();
            if (e.Index >= 0)
                TextRenderer.DrawText(e.Graphics, box.GetItemText(box.Items[e.Index]), e.Font, e.Bounds, e.ForeColor, TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
            e.DrawFocusRectangle();
        }

        /// <summary>
        /// Redraws the closed box with the item chosen in the list.
        /// </summary>
        protected void PresetComboBox_DropDownClosed(object sender, EventArgs e) => ((Control)sender).Invalidate();

        #endregion
    }
}
