/*
 * Runs the settings form for a Dailymotion streaming channel, built on a shared channel-properties
 * base form. One oAuthDailyMotion object, created in the constructor, handles authorization while
 * the form loads, validates and saves. Loading goes through SetChannelToUi, which runs the port
 * 443 check, applies the base settings, may drop the hardware encoder from the codec list and
 * picks an ingest server. Save then writes the display name and preferred server back to the
 * channel. The programmaticChange and fetchChannels flags coordinate these steps with the setup
 * wizard, and a lazily created StreamMonitor gets viewer counts through oauth.
 */
using DailyMotion.ApiBase;
using Microsoft.Win32;
using BriviRa.StreamingSdk;
using BriviRa.Xsplit.AddinFramework;
using BriviRa.Xsplit.AddinFramework.Classes;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using XSplit.ControlLibrary;

namespace DailyMotion
{
    public partial class frmDailyMotion : ChannelPropsForm1
    {
        /// <summary>
        /// The constructor copies ServiceName into _serviceName, and Save uses MenuName as the
        /// prefix of the channel display name.
        /// </summary>
        public static string ServiceName = "DailyMotion";
        public static string MenuName = "Dailymotion";
        public static Bitmap ServiceIcon = Properties.Resources.dailymotion_16;

        /// <summary>
        /// Each get builds a new Guid from the same fixed string, so every call returns an equal
        /// value.
        /// </summary>
        public override Guid _serviceId
        {
            get { return new Guid("f339db49-5268-4333-8a7e-060b3b13928a"); }
        }

        /// <summary>
        /// Created once in the parameterless constructor and assigned to StreamAuth as well, so
        /// both names refer to the same object. It stays null in design mode because the
        /// constructor returns early.
        /// </summary>
        internal oAuthDailyMotion oauth;

        /// <summary>
        /// Read from the config once and cached for the process. Defaults to true, which hides the
        /// hardware encoder.
        /// </summary>
        private static bool? disableAVMH264; 
        /// <summary>
        /// Static, so the first read caches the config value for every instance of this form. A
        /// null backing field means the lookup has not run yet.
        /// </summary>
        private static bool DisableAVMH264
        {
            get
            {
                if (!disableAVMH264.HasValue)
                {
                    disableAVMH264 = StaticClass.CheckConfig("DISABLEAVMH264FORDM", "disableavmh264fordm", true);
                }
                return disableAVMH264.Value;
            }
        }

        /// <summary>
        /// DisableAvermediaEncoder compares codec keys against this with StartsWith when filtering,
        /// but with equality when replacing the channel's saved codec.
        /// </summary>
        const string AVerMediaHwEncoderKey = "libh264aver";

        #region USE KBIT FOR AUDIO BITRATE

        protected override bool UseKbitAudioRate
        {
            get { return true; }
        }

        #endregion

        #region Ingest global constants and stuff

        /// <summary>
        /// Unlike DefaultIngestLabel, this is looked up again on every access. Save compares it
        /// with the combo text, and SetChannelToUi and RefreshIngestList select it.
        /// </summary>
        internal string AutoIngestLabel { get { return GetLocalizedText("AutoRTMPServer"); } }
        internal string defaultIngestLabel;
        internal string DefaultIngestLabel
        {
            get
            {
                // Looked up lazily once, and can be overridden through the setter.
                return defaultIngestLabel ?? (defaultIngestLabel = GetLocalizedText("DefaultRTMPServer"));
            }
            set { defaultIngestLabel = value; }
        }
        internal string CreateNewVideoLabel { get { return GetLocalizedText("NewLiveVideo"); } }

        #endregion

        internal const string GamingCategoryKey = "videogames";

        internal const string DefaultCategoryKey = "videogames";

        /// <summary>
        /// It is concatenated into a regex pattern without escaping, which works only because it
        /// contains plain letters.
        /// </summary>
        private const string EXE_ARGS_SHOWDELETEVIDEOSBUTTONFORDM = "showdeletevideosbuttonfordm";

        /// <summary>
        /// Created on the first CreateStreamMonitor call. OnFetchChannelMetrics returns early while
        /// it is still null.
        /// </summary>
        private StreamMonitor monitor;

        /// <summary>
        /// Cache behind AskForGameName, which works like DisableAVMH264 except that the config
        /// default is false.
        /// </summary>
        private static bool? askForGameName;

        public frmDailyMotion()
        {
            // Controls must exist before anything below touches txtUsername, lblAuthorize or the
            // combo boxes.
            InitializeComponent();

            if (this.DesignMode) return;

            _serviceName = ServiceName;

            SetPluginDefaults();

            // Assigning both in one statement makes StreamAuth and oauth the same instance, so any
            // token state loaded through one is visible through the other.
            if (!this.DesignMode) StreamAuth = oauth = new oAuthDailyMotion(this);

            // The base form's username handlers are removed because the username box only displays
            // the OAuth account.
            this.txtUsername.Validated -= new EventHandler(this.txtUsername_Validated);
            this.txtUsername.TextChanged -= new EventHandler(this.txtUsername_TextChanged);

            // lblAuthorize is a label that acts as a button. It gets the base button look here,
            // and its Click event toggles authorization through btnGetAuth2_Click.
            SetDefaultButtonBehavior(lblAuthorize);
            lblAuthorize.Click += btnGetAuth2_Click;

            ShowDeleteVideosButtonIfNeeded();
        }

        /// <summary>
        /// Sets the button's visibility from the command line. "showdeletevideosbuttonfordm" and
        /// "ShowDeleteVideosButtonForDM:1" both show it, while ":0" or any prefix before the switch
        /// fails the anchored pattern and leaves it hidden.
        /// </summary>
        private void ShowDeleteVideosButtonIfNeeded()
        {
            bool show = false;

            string[] args = Environment.GetCommandLineArgs();

            for (int i = 1; i < args.Length; i++)
            {
                // Matches the switch either bare or with ":1", ignoring case. Index 0 is the
                // executable path and is skipped.
                if (System.Text.RegularExpressions.Regex.IsMatch(args[i], @"^" + EXE_ARGS_SHOWDELETEVIDEOSBUTTONFORDM + "(:1)?$", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                {
                    show = true;
                    break;
                }
            }
            btnDeleteVideos.Visible = show;
        }

        /// <summary>
        /// The base cboIngest is hidden but still holds the server list that RefreshIngestList
        /// copies into the visible ping combo.
        /// </summary>
        private void SetPluginDefaults()
        {
            cboIngest.Visible = false;
            DisableComboBox(this.cboAudioCodec);
        }

        /// <summary>
        /// The owner-draw handlers are detached before the box is disabled, so the base preset
        /// drawing no longer applies. In .NET, removing a handler that was never attached does
        /// nothing.
        /// </summary>
        private void DisableComboBox(ComboBox comboBox)
        {
            comboBox.DrawMode = DrawMode.Normal;
            comboBox.DrawItem -= this.PresetComboBox_DrawItem;
            comboBox.DropDownClosed -= this.PresetComboBox_DropDownClosed;
            comboBox.Enabled = false;
        }

        /// <summary>
        /// The parameterless constructor runs first through this(), so oauth and the controls exist
        /// before args are read. With null args, isStreaming stays false and the wizard button
        /// stays enabled.
        /// </summary>
        public frmDailyMotion(ChannelPropsArgs args)
            : this()
        {
            bool isStreaming = false;
            if (args != null)
            {
                isAdding = args.ShowWizardOnLoad;
                this.Host = args.AddinHost;
                this.Channel = args.Channel;

                // Each flag is on only when its property equals exactly 1.
                devDebug = args.GetIntegerProperty("devDebug") == 1;
                pvDebug = args.GetIntegerProperty("pvDebug") == 1;

                // If the property is missing or not a boolean, TryParse leaves this false, so the
                // wizard is allowed.
                bool.TryParse(Host.GetProperty("isstreaming"), out isStreaming);
                if (args.ShowWizardOnLoad)
                {
                    // No channel is created while streaming. Throwing tells the caller to abort
                    // adding this channel.
                    if (isStreaming || ShowWizardDialog(AutoSetup.AUTOSETUP_MODE_ADD) != DialogResult.OK)
                    {
                        throw new ChannelPropsCanceledException("wizard cancelled by user.");
                    }
                }
            }

            // The wizard button is disabled while the host reports streaming, in both the add and
            // edit flows.
            btnSetupWizard.Enabled = !isStreaming;
        }

        /// <summary>
        /// Null is ignored. For a pre-installed channel the defaults are copied in first, so the
        /// buffer check then runs on the default bitrate and buffer values.
        /// </summary>
        internal void CustomFixChannelSettings(Channel channel)
        {
            if (channel == null) return;

            if (channel.IsPreInstalled) channel.CopyFrom2(ChannelDefaults2);
            FixBufferSize(channel);
        }

        private void FixBufferSize(Channel channel)
        {
            decimal maxBitrate;
            // TryParse leaves 0 when the text is not a number, so an unparsable max bitrate gives
            // a minimum buffer of 0 and the buffer is never raised. The "k" suffix is stripped so
            // values like "2500k" parse.
            decimal.TryParse(channel.MaxBitrate.Replace("k", ""), out maxBitrate);
            // The buffer must be at least the max bitrate times the multiplier. With a multiplier
            // of 2 and "2500k", the minimum is 5000, and a smaller buffer is rewritten as "5000k".
            decimal minBuffer = MaxBitrateToBufferSizeMultiplier * maxBitrate;

            // The buffer is parsed the same way as the bitrate, so an unparsable buffer becomes 0.
            // That is below any positive minimum and gets replaced, for example by "5000k" when
            // the minimum is 5000.
            decimal bufferSize;
            decimal.TryParse(channel.BufferSize.Replace("k", ""), out bufferSize);

            // Only ever raises the buffer, never lowers it, and the "0k" format writes it back
            // with the same suffix the parse removed.
            if (bufferSize < minBuffer) channel.BufferSize = minBuffer.ToString("0k");
        }

        /// <summary>
        /// The constructor uses this in add mode and the wizard button uses it in edit mode. The
        /// using block disposes the wizard once the dialog returns, after its Channel has been read
        /// on OK.
        /// </summary>
        private DialogResult ShowWizardDialog(byte mode)
        {
            using (AutoSetup wizard = CreateAutoSetup(mode))
            {
                // When this form is hidden, the wizard is owned by this form's owner or the host's
                // main form. Matching TopMost keeps the wizard from opening behind a topmost
                // owner.
                Form owner = this.Visible ? this : (this.Owner ?? (Form)Host.CallFunction2("getmainform", new object[0]));
                if (Win32.IsWindowTopMost(owner.Handle)) wizard.TopMost = true;
                DialogResult result = wizard.ShowDialog(owner);

                // Only OK replaces the form's channel with the wizard's channel. Any other result
                // leaves this.Channel as it was before the call.
                if (result == DialogResult.OK) this.Channel = wizard.Channel;
                return result;
            }
        }

        /// <summary>
        /// Copies the form's host, channel, default codec, icon and stage-resolution setting into a
        /// new wizard. The debug flags go into its constructor, and the link colors are fixed here.
        /// </summary>
        private AutoSetup CreateAutoSetup(byte mode)
        {
            AutoSetup wizard = new AutoSetup(this, pvDebug, devDebug);
            wizard.Mode = mode;
            wizard.Host = this.Host;
            wizard.Channel = this.Channel;
            wizard.DefaultCodec = this.DefaultCodec;
            wizard.Icon = this.Icon;
            wizard.LinkColors = new LinkColors()
            {
                ActiveLinkColor = Color.SteelBlue,
                LinkColor = Color.SteelBlue,
                DisabledLinkColor = Color.CornflowerBlue,
                VisitedLinkColor = Color.LightSteelBlue
            };
            wizard.UseDefaultStageResolution = UseDefaultStageResolution;

            return wizard;
        }

        protected override void OnLoad(EventArgs e)
        {
            // Stays true from OnLoad until OnShown, which marks the first SetChannelToUi as
            // programmatic.
            programmaticChange = true;
            base.OnLoad(e);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            programmaticChange = false;
        }

        #region Auth stuff

        /// <summary>
        /// Fills the UI from the channel under a loading overlay. If the port check fails or the
        /// API throws, the method returns early: the finally block still filters codecs and
        /// refreshes the labels, but the ingest selection at the end is skipped. When the ingest
        /// runs and both URLs are empty, the automatic label is selected. Otherwise the preferred
        /// URL is selected, and it may be an empty string when only RtmpUrl is set.
        /// </summary>
        protected override void SetChannelToUi()
        {
            using (new LoadingPanel(this))
            {
                // The channel's username is a fallback only: a username that oauth already holds
                // is kept.
                if (String.IsNullOrEmpty(oauth.Username)) oauth.Username = Channel.Username;
                oauth.LoadTokenCredentials();
                try
                {
                    bool passed = true;
                    if (programmaticChange)
                    {
                        // While loading, the port check is deferred with BeginInvoke so any prompt
                        // shows once the form's message loop is running. Its result is discarded,
                        // so passed stays true and the base load always runs.
                        this.BeginInvoke(new MethodInvoker(() => CheckPort443(true)));
                    }
                    else
                    {
                        // When the user triggers this, a failed port check stops the load before
                        // the base settings are applied.
                        passed = CheckPort443(true);
                    }

                    if (!passed) return;

                    base.SetChannelToUi();
                }
                catch (DailyMotion.ApiBase.ApiException ex)
                {
                    // Any API failure while loading clears the authorization, so the finally block
                    // then shows the unauthorized labels.
                    oauth.Deauthorize();
                    ShowError(ex.Message);
                    return;
                }
                finally
                {
                    // Runs on every exit path, including a failed port check or an API error, so
                    // the codec list and the authorization labels always match the current state.
                    DisableAvermediaEncoder();
                    // Recomputed from the filtered items. If filtering leaves a single codec, the
                    // box is disabled.
                    cboCodec.Enabled = cboCodec.Items.Count > 1;

                    RefreshUIAuthorizedState();
                }

                // Set default ingest
                cboIngestWithPing.SelectedValue = string.IsNullOrWhiteSpace(Channel.RtmpUrl) && string.IsNullOrWhiteSpace(Channel.PreferredRtmpUrl) ?
                    AutoIngestLabel : Channel.PreferredRtmpUrl;
            }
        }

        /// <summary>
        /// When adding, this only filters codecs. When editing, a missing channel is built from a
        /// clone of the defaults, and a pre-installed channel has the defaults copied over it.
        /// </summary>
        protected override void OnBeforeFixChannelSettings(bool isEditing)
        {
            base.OnBeforeFixChannelSettings(isEditing);

            if (!isEditing)
            {
                DisableAvermediaEncoder();

                return;
            }

            if (Channel == null)
            {
                Channel = ChannelDefaults2.Clone();
            } 
            else if (Channel.IsPreInstalled)
            {
                Channel.CopyFrom2(ChannelDefaults2);
            }
        }

        /// <summary>
        /// Disables Avermedia encoder for the current session.
        /// </summary>
        private void DisableAvermediaEncoder()
        {
            // When the config leaves the encoder enabled, nothing here changes, not even
            // DefaultCodec.
            if (!DisableAVMH264) return;

            // Every codec whose key starts with the hardware encoder key is dropped, not just the
            // exact key, so variants of that encoder are removed too.
            Dictionary<string, string> newVCodecs = vCodecs.Where(kvp=>!kvp.Key.StartsWith(AVerMediaHwEncoderKey))
                                                            .ToDictionary(k => k.Key, v => v.Value);
            // If filtering leaves no codecs, DefaultCodec becomes null.
            DefaultCodec = newVCodecs.Keys.FirstOrDefault();

            // Only an exact match on the key is replaced. A saved variant with a longer key stays
            // as it is and is not found in the filtered list below.
            if (Channel != null && Channel.VCodec == AVerMediaHwEncoderKey)
                Channel.VCodec = DefaultCodec;

            // Rebinding between BeginUpdate and EndUpdate redraws once. With Key as the
            // ValueMember, SelectedValue compares directly against codec keys such as
            // Channel.VCodec. If vCodecs holds the hardware key and one other key, the filtered
            // list has one entry, that entry becomes DefaultCodec, and a channel saved with the
            // exact hardware key switches to it.
            if (cboCodec != null)
            {
                cboCodec.BeginUpdate();
                cboCodec.DataSource = new BindingSource() { DataSource = newVCodecs };
                cboCodec.ValueMember = "Key";
                cboCodec.DisplayMember = "Value";
                cboCodec.EndUpdate();

                // This reads Channel without a null check, unlike the line above, so it assumes a
                // channel is loaded whenever the combo box exists.
                cboCodec.SelectedValue = Channel.VCodec;
                // SelectedIndex is negative when the assigned value matched no item, including
                // when Channel.VCodec is null.
                if (cboCodec.SelectedIndex < 0)
                {
                    // When the saved codec is not in the filtered list, the default is shown as
                    // text instead.
                    cboCodec.Text = DefaultCodec;
                }

                // The enabled state follows the unfiltered count, while SetChannelToUi later
                // recomputes it from the filtered items.
                cboCodec.Enabled = vCodecs.Count > 1;
            }
        }

        /// <summary>
        /// Both short overloads pass their arguments on to the full one, with the form as owner and
        /// the form title as caption.
        /// </summary>
        internal void ShowError(string message)
        {
            ShowError(this, message, this.Text);
        }

        internal void ShowError(IWin32Window owner, string message, string title)
        {
            ShowError(message, title, owner);
        }

        /// <summary>
        /// A null or empty title falls back to the form's Text. The defaults give an OK button with
        /// an exclamation icon.
        /// </summary>
        internal DialogResult ShowError(
            string message,
            string title = null,
            IWin32Window owner = null,
            MessageBoxButtons mbb = MessageBoxButtons.OK,
            MessageBoxIcon mbi = MessageBoxIcon.Exclamation)
        {
            return frmMessageBox.Show(owner, message, string.IsNullOrEmpty(title) ? this.Text : title, mbb, mbi);
        }

        /// <summary>
        /// The message goes to the debug output first, then to the user.
        /// </summary>
        internal void ShowErrorForResponse(Response obj, string defaultMessage)
        {
            string message = GetErrorForResponse(obj, defaultMessage);
            Utility.WriteToDebugView(message);
            ShowError(message);
        }

        /// <summary>
        /// Static, so it can be called without a form instance. The wording comes entirely from
        /// ResponseHelper, with defaultMessage as the fallback.
        /// </summary>
        internal static string GetErrorForResponse(Response obj, string defaultMessage)
        {
            return ResponseHelper.GetErrorMessageOrDefault(obj, defaultMessage);
        }

        protected override bool OnBeforeValidate()
        {
            // The base validation appears to require a password, so a placeholder is set.
            // Authorization goes through OAuth rather than the password box.
            txtPassword.Text = "0";
            bool isvalid = base.OnBeforeValidate();

            // The authorization check runs even when base validation has already failed. Either
            // failure makes the result false.
            if (!oauth.CheckAuthorizationState()) isvalid = false;

            // Short-circuits, so the port prompt only appears after the earlier checks have
            // passed.
            return isvalid && CheckPort443(true);
        }

        /// <summary>
        /// The base checks come first. The live-stream permission is checked only after they pass,
        /// and its message uses a Stop icon with the form title.
        /// </summary>
        protected override bool OnAfterValidate()
        {
            if (!base.OnAfterValidate()) return false;

            if (!oauth.UserCanCreateLive)
            {
                ShowError(GetLocalizedText("msgNotAllowedToCreateLiveStreams", "You are not allowed to create live streams."), null, null, MessageBoxButtons.OK, MessageBoxIcon.Stop);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The base Save runs first so the channel holds the edited values. The display name is
        /// then rebuilt, so a username "x" gives "Dailymotion - x". oauth.SaveUserData runs even
        /// when Channel is null.
        /// </summary>
        protected override void Save()
        {
            base.Save();

            if (Channel != null)
            {
                Channel.DisplayName = MenuName + " - " + Channel.Username;

                bool checkDefaultIngest = DefaultIngestLabel.Equals(cboIngestWithPing.Text);
                bool checkAutoIngest = AutoIngestLabel.Equals(cboIngestWithPing.Text);

                // Choosing the automatic server, or having no selection, stores an empty preferred
                // URL. On the next load, an empty URL together with an empty RTMP URL selects the
                // automatic label again.
                Channel.PreferredRtmpUrl = (cboIngestWithPing.SelectedValue == null || checkAutoIngest) ? "" : Convert.ToString(cboIngestWithPing.SelectedValue);
            }

            oauth.SaveUserData();
        }

        /// <summary>
        /// Toggles authorization and copies the resulting username into Channel, which must already
        /// be set. Setting fetchChannels before FetchChannels2 makes the override also rebuild the
        /// ingest list.
        /// </summary>
        private void btnGetAuth2_Click(object sender, EventArgs e)
        {
            oauth.ToggleAuthorization(this);

            Channel.Username = oauth.Username;

            // Null from oauth shows as an empty box rather than leaving the previous text.
            this.txtUsername.Text = oauth.Username ?? String.Empty;
            this.txtPassword.Text = oauth.Password ?? String.Empty;

            fetchChannels = true;
            oauth.LoadTokenCredentials();
            this.FetchChannels2();

            RefreshUIAuthorizedState();
        }

        /// <summary>
        /// The ingest combo can be used only while a saved authorization exists. Without one, the
        /// username box shows a prompt instead of a name.
        /// </summary>
        private void RefreshUIAuthorizedState()
        {
            if (oauth.HasSavedAuthorization)
            {
                txtUsername.Text = oauth.Username;
                lblAuthorize.Text = GetLocalizedText("lblDeauthorize");
                cboIngestWithPing.Enabled = true;
            }
            else
            {
                txtUsername.Text = GetLocalizedText("lblClickAuthorize");
                lblAuthorize.Text = GetLocalizedText("btnAuthorize");
                cboIngestWithPing.Enabled = false;
            }
        }
        #endregion

        // Retrieve existing ingest list after fetching channels
        protected override void FetchChannels2()
        {

            // The flag is captured before the base call because the base call may reset it.
            // Without this, the ingest list would never refresh after a fetch.
            bool pendingFetchChannels = fetchChannels;

            base.FetchChannels2();

            if (pendingFetchChannels)
            {
                // Only fetches that were requested get a new server list, as after an
                // authorization toggle or after the wizard changes the user.
                RefreshIngestList();
            }
        }

        private void RefreshIngestList()
        {

            // Copies cboIngest's hidden data source into the visible ping combo. Only
            // KeyValuePair<string,string> items are kept, and a duplicate key would make
            // ToDictionary throw.
            BindingSource bs = new BindingSource() { DataSource = cboIngest.DataSource };

            // Items of any other type in the source are skipped, so a source holding only other
            // types leaves the combo with an empty dictionary.
            var pairs = bs.List.OfType<KeyValuePair<string, string>>();
            var dict = pairs.ToDictionary(pair => pair.Key, pair => pair.Value);

            // Pending pings are stopped before the data source is swapped, so no results arrive
            // for servers that are no longer listed.
            cboIngestWithPing.killHiddenPings();
            cboIngestWithPing.BeginUpdate();
            cboIngestWithPing.DataSource = dict;
            cboIngestWithPing.EndUpdate();

            // Every refresh resets the selection to the automatic server.
            cboIngestWithPing.Text = AutoIngestLabel;

            return;
        }

        #region Event handlers

        /// <summary>
        /// Putting the id first keeps titles apart when videos share a title: id "x1" with title
        /// "Game" gives "x1 - Game".
        /// </summary>
        internal string GetUniqueTitle(Video video)
        {
            return String.Format("{0} - {1}", video.id, video.title);
        }

        #endregion

        private void cboIngestWithPing_KeyPress(object sender, KeyPressEventArgs e)
        {
            // We don't want any default key press behavior here.
            e.Handled = true;
        }

        /// <summary>
        /// Pings are stopped and the current UI values are written to the channel before the wizard
        /// opens, so the wizard starts from unsaved edits too.
        /// </summary>
        private void btnSetupWizard_Click(object sender, EventArgs e)
        {

            cboIngestWithPing.killHiddenPings();

            SetChannelFromUi();

            // The authorization state and user are captured before the wizard runs. If the wizard
            // is cancelled, an authorization granted inside it is toggled back off, and a user
            // change on OK forces a channel refetch.
            bool hasAuthorized = oauth.HasSavedAuthorization;
            string userId = oauth.UserId;

            DialogResult result = ShowWizardDialog(AutoSetup.AUTOSETUP_MODE_EDIT);
            if (result == DialogResult.OK)
            {
                // Users are compared by UserId with string equality, so only a different account
                // triggers a channel refetch.
                if (userId != oauth.UserId) fetchChannels = true;
                // Marks the reload as programmatic so the port check inside SetChannelToUi is
                // deferred instead of blocking.
                programmaticChange = true;
                SetChannelToUi();
                programmaticChange = false;
            }
            else
            {
                bool isAuthorized = oauth.HasSavedAuthorization;
                if (!hasAuthorized && isAuthorized)
                {
                    oauth.ToggleAuthorization(this);
                }
            }
        }

        /// <summary>
        /// Gives any control the base button background and connects the base lbl_ mouse, focus and
        /// paint handlers for its pressed and hover look.
        /// </summary>
        private void SetDefaultButtonBehavior(Control button)
        {
            button.BackgroundImage = BriviRa.Xsplit.AddinFramework.Properties.Resources.button_bg;
            button.MouseDown += new System.Windows.Forms.MouseEventHandler(this.lbl_MouseDown);
            button.Leave += new System.EventHandler(this.lbl_Leave);
            button.MouseHover += new System.EventHandler(this.lbl_MouseHover);
            button.MouseLeave += new System.EventHandler(this.lbl_MouseLeave);
            button.MouseUp += new System.Windows.Forms.MouseEventHandler(this.lbl_MouseUp);
            button.Paint += new System.Windows.Forms.PaintEventHandler(this.lbl_Paint);
        }

        #region Port 443 Check
        /// <summary>
        /// The encoding settings dialog for this form is a VecOverridableDefaults instance.
        /// </summary>
        protected override VideoEncodingConfig GetVideoEncodingConfigDialog()
        {
            return new VecOverridableDefaults();
        }
        /// <summary>
        /// Internal wrapper, so other classes in the assembly can run the same port 443 check.
        /// </summary>
        internal bool CheckPort443Int(bool showPromptIfClosed)
        {
            return CheckPort443(showPromptIfClosed: showPromptIfClosed);
        }
        #endregion

        /// <summary>
        /// Nothing opens unless the authorization check passes. The dialog is disposed once it
        /// closes.
        /// </summary>
        private void btnDeleteVideos_Click(object sender, EventArgs e)
        {
            if (!oauth.CheckAuthorizationState()) return;

            using (DeleteVideos frm = new DeleteVideos(oauth))
                frm.ShowDialog(this);
        }

        /// <summary>
        /// Holds the dialog from the most recent OnVideoEncodingConfigBeforeShowDialog call.
        /// OnAfterInitFields reads it.
        /// </summary>
        VideoEncodingConfig custVec;
        protected override void OnVideoEncodingConfigBeforeShowDialog(VideoEncodingConfig vec)
        {
            base.OnVideoEncodingConfigBeforeShowDialog(vec);

            // Assigned with =, so it replaces whatever AfterInitFields held before.
            vec.AfterInitFields = this.OnAfterInitFields;

            this.custVec = vec;
        }
        /// <summary>
        /// Does nothing unless reset is true. With numMaxBitrate2 at 2500 and a multiplier of 2,
        /// both buffer boxes become 5000.
        /// </summary>
        void OnAfterInitFields(bool reset)
        {
            if (reset)
            {
                // A reset also resets the buffer to the max bitrate times the multiplier, the same
                // rule FixBufferSize applies.
                custVec.numBuffer.Value = custVec.numBuffer2.Value = numMaxBitrate2.Value * MaxBitrateToBufferSizeMultiplier;
            }
        }

        /// <summary>
        /// Read-only access to the base devDebug flag for code outside this class.
        /// </summary>
        internal bool DevDebug
        {
            get { return devDebug; }
        }

        /// <summary>
        /// This value is also passed to the StreamMonitor constructor in CreateStreamMonitor.
        /// </summary>
        public override bool SupportsAds
        {
            get { return true; }
        }

        /// <summary>
        /// channelName is not read, so every caller gets the same monitor.
        /// </summary>
        public override IStreamStat CreateStreamMonitor(string channelName)
        {
            // One monitor is created lazily and reused for every channel name.
            if (monitor == null)
            {
                monitor = new StreamMonitor(SupportsAds);
                // Registered once at creation, so metric polls always call back into this form's
                // oauth.
                monitor.SetFetchChannelMetricsHandler(OnFetchChannelMetrics);
            }
            return monitor;
        }

        private void OnFetchChannelMetrics()
        {
            // Skips the API call entirely while there is no monitor or the viewer count is hidden.
            if (monitor == null || monitor.HideViewerCount) return;

            try
            {
                int audience = oauth.GetVideoAudience();
                // int.MinValue is treated as "no audience value", so the count shown stays as it
                // is.
                if (audience > int.MinValue) monitor.SetViewerCount(audience);
            }
            catch (Exception ex)
            {
                // Failures are only logged so that polling the metrics never throws into the
                // monitor.
                WriteLogLine(ex.ToString());
            }
        }

        /// <summary>
        /// Public and static, so callers outside the form read the same cached config value.
        /// </summary>
        public static bool AskForGameName
        {
            get
            {
                if (!askForGameName.HasValue)
                {
                    askForGameName = StaticClass.CheckConfig("ASKFORGAMENAMEDM", "askforgamenamedm", false);
                }
                return askForGameName.Value;
            }
        }

        protected override void OnDeactivate(EventArgs e)
        {
            // Pings are stopped when the form loses activation and again before it closes, so none
            // keep running behind an inactive or closing form.
            cboIngestWithPing.killHiddenPings();
            base.OnDeactivate(e);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            cboIngestWithPing.killHiddenPings();
            base.OnFormClosing(e);
        }

        private void btnSetStreamInfo_Click(object sender, EventArgs e)
        { 

            // Each check runs only if the one before it passed, and any failure leaves the channel
            // and the dialog untouched.
            if (!OnBeforeValidate(false) || !ChannelIsValid2(false) || !OnAfterValidate(false)) return;

            string title,
                id,
                categoryKey;
            bool autoRecord;
            StreamInfoMode mode;
            bool saveChannelChanges;

            // The dialog applies the stream info itself; the out values are not used here.
            if (oauth.showPrestreamDialog(this.Channel, out title, out id, out categoryKey, out autoRecord, out mode, out saveChannelChanges, StreamPopup.MODE_EDIT_CHANNEL) != DialogResult.OK)
                return;
        }

        #region Windows Form Designer generated code 

        protected Panel pnlAuthorize;
        protected Label lblAuthorize;
        private Label lblServer;
        private ComboBoxPing cboIngestWithPing;
        private Button btnSetupWizard;
        private Button btnDeleteVideos;
        private Button btnSetStreamInfo;
        /// <summary>
        /// StreamAuth is cleared and the handler detached on every call, whatever the value of
        /// disposing. The designer components are disposed only when disposing is true.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Free the image to prevent cache issue when installing add-on on the client pc.
            pictureBox1.Image = null;
            StreamAuth = null;
            btnSetStreamInfo.Click -= btnSetStreamInfo_Click;

            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Required method for Designer support - do not modify the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.pnlAuthorize = new System.Windows.Forms.Panel();
            this.lblAuthorize = new System.Windows.Forms.Label();
            this.lblServer = new System.Windows.Forms.Label();
            this.cboIngestWithPing = new XSplit.ControlLibrary.ComboBoxPing();
            this.btnSetupWizard = new System.Windows.Forms.Button();
            this.btnDeleteVideos = new System.Windows.Forms.Button();
            this.btnSetStreamInfo = new System.Windows.Forms.Button();
            this.grpChannelCustom.SuspendLayout();
            this.grpChannel.SuspendLayout();
            this.grpVideoEncoding.SuspendLayout();
            this.grpAudioEncoding.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.pnlBwTest.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numMaxBitrate)).BeginInit();
            this.pnlNConfigure.SuspendLayout();
            this.pnlNExtra.SuspendLayout();
            this.pnlNBuffer.SuspendLayout();
            this.pnlNResolution.SuspendLayout();
            this.pnlNPreset.SuspendLayout();
            this.pnlNMaxKeyint.SuspendLayout();
            this.pnlNQuality.SuspendLayout();
            this.pnlStrictCBR.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numMaxBitrate2)).BeginInit();
            this.flpStreamDelay.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numStreamDelay)).BeginInit();
            this.pnlNFPS.SuspendLayout();
            this.grpNetworkConnection.SuspendLayout();
            this.flpMultitrack.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pbMultitrack)).BeginInit();
            this.pnlAuthorize.SuspendLayout();
            this.SuspendLayout();
            // 
            // grpChannelCustom
            // 
            this.grpChannelCustom.Location = new System.Drawing.Point(71, 12);
            this.grpChannelCustom.Margin = new System.Windows.Forms.Padding(4);
            this.grpChannelCustom.Padding = new System.Windows.Forms.Padding(4);
            this.grpChannelCustom.Size = new System.Drawing.Size(601, 151);
            // 
            // txtName
            // 
            this.txtName.Margin = new System.Windows.Forms.Padding(5);
            this.txtName.Size = new System.Drawing.Size(523, 20);
            // 
            // cboFlashUserAgent2
            // 
            this.cboFlashUserAgent2.Margin = new System.Windows.Forms.Padding(2);
            // 
            // txtLink
            // 
            this.txtLink.Margin = new System.Windows.Forms.Padding(5);
            this.txtLink.Size = new System.Drawing.Size(523, 20);
            // 
            // txtDescription
            // 
            this.txtDescription.Margin = new System.Windows.Forms.Padding(5);
            this.txtDescription.Size = new System.Drawing.Size(523, 20);
            // 
            // txtStreamName
            // 
            this.txtStreamName.Margin = new System.Windows.Forms.Padding(5);
            this.txtStreamName.Size = new System.Drawing.Size(368, 20);
            // 
            // txtRtmpUrl
            // 
            this.txtRtmpUrl.Margin = new System.Windows.Forms.Padding(5);
            this.txtRtmpUrl.Size = new System.Drawing.Size(523, 20);
            // 
            // lblIngest
            // 
            this.lblIngest.Location = new System.Drawing.Point(7, -26);
            this.lblIngest.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lblIngest.Visible = false;
            // 
            // cboIngest
            // 
            this.cboIngest.Location = new System.Drawing.Point(71, 47);
            this.cboIngest.Margin = new System.Windows.Forms.Padding(4);
            this.cboIngest.Size = new System.Drawing.Size(260, 21);
            this.cboIngest.TabIndex = 4;
            // 
            // grpChannel
            // 
            this.grpChannel.Controls.Add(this.btnSetStreamInfo);
            this.grpChannel.Controls.Add(this.lblServer);
            this.grpChannel.Controls.Add(this.cboIngestWithPing);
            this.grpChannel.Controls.Add(this.pnlAuthorize);
            this.grpChannel.Margin = new System.Windows.Forms.Padding(5);
            this.grpChannel.Padding = new System.Windows.Forms.Padding(5);
            this.grpChannel.Size = new System.Drawing.Size(519, 78);
            this.grpChannel.Controls.SetChildIndex(this.pnlAuthorize, 0);
            this.grpChannel.Controls.SetChildIndex(this.cboIngestWithPing, 0);
            this.grpChannel.Controls.SetChildIndex(this.lblServer, 0);
            this.grpChannel.Controls.SetChildIndex(this.txtUsername, 0);
            this.grpChannel.Controls.SetChildIndex(this.lblIngest, 0);
            this.grpChannel.Controls.SetChildIndex(this.txtPassword, 0);
            this.grpChannel.Controls.SetChildIndex(this.lblLiveUsername, 0);
            this.grpChannel.Controls.SetChildIndex(this.lblStreamChannel, 0);
            this.grpChannel.Controls.SetChildIndex(this.lblLivePassword, 0);
            this.grpChannel.Controls.SetChildIndex(this.pnlBwTest, 0);
            this.grpChannel.Controls.SetChildIndex(this.lblChannel, 0);
            this.grpChannel.Controls.SetChildIndex(this.cboStreamChannel, 0);
            this.grpChannel.Controls.SetChildIndex(this.cboIngest, 0);
            this.grpChannel.Controls.SetChildIndex(this.btnSetStreamInfo, 0);
            // 
            // chkRecordStream
            // 
            this.chkRecordStream.Location = new System.Drawing.Point(71, 283);
            this.chkRecordStream.Margin = new System.Windows.Forms.Padding(5);
            // 
            // btnCancel
            // 
            this.btnCancel.Location = new System.Drawing.Point(517, 389);
            this.btnCancel.Margin = new System.Windows.Forms.Padding(5);
            this.btnCancel.TabIndex = 13;
            // 
            // btnOK
            // 
            this.btnOK.Location = new System.Drawing.Point(436, 389);
            this.btnOK.Margin = new System.Windows.Forms.Padding(5);
            this.btnOK.TabIndex = 12;
            // 
            // lblStreamChannel
            // 
            this.lblStreamChannel.Location = new System.Drawing.Point(0, -38);
            this.lblStreamChannel.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lblStreamChannel.Size = new System.Drawing.Size(88, 26);
            this.lblStreamChannel.TabIndex = 3;
            this.lblStreamChannel.Text = "";
            this.lblStreamChannel.Visible = false;
            // 
            // txtUsername
            // 
            this.txtUsername.Enabled = false;
            this.txtUsername.Margin = new System.Windows.Forms.Padding(5);
            this.txtUsername.ReadOnly = true;
            this.txtUsername.Size = new System.Drawing.Size(350, 21);
            // 
            // lblLiveUsername
            // 
            this.lblLiveUsername.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lblLiveUsername.Size = new System.Drawing.Size(66, 21);
            // 
            // txtPassword
            // 
            this.txtPassword.Location = new System.Drawing.Point(89, 192);
            this.txtPassword.Margin = new System.Windows.Forms.Padding(5);
            this.txtPassword.Size = new System.Drawing.Size(561, 20);
            this.txtPassword.Visible = false;
            // 
            // lblLivePassword
            // 
            this.lblLivePassword.Location = new System.Drawing.Point(7, 195);
            this.lblLivePassword.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lblLivePassword.Visible = false;
            // 
            // cboStreamChannel
            // 
            this.cboStreamChannel.Enabled = false;
            this.cboStreamChannel.Location = new System.Drawing.Point(71, -32);
            this.cboStreamChannel.Margin = new System.Windows.Forms.Padding(5);
            this.cboStreamChannel.Size = new System.Drawing.Size(444, 21);
            // 
            // grpVideoEncoding
            // 
            this.grpVideoEncoding.Location = new System.Drawing.Point(71, 96);
            this.grpVideoEncoding.Margin = new System.Windows.Forms.Padding(5);
            this.grpVideoEncoding.Padding = new System.Windows.Forms.Padding(5);
            // 
            // grpAudioEncoding
            // 
            this.grpAudioEncoding.Location = new System.Drawing.Point(71, 175);
            this.grpAudioEncoding.Margin = new System.Windows.Forms.Padding(5);
            this.grpAudioEncoding.Padding = new System.Windows.Forms.Padding(5);
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = global::DailyMotion.Properties.Resources.logo;
            this.pictureBox1.Location = new System.Drawing.Point(3, 11);
            this.pictureBox1.Margin = new System.Windows.Forms.Padding(4);
            this.pictureBox1.Size = new System.Drawing.Size(62, 62);
            // 
            // lnkSignUpHere
            // 
            this.lnkSignUpHere.LinkArea = new System.Windows.Forms.LinkArea(0, 37);
            this.lnkSignUpHere.Location = new System.Drawing.Point(71, 358);
            this.lnkSignUpHere.Margin = new System.Windows.Forms.Padding(5, 0, 5, 0);
            this.lnkSignUpHere.Size = new System.Drawing.Size(192, 13);
            this.lnkSignUpHere.Tag = "https://link.example/signup";
            this.lnkSignUpHere.Text = "No Dailymotion account? Sign up here.";
            // 
            // pnlBwTest
            // 
            this.pnlBwTest.Location = new System.Drawing.Point(424, 47);
            this.pnlBwTest.Size = new System.Drawing.Size(90, 21);
            this.pnlBwTest.TabIndex = 7;
            // 
            // lblTestBW
            // 
            this.lblTestBW.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lblTestBW.Size = new System.Drawing.Size(90, 21);
            // 
            // txtnumBitrate
            // 
            this.txtnumBitrate.Margin = new System.Windows.Forms.Padding(4);
            // 
            // cboMode
            // 
            this.cboMode.Margin = new System.Windows.Forms.Padding(2);
            // 
            // cboAudioCodec
            // 
            this.cboAudioCodec.Margin = new System.Windows.Forms.Padding(2);
            // 
            // cboAudioBitrate
            // 
            this.cboAudioBitrate.Margin = new System.Windows.Forms.Padding(2);
            // 
            // cboAudioFormat
            // 
            this.cboAudioFormat.Margin = new System.Windows.Forms.Padding(2);
            // 
            // pnlMainBorder
            // 
            this.pnlMainBorder.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.pnlMainBorder.Margin = new System.Windows.Forms.Padding(5);
            this.pnlMainBorder.Size = new System.Drawing.Size(525, 265);
            // 
            // numMaxBitrate
            // 
            this.numMaxBitrate.Margin = new System.Windows.Forms.Padding(5);
            // 
            // lblChannel
            // 
            this.lblChannel.Location = new System.Drawing.Point(5, 0);
            // 
            // lblVersion
            // 
            this.lblVersion.Location = new System.Drawing.Point(474, 283);
            this.lblVersion.Margin = new System.Windows.Forms.Padding(5, 0, 5, 0);
            // 
            // numMaxBitrate2
            // 
            this.numMaxBitrate2.Margin = new System.Windows.Forms.Padding(5);
            // 
            // flpStreamDelay
            // 
            this.flpStreamDelay.Location = new System.Drawing.Point(68, 323);
            this.flpStreamDelay.Margin = new System.Windows.Forms.Padding(5);
            // 
            // grpNetworkConnection
            // 
            this.grpNetworkConnection.Location = new System.Drawing.Point(71, 225);
            this.grpNetworkConnection.Margin = new System.Windows.Forms.Padding(5);
            this.grpNetworkConnection.Padding = new System.Windows.Forms.Padding(5);
            // 
            // cboAdapter
            // 
            this.cboAdapter.Margin = new System.Windows.Forms.Padding(2);
            // 
            // btnDeleteChannel
            // 
            this.btnDeleteChannel.Location = new System.Drawing.Point(70, 389);
            this.btnDeleteChannel.Margin = new System.Windows.Forms.Padding(2);
            // 
            // flpMultitrack
            // 
            this.flpMultitrack.Location = new System.Drawing.Point(89, 304);
            // 
            // pnlAuthorize
            // 
            this.pnlAuthorize.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.pnlAuthorize.BackColor = System.Drawing.Color.Transparent;
            this.pnlAuthorize.Controls.Add(this.lblAuthorize);
            this.pnlAuthorize.Location = new System.Drawing.Point(424, 19);
            this.pnlAuthorize.Margin = new System.Windows.Forms.Padding(0);
            this.pnlAuthorize.Name = "pnlAuthorize";
            this.pnlAuthorize.Size = new System.Drawing.Size(91, 21);
            this.pnlAuthorize.TabIndex = 2;
            this.pnlAuthorize.TabStop = true;
            // 
            // lblAuthorize
            // 
            this.lblAuthorize.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblAuthorize.ForeColor = System.Drawing.Color.White;
            this.lblAuthorize.Location = new System.Drawing.Point(0, 0);
            this.lblAuthorize.Name = "lblAuthorize";
            this.lblAuthorize.Size = new System.Drawing.Size(91, 21);
            this.lblAuthorize.TabIndex = 0;
            this.lblAuthorize.Text = "Authorize";
            this.lblAuthorize.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // lblServer
            // 
            this.lblServer.BackColor = System.Drawing.Color.Black;
            this.lblServer.ForeColor = System.Drawing.Color.White;
            this.lblServer.Location = new System.Drawing.Point(5, 47);
            this.lblServer.Name = "lblServer";
            this.lblServer.Size = new System.Drawing.Size(66, 21);
            this.lblServer.TabIndex = 3;
            this.lblServer.Text = "Server:";
            this.lblServer.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // cboIngestWithPing
            // 
            this.cboIngestWithPing.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.cboIngestWithPing.AutoAdjustItemHeight = false;
            this.cboIngestWithPing.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawVariable;
            this.cboIngestWithPing.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.cboIngestWithPing.FormattingEnabled = true;
            this.cboIngestWithPing.Location = new System.Drawing.Point(71, 47);
            this.cboIngestWithPing.Name = "cboIngestWithPing";
            this.cboIngestWithPing.PingInterval = ((ushort)(300));
            this.cboIngestWithPing.PingMaxSamples = ((ushort)(300));
            this.cboIngestWithPing.PingTimeout = ((ushort)(350));
            this.cboIngestWithPing.SelectedValue = "";
            this.cboIngestWithPing.SeparatorColor = System.Drawing.Color.Black;
            this.cboIngestWithPing.SeparatorMargin = 1;
            this.cboIngestWithPing.SeparatorStyle = System.Drawing.Drawing2D.DashStyle.Solid;
            this.cboIngestWithPing.SeparatorWidth = 1;
            this.cboIngestWithPing.Size = new System.Drawing.Size(260, 21);
            this.cboIngestWithPing.StartPingThreadsOnDropDown = true;
            this.cboIngestWithPing.TabIndex = 5;
            this.cboIngestWithPing.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.cboIngestWithPing_KeyPress);
            // 
            // btnSetupWizard
            // 
            this.btnSetupWizard.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnSetupWizard.BackColor = System.Drawing.SystemColors.ControlDarkDark;
            this.btnSetupWizard.ForeColor = System.Drawing.Color.White;
            this.btnSetupWizard.Location = new System.Drawing.Point(332, 389);
            this.btnSetupWizard.Name = "btnSetupWizard";
            this.btnSetupWizard.Size = new System.Drawing.Size(95, 23);
            this.btnSetupWizard.TabIndex = 11;
            this.btnSetupWizard.Text = "Setup wizard...";
            this.btnSetupWizard.UseVisualStyleBackColor = false;
            this.btnSetupWizard.Click += new System.EventHandler(this.btnSetupWizard_Click);
            // 
            // btnDeleteVideos
            // 
            this.btnDeleteVideos.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnDeleteVideos.BackColor = System.Drawing.SystemColors.ControlDarkDark;
            this.btnDeleteVideos.ForeColor = System.Drawing.Color.White;
            this.btnDeleteVideos.Location = new System.Drawing.Point(231, 389);
            this.btnDeleteVideos.Name = "btnDeleteVideos";
            this.btnDeleteVideos.Size = new System.Drawing.Size(95, 23);
            this.btnDeleteVideos.TabIndex = 10;
            this.btnDeleteVideos.Text = "Delete Videos";
            this.btnDeleteVideos.UseVisualStyleBackColor = false;
            this.btnDeleteVideos.Click += new System.EventHandler(this.btnDeleteVideos_Click);
            // 
            // btnSetStreamInfo
            // 
            this.btnSetStreamInfo.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.btnSetStreamInfo.BackColor = System.Drawing.SystemColors.ControlDarkDark;
            this.btnSetStreamInfo.ForeColor = System.Drawing.Color.White;
            this.btnSetStreamInfo.Location = new System.Drawing.Point(334, 47);
            this.btnSetStreamInfo.Margin = new System.Windows.Forms.Padding(0, 0, 3, 3);
            this.btnSetStreamInfo.Name = "btnSetStreamInfo";
            this.btnSetStreamInfo.Size = new System.Drawing.Size(87, 23);
            this.btnSetStreamInfo.TabIndex = 6;
            this.btnSetStreamInfo.Text = "Set stream info";
            this.btnSetStreamInfo.UseVisualStyleBackColor = false;
            this.btnSetStreamInfo.Click += new System.EventHandler(this.btnSetStreamInfo_Click);
            // 
            // frmDailyMotion
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(600, 423);
            this.Controls.Add(this.btnSetupWizard);
            this.Controls.Add(this.btnDeleteVideos);
            this.Location = new System.Drawing.Point(0, 0);
            this.Margin = new System.Windows.Forms.Padding(5);
            this.Name = "frmDailyMotion";
            this.RequiresLogin = true;
            this.SelectFlashUserAgent = false;
            this.SignUpLinkText = "No Dailymotion account? Sign up here.";
            this.SignUpLinkUrl = "https://link.example/signup";
            this.Text = "Dailymotion Properties";
            this.Controls.SetChildIndex(this.flpMultitrack, 0);
            this.Controls.SetChildIndex(this.btnDeleteChannel, 0);
            this.Controls.SetChildIndex(this.pnlMainBorder, 0);
            this.Controls.SetChildIndex(this.grpNetworkConnection, 0);
            this.Controls.SetChildIndex(this.flpStreamDelay, 0);
            this.Controls.SetChildIndex(this.lblVersion, 0);
            this.Controls.SetChildIndex(this.pictureBox1, 0);
            this.Controls.SetChildIndex(this.chkRecordStream, 0);
            this.Controls.SetChildIndex(this.grpAudioEncoding, 0);
            this.Controls.SetChildIndex(this.btnCancel, 0);
            this.Controls.SetChildIndex(this.btnOK, 0);
            this.Controls.SetChildIndex(this.grpVideoEncoding, 0);
            this.Controls.SetChildIndex(this.lnkSignUpHere, 0);
            this.Controls.SetChildIndex(this.grpChannelCustom, 0);
            this.Controls.SetChildIndex(this.grpChannel, 0);
            this.Controls.SetChildIndex(this.btnDeleteVideos, 0);
            this.Controls.SetChildIndex(this.btnSetupWizard, 0);
            this.grpChannelCustom.ResumeLayout(false);
            this.grpChannelCustom.PerformLayout();
            this.grpChannel.ResumeLayout(false);
            this.grpChannel.PerformLayout();
            this.grpVideoEncoding.ResumeLayout(false);
            this.grpVideoEncoding.PerformLayout();
            this.grpAudioEncoding.ResumeLayout(false);
            this.grpAudioEncoding.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.pnlBwTest.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.numMaxBitrate)).EndInit();
            this.pnlNConfigure.ResumeLayout(false);
            this.pnlNExtra.ResumeLayout(false);
            this.pnlNExtra.PerformLayout();
            this.pnlNBuffer.ResumeLayout(false);
            this.pnlNBuffer.PerformLayout();
            this.pnlNResolution.ResumeLayout(false);
            this.pnlNResolution.PerformLayout();
            this.pnlNPreset.ResumeLayout(false);
            this.pnlNPreset.PerformLayout();
            this.pnlNMaxKeyint.ResumeLayout(false);
            this.pnlNMaxKeyint.PerformLayout();
            this.pnlNQuality.ResumeLayout(false);
            this.pnlNQuality.PerformLayout();
            this.pnlStrictCBR.ResumeLayout(false);
            this.pnlStrictCBR.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numMaxBitrate2)).EndInit();
            this.flpStreamDelay.ResumeLayout(false);
            this.flpStreamDelay.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numStreamDelay)).EndInit();
            this.pnlNFPS.ResumeLayout(false);
            this.pnlNFPS.PerformLayout();
            this.grpNetworkConnection.ResumeLayout(false);
            this.grpNetworkConnection.PerformLayout();
            this.flpMultitrack.ResumeLayout(false);
            this.flpMultitrack.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pbMultitrack)).EndInit();
            this.pnlAuthorize.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        // displays a loading animated gif until the panel is disposed
        internal class LoadingPanel : IDisposable
        {
            /// <summary>
            /// The form that the indicator covers. Both the constructor and Dispose change its
            /// Controls collection.
            /// </summary>
            Form Parent;
            PictureBox _loadingIndicator;
            /// <summary>
            /// Built on first access with the parent's background color, so the constructor and
            /// Dispose always work on the same PictureBox.
            /// </summary>
            PictureBox LoadingIndicator
            {
                get
                {
                    if (_loadingIndicator == null)
                    {
                        _loadingIndicator = new PictureBox()
                        {
                            BackColor = Parent.BackColor,
                            Image = BriviRa.Xsplit.AddinFramework.Properties.Resources.download,
                            SizeMode = PictureBoxSizeMode.CenterImage,
                            Dock = DockStyle.Fill
                        };
                    }
                    return _loadingIndicator;
                }
            }

            public LoadingPanel(Form parent)
            {
                Parent = parent;
                // The indicator fills the parent and is brought to the front, covering the form
                // until Dispose removes it.
                Parent.SuspendLayout();
                Parent.Controls.Add(LoadingIndicator);
                Parent.ResumeLayout();
                ShowLoadingIndicator();
            }

            /// <summary>
            /// Virtual so a subclass can change how the indicator appears. BringToFront puts it
            /// above controls that were already on the form.
            /// </summary>
            protected virtual void ShowLoadingIndicator()
            {
                LoadingIndicator.BringToFront();
                LoadingIndicator.Show();
            }

            protected virtual void HideLoadingIndicator()
            {
                LoadingIndicator.Hide();
            }

            public void Dispose()
            {
                HideLoadingIndicator();
                Parent.SuspendLayout();
                // The shared resource image is detached before disposal so it is not disposed
                // along with the PictureBox.
                LoadingIndicator.Image = null;
                Parent.Controls.Remove(LoadingIndicator);
                Parent.ResumeLayout();
                LoadingIndicator.Dispose();
            }
        }
    }
}
