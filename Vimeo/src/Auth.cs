/*
 * Authenticates an account with the live-event API and turns the user's pre-stream choices into
 * ingest settings on the streaming Channel. GetRtmp first loads and verifies the stored access
 * token and checks the owner's live capabilities. It then gathers titles, event id, ingest type
 * and SRT encryption from saved settings or the StreamPopup dialog. Next it creates, updates or
 * fetches an event and writes its SRT or RTMP(S) URL and stream key onto the Channel.
 * Channel.StreamInfo holds those choices as JSON shared by the get/set helpers, and ownerId is
 * resolved once and cached. Bandwidth-test events are queued for deletion, and the live event id
 * is kept so the stop hook can end it.
 */
namespace Vimeo
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows.Forms;
    using BriviRa.StreamingSdk;
    using BriviRa.Xsplit.AddinFramework;
    using BriviRa.Xsplit.AddinFramework.Classes;
    using XSplit.ControlLibrary;
    using XSplit.ControlLibrary.Extensions;
    using Utils = BriviRa.Xsplit.AddinFramework.Utils;

    public class Auth : StreamAuth
    {
        /// <summary>
        /// Supplies localized text, profile data storage, the host main window, the default channel
        /// and its own Channel and visibility.
        /// </summary>
        private readonly Props parent;
        /// <summary>
        /// Set by GetRtmp for real (non-test) streams and cleared by OnBeforeStreamStop once the
        /// event has been ended.
        /// </summary>
        private string liveEventId;

        /// <summary>
        /// Keys for per-profile data. Most are read only when Channel.StreamInfo is empty; the
        /// access token key is also written on sign-in and sign-out.
        /// </summary>
        private const string PROFILE_DATA_STREAM_TITLE = "stream_title";
        private const string PROFILE_DATA_EVENT_TITLE = "event_title";
        private const string PROFILE_DATA_EVENT_ID = "event_id";
        private const string PROFILE_DATA_ACCESS_TOKEN = "access_token";
        private const string PROFILE_DATA_INGESTION_TYPE = "ingestion_type";
        private const string PROFILE_DATA_SRT_ENCRYPTED = "srt_encrypted";
        private const string PROFILE_DATA_ALWAYS_USE_THIS_STREAM_INFO = "always_use_this_stream_info";

        /// <summary>
        /// Null until a token is verified or a code is exchanged; the source of the username, user
        /// id and owner id fallback.
        /// </summary>
        private Api.User user;

        /// <summary>
        /// FIFO of event ids created for bandwidth tests; DeleteBwTestEvent removes them oldest
        /// first, one per call.
        /// </summary>
        private readonly Queue<string> bwTestEventIds = new Queue<string>();

        public Auth(Props parent) => this.parent = parent;

        /// <summary>
        /// Only checks that a token is held in memory, not that it is still valid.
        /// </summary>
        public override bool CheckRtmp() => this.HasAccessToken;

        public override bool GetRtmp(StartStreamArgs streamArgs)
        {
            // The stream's channel is adopted only the first time; later calls keep the channel
            // already set.
            if (this.Channel == null)
                this.Channel = streamArgs.Channel;

            string streamTitle = null, eventTitle = null, eventId = null, ingestType = null;
            bool srtEncrypted = false;
            StreamInfoMode streamInfoMode = StreamInfoMode.AskEveryTime;

            // Token and capability checks come before any dialog, so the user is not asked for
            // titles when the account cannot go live.
            if (!this.loadTokenAndGetUserCapabilities(out ShowMessageException smex))
            {
                streamArgs.Exception = smex;
                return false;
            }

            // A bandwidth test uses only a generated title and leaves event id and ingest type
            // null, so a new event is always created. A suppressed dialog uses the stored
            // settings. Otherwise the dialog decides, and anything but OK cancels the stream.
            if (streamArgs.xsplitbwtest)
                eventTitle = "XSplit bandwidth test - " + DateTime.UtcNow.ToString("u");
            else if (streamArgs.SuppressPrestreamDialog)
                this.getPrestreamParams(out streamTitle, out eventTitle, out eventId, out ingestType, out srtEncrypted, out streamInfoMode);
            else if (this.showPrestreamDialog(this.Channel, out streamTitle, out eventTitle, out eventId, out ingestType, out srtEncrypted, out streamInfoMode, out bool saveChannelChanges, mode: "prestream") == DialogResult.OK)
                streamArgs.SaveChannelChanges = saveChannelChanges;
            else
            {
                // Cancel reports a user cancellation; no exception is attached in this branch.
                streamArgs.Cancel = true;
                return false;
            }

            Api.Event eventObj = null;
            try
            {
                // throwException is true so a team-lookup ApiException reaches the catch below and
                // is shown as the create-event error.
                this.LoadOwnerId(null, true);

                // An empty id or the NEW_EVENT_ID sentinel means a new event must be created
                // rather than reusing one.
                if (string.IsNullOrEmpty(eventId) || eventId.Equals(StreamPopup.NEW_EVENT_ID))
                {
                    try
                    {
                        eventObj = Api.CreateEvent(this.ownerId, streamTitle, eventTitle, Auth.streamPrivacyDefault, Auth.autoStopLiveEvent, !streamArgs.xsplitbwtest, ingestType, srtEncrypted);
                        eventId = eventObj.Id;
                    }
                    finally
                    {
                        // Runs even when creation throws. eventId is then still null or the
                        // sentinel, so NEW_EVENT_ID is stored and the next attempt creates again.
                        // Test streams never overwrite the user's saved settings.
                        if (!streamArgs.xsplitbwtest)
                        {
                            this.setPrestreamParams(eventTitle, streamTitle, ingestType, srtEncrypted, eventId ?? StreamPopup.NEW_EVENT_ID, streamInfoMode);
                            streamArgs.SaveChannelChanges = true;
                        }
                    }
                }
                else if (!string.IsNullOrEmpty(eventTitle))
                {
                    try
                    {
                        eventObj = Api.UpdateEvent(
                            ownerId,
                            eventId,
                            streamTitle,
                            eventTitle,
                            Auth.autoStopLiveEvent,
                            ingestType,
                            srtEncrypted);
                    }
                    finally
                    {
                        // The update runs in a try/finally, so the chosen titles, ingest type and
                        // event id are written back to the channel even when the update call
                        // throws; the chosen event id is kept then.
                        this.setPrestreamParams(eventTitle, streamTitle, ingestType, srtEncrypted, eventObj?.Id ?? eventId, streamInfoMode);
                        streamArgs.SaveChannelChanges = true;
                    }
                }
                else
                    eventObj = Api.GetEvent(ownerId, eventId, ingestType);
            }
            catch (ApiBase.ApiException aex)
            {
                // Only ApiException is turned into a message here, with the API text set off by
                // blank lines; other exception types propagate to the caller.
                streamArgs.Exception = new ShowMessageException(string.Format(this.parent.GetLocalizedText("msgCreateEvent_APIError"), $"{Environment.NewLine}{Environment.NewLine}{aex.Message}{Environment.NewLine}{Environment.NewLine}"));
                return false;
            }

            if (ingestType == Auth.IngestionTypes.SRT)
            {
                this.Channel.ServiceType = Channel.ServiceTypes.SRT;
                this.Channel.RtmpUrl = this.Channel.PreferredRtmpUrl = $"{eventObj.srt_link}?streamid={eventObj.stream_key}{(eventObj.srt_encryption_enabled ? $"&passphrase={eventObj.srt_passphrase}" : null)}";
                this.Channel.StreamName = null;
                this.Channel.Delay = 0;
                this.Channel.SetRtmpConfig(Channel.RTMP_DelayName, "0");
            }
            else
            {
                // Any ingest type other than SRT, including null, becomes an RTMP service; only
                // RTMPS picks the secure link, everything else uses the plain rtmp link.
                this.Channel.ServiceType = Channel.ServiceTypes.RTMP;
                this.Channel.RtmpUrl = this.Channel.PreferredRtmpUrl = ingestType == Auth.IngestionTypes.RTMPS ? eventObj.rtmps_link : eventObj.rtmp_link;
                this.Channel.StreamName = eventObj.stream_key;
            }
            // The final URL and stream name are copied back so the caller streams with exactly
            // what was written to the channel.
            streamArgs.RtmpUrl = this.Channel.RtmpUrl;
            streamArgs.StreamName = this.Channel.StreamName;
            // Test event ids are queued for later deletion. A real stream remembers its id for
            // OnBeforeStreamStop and publishes the clip link as the share link.
            if (streamArgs.xsplitbwtest)
            {
                if (!string.IsNullOrEmpty(eventObj.Id))
                    this.bwTestEventIds.Enqueue(eventObj.Id);
            }
            else
            {
                this.liveEventId = eventObj.Id;
                streamArgs.ShareLink = this.Channel.Link = eventObj.streamable_clip.link;
            }
            // The base implementation runs only on the success path, after the channel has been
            // filled in.
            base.GetRtmp(streamArgs);
            return true;
        }

        /// <summary>
        /// Returns true only when the token loads and verifies and the resolved owner can create
        /// live events; otherwise smex carries the first localized reason found. With async true
        /// the async loader is awaited by blocking; with false the synchronous loader runs.
        /// </summary>
        private bool loadTokenAndGetUserCapabilities(out ShowMessageException smex, bool async = true)
        {
            bool succeeded = false;
            smex = null;
            try
            {
                succeeded = async ? this.LoadTokenAsync().ConfigureAwait(false).GetAwaiter().GetResult()
                    : this.loadToken();
            }
            catch (Exception ex)
            {
                // A thrown load error is reported with its collected messages; a plain false
                // result is reported as an expired or invalid authorization instead.
                string exMsg = Vimeo.Utility.GetExceptionMessages(ex);
                smex = new ShowMessageException(string.Format(this.parent.GetLocalizedText("msgLoadToken_APIError"), $"{Environment.NewLine}{Environment.NewLine}{exMsg}{Environment.NewLine}{Environment.NewLine}"));
                return false;
            }
            if (!succeeded)
            {
                smex = new ShowMessageException(this.parent.GetLocalizedText("msgAuthExpiredOrInvalid"));
                return false;
            }

            succeeded = this.GetUserCapabilities(out string errorMessage, out bool? hasLiveSubscription, out bool? canCreateLive);
            if (!succeeded)
            {
                smex = new ShowMessageException(string.Format(this.parent.GetLocalizedText("msgAPIError"), $"{Environment.NewLine}{Environment.NewLine}{errorMessage}{Environment.NewLine}{Environment.NewLine}"));
                return false;
            }
            // Null capability answers count as false. For example, a subscription but no create
            // right passes this check and then fails below with UserRoleCantCreateLive.
            bool hasSubscription = hasLiveSubscription.GetValueOrDefault(false), canCreate = canCreateLive.GetValueOrDefault(false);
            if (!hasSubscription && !canCreate)
            {
                smex = new ShowMessageException(this.parent.GetLocalizedText("UserHasNoLiveSubscriptionAndRoleCantCreateLive"));
                return false;
            }
            succeeded = hasSubscription || canCreate;
            if (!succeeded)
            {
                smex = new ShowMessageException(this.parent.GetLocalizedText("UserHasNoLiveSubscription"));
                return false;
            }
            succeeded = canCreate;
            if (!succeeded)
            {
                smex = new ShowMessageException(this.parent.GetLocalizedText("UserRoleCantCreateLive"));
                return false;
            }
            return succeeded;
        }

        /// <summary>
        /// Reads the values the full GetRtmp left on the channel. After an SRT setup StreamName is
        /// null, so this returns false for SRT channels.
        /// </summary>
        public override bool GetRtmp(out string rtmpUrl, out string streamName)
        {
            rtmpUrl = this.Channel.RtmpUrl;
            streamName = this.Channel.StreamName;
            return !string.IsNullOrEmpty(rtmpUrl) && !string.IsNullOrEmpty(streamName);
        }

        public override void OnBeforeStreamStop(StartStreamArgs streamArgs)
        {
            // Ends the event only when the config switch is on (off by default) and a live event
            // id was recorded. The id is cleared only after EndEvent returns, so a second call
            // does nothing.
            if (!autoEndLiveEventOnStop || string.IsNullOrEmpty(this.liveEventId))
                return;
            this.LoadOwnerId(null, true);
            Api.EndEvent(this.ownerId, this.liveEventId);
            this.liveEventId = null;
        }

        /// <summary>
        /// Builds the pre-stream JSON for the UI. For an existing event it loads the token
        /// synchronously and refreshes the titles (and SRT encryption for SRT) from the server.
        /// Token or capability failure returns an ErrorObj JSON instead, while fetch errors are
        /// only logged and the stored values are returned.
        /// </summary>
        public override string GetPrestreamParams()
        {
            this.getPrestreamParams(out string streamTitle, out string eventTitle, out string eventId, out string ingestType, out bool srtEncrypted, out StreamInfoMode streamInfoMode);
            if (string.IsNullOrEmpty(eventId))
                eventId = StreamPopup.NEW_EVENT_ID;
            if (!eventId.Equals(StreamPopup.NEW_EVENT_ID))
            {
                if (this.loadTokenAndGetUserCapabilities(out ShowMessageException smex, false))
                {
                    try
                    {
                        var eventObj = Api.GetEvent(ownerId, eventId, ingestType);
                        // A response carrying a different id is ignored, so stored titles are
                        // kept.
                        if (eventObj.Id == eventId)
                        {
                            streamTitle = eventObj.stream_title;
                            eventTitle = eventObj.title;
                            if (ingestType == Auth.IngestionTypes.SRT)
                                srtEncrypted = eventObj.srt_encryption_enabled;
                        }
                    }
                    catch (Exception ex)
                    {
                        Utils.LogException(ex, "Error in getting event.");
                    }
                }
                else
                    return Utils.ToJson(new ErrorObj() { error = smex?.Message ?? "Unexpected result: Exception is null and result is 'false'." });
            }
            return Utils.ToJson(new PrestreamParams() { streamTitle = streamTitle, eventTitle = eventTitle, eventId = eventId, ingestType = ingestType, srtEncrypted = srtEncrypted, streamInfoMode = StreamInfoModeHelper.ToJsString(streamInfoMode) });
        }

        /// <summary>
        /// Channel.StreamInfo JSON takes precedence; only when it is empty are the separate profile
        /// keys read.
        /// </summary>
        private void getPrestreamParams(out string streamTitle, out string eventTitle, out string eventId, out string ingestType, out bool srtEncrypted, out StreamInfoMode streamInfoMode)
        {
            if (string.IsNullOrEmpty(this.Channel.StreamInfo))
            {
                streamTitle = this.getProfileData<string>(Auth.PROFILE_DATA_STREAM_TITLE);
                eventTitle = this.getProfileData<string>(Auth.PROFILE_DATA_EVENT_TITLE);
                eventId = this.getProfileData<string>(Auth.PROFILE_DATA_EVENT_ID);
                ingestType = this.getProfileData<string>(Auth.PROFILE_DATA_INGESTION_TYPE);
                srtEncrypted = this.getProfileData<bool>(Auth.PROFILE_DATA_SRT_ENCRYPTED);

                // Read as object because the flag may be absent; a null value counts as false.
                var legacyAlwaysUseThisInfo = this.getProfileData<object>(Auth.PROFILE_DATA_ALWAYS_USE_THIS_STREAM_INFO);
                bool alwaysUseThisInfo = legacyAlwaysUseThisInfo != null && (bool) legacyAlwaysUseThisInfo;
                streamInfoMode = StreamInfoModeHelper.FromLegacyAlwaysUseThisInfo(alwaysUseThisInfo);
            }
            else
            {
                var prestreamParams = Utils.FromJson<PrestreamParams>(this.Channel.StreamInfo);
                streamTitle = prestreamParams.streamTitle;
                eventTitle = prestreamParams.eventTitle;
                eventId = prestreamParams.eventId;
                ingestType = prestreamParams.ingestType;
                srtEncrypted = prestreamParams.srtEncrypted;
                // Resolve combines the string mode with the boolean flag from the same JSON.
                streamInfoMode = StreamInfoModeHelper.Resolve(prestreamParams.streamInfoMode, prestreamParams.AlwaysUseThisInfo);
            }
        }

        /// <summary>
        /// Shape of the JSON stored in Channel.StreamInfo and returned by GetPrestreamParams.
        /// setPrestreamParams never sets AlwaysUseThisInfo, so it is written as false and matters
        /// only when reading JSON that already carries it.
        /// </summary>
        [Serializable]
        private class PrestreamParams
        {
            public string streamTitle { get; set; }
            public string eventTitle { get; set; }
            public string eventId { get; set; }

            public string ingestType { get; set; }
            public bool srtEncrypted { get; set; }

            public string streamInfoMode { get; set; }

            public bool AlwaysUseThisInfo { get; set; }

            public string requiredFields = "eventTitle,ingestType";
        }

        /// <summary>
        /// Stores the given string as it is; the next getPrestreamParams parses it as
        /// PrestreamParams JSON.
        /// </summary>
        public override bool SetPrestreamParams(string pparams)
        {
            this.Channel.StreamInfo = pparams;
            return true;
        }

        /// <summary>
        /// Takes eventTitle before streamTitle, the reverse of getPrestreamParams' outputs, so
        /// callers must keep that order.
        /// </summary>
        private void setPrestreamParams(string eventTitle, string streamTitle, string ingestType, bool srtEncrypted, string eventId, StreamInfoMode streamInfoMode)
        {
            this.Channel.StreamInfo = Utils.ToJson(new PrestreamParams() { eventTitle = eventTitle, streamTitle = streamTitle, ingestType = ingestType, srtEncrypted = srtEncrypted, eventId = eventId, streamInfoMode = StreamInfoModeHelper.ToJsString(streamInfoMode) });
        }

        /// <summary>
        /// In prestream mode with SaveAsDefault no dialog is shown: the stored values come back
        /// with OK and saveChannelChanges false. Otherwise the popup is built on the main form's
        /// thread, pumped until its first load ends and shown modally. On OK any changed field sets
        /// saveChannelChanges and all values are stored. On any other result the stored values are
        /// returned unchanged.
        /// </summary>
        internal DialogResult showPrestreamDialog(Channel channel, out string streamTitle, out string eventTitle, out string eventId, out string ingestionType, out bool srtEncrypted, out StreamInfoMode streamInfoMode, out bool saveChannelChanges, string mode = "prestream")
        {
            this.getPrestreamParams(out string stitle, out string etitle, out string eid, out string eingesttype, out bool esrtencrypted, out StreamInfoMode infoMode);
            saveChannelChanges = false;

            DialogResult dialogResult = DialogResult.None;

            if (mode == "prestream" && infoMode == StreamInfoMode.SaveAsDefault)
            {
                dialogResult = DialogResult.OK;
            }
            else
            {
                // The wait cursor covers popup construction and loading, which may call the API.
                using (new WaitCursorBackground())
                {
                    var mainForm = (Form)this.parent.Host.CallFunction2("getmainform");
                    // A minimized main window is restored so the modal popup has a visible owner.
                    if (mainForm.WindowState == FormWindowState.Minimized)
                        mainForm.WindowState = FormWindowState.Normal;

                    StreamPopup popup = null;

                    try
                    {
                        mainForm.InvokeIfRequired(new Action(() =>
                        {
                            popup = new StreamPopup(this.parent);
                            popup.StreamTitle = stitle;
                            popup.EventTitle = etitle;
                            popup.EventId = eid;
                            popup.IngestionType = eingesttype;
                            popup.SrtEncrypted = esrtencrypted;
                            // True only when the channel delay is nonzero and the RTMP delay
                            // config parses as a positive invariant integer: Delay 30 with config
                            // "30" gives true, while config "0" or "abc" gives false.
                            popup.HasDelay = channel.Delay != 0
                                && int.TryParse(channel.GetRtmpConfig(Channel.RTMP_DelayName), NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out int delay)
                                && delay > 0;
                            popup.Mode = mode;
                            popup.InfoMode = infoMode;
                            // The popup matches the main window's topmost state so it does not
                            // open behind it.
                            if (XSplit.ControlLibrary.Win32.IsWindowTopMost(mainForm.Handle))
                                popup.TopMost = true;
                            popup.Init();
                        }), false, false);

                        // Pumps messages until the popup finishes its first load, DoEvents returns
                        // true, or the parent becomes visible.
                        while (!popup.firstLoadEnd)
                            if (XSplit.ControlLibrary.Utils.DoEvents() || this.parent.Visible)
                                break;

                        // A visible parent owns the dialog directly. Otherwise it is shown on the
                        // main form's thread after re-enabling the form, and WM_ACTIVATE with
                        // WA_ACTIVE is sent afterwards so the main form is active again.
                        if (this.parent.Visible)
                            dialogResult = popup.ShowDialog(this.parent);
                        else
                        {
                            mainForm.InvokeIfRequired(new Action(() =>
                              {
                                  if (!mainForm.Enabled)
                                      mainForm.Enabled = true;
                                  dialogResult = popup.ShowDialog(mainForm);
                                  if (mainForm != null)
                                      _ = WinApi.SendMessage(mainForm.Handle, WinApi.WM_ACTIVATE, (IntPtr)XSplit.ControlLibrary.Utils.MakeDWord((int)WinApi.WA_ACTIVE, 0), mainForm.Handle);
                              }), false, false);
                        }

                        if (dialogResult == DialogResult.OK)
                        {
                            if (stitle != popup.StreamTitle)
                                saveChannelChanges = true;
                            stitle = popup.StreamTitle;

                            if (etitle != popup.EventTitle)
                                saveChannelChanges = true;
                            etitle = popup.EventTitle;
                            if (eid != popup.EventId)
                                saveChannelChanges = true;
                            eid = popup.EventId;

                            if (eingesttype != popup.IngestionType)
                                saveChannelChanges = true;
                            eingesttype = popup.IngestionType;
                            if (esrtencrypted != popup.SrtEncrypted)
                                saveChannelChanges = true;
                            esrtencrypted = popup.SrtEncrypted;

                            if (infoMode != popup.InfoMode)
                                saveChannelChanges = true;
                            infoMode = popup.InfoMode;

                            // Stored on OK even when nothing changed, so StreamInfo always holds
                            // the dialog's final values.
                            setPrestreamParams(etitle, stitle, eingesttype, esrtencrypted, eid, infoMode);

                            // For an existing event, titles are cleared only when the ingest setup
                            // matches what the popup loaded. That means non-SRT, or SRT with a
                            // link, with the encryption choice equal to whether a passphrase
                            // exists, and both titles equal their originals. For example, SRT with
                            // a link, encryption off and no passphrase, with untouched titles,
                            // gives a null event title.
                            if (!eid.Equals(StreamPopup.NEW_EVENT_ID))
                            {
                                if ((eingesttype != Auth.IngestionTypes.SRT
                                    || !string.IsNullOrEmpty(popup.SrtLink))
                                    && esrtencrypted == !string.IsNullOrEmpty(popup.SrtPassphrase)
                                    && etitle.Equals(popup.OriginalEventTitle))
                                {
                                    if (stitle.Equals(popup.OriginalStreamTitle))
                                        //Nothing changed: the existing event is fetched instead of updated.
                                        etitle = null;
                                }
                            }
                        }
                    }
                    finally
                    {
                        // Disposed whatever the dialog result, including when building or showing
                        // it throws.
                        popup?.Dispose();
                    }
                }
            }

            streamTitle = stitle;
            eventTitle = etitle;
            eventId = eid;
            ingestionType = eingesttype;
            srtEncrypted = esrtencrypted;
            streamInfoMode = infoMode;

            return dialogResult;
        }

        /// <summary>
        /// Without an explicit profile id the parent's ProfileId2 is used; setProfileData below
        /// follows the same rule.
        /// </summary>
        private T getProfileData<T>(string name, string profileId = null)
        {
            if (string.IsNullOrEmpty(profileId))
                profileId = this.parent.ProfileId2;
            return this.parent.GetProfileData<T>(profileId, name);
        }

        private void setProfileData(string name, object value, string profileId = null)
        {
            if (string.IsNullOrEmpty(profileId))
                profileId = this.parent.ProfileId2;
            this.parent.SetProfileData(profileId, name, value);
        }

        /// <summary>
        /// Backed by the Api type's AccessToken member, so every API call made here uses whatever
        /// token was last assigned.
        /// </summary>
        private string accessToken
        {
            get => Api.AccessToken;
            set => Api.AccessToken = value;
        }

        /// <summary>
        /// isAdding returns false without touching the token. Otherwise the stored token is loaded
        /// and verified, and user and Username are set only when it is valid. An invalid token
        /// stays loaded, so HasAccessToken remains true.
        /// </summary>
        internal async Task<bool> LoadTokenAsync(bool isAdding = false)
        {
            if (isAdding)
                return false;
            this.accessToken = this.getProfileData<string>(Auth.PROFILE_DATA_ACCESS_TOKEN);

            if (!this.HasAccessToken)
                return false;
            bool accessTokenValid = await Api.VerifyAccessTokenAsync();
            if (accessTokenValid)
            {
                this.user = Api.GetUser();
                this.Username = this.getApiUsername();
            }
            return accessTokenValid;
        }

        /// <summary>
        /// Synchronous counterpart of LoadTokenAsync, used when GetPrestreamParams asks for a
        /// non-async load.
        /// </summary>
        private bool loadToken()
        {
            this.accessToken = this.getProfileData<string>(Auth.PROFILE_DATA_ACCESS_TOKEN);

            if (!this.HasAccessToken)
                return false;
            var accessTokenValid = Api.VerifyAccessToken();
            if (accessTokenValid)
            {
                this.user = Api.GetUser();
                this.Username = this.getApiUsername();
            }
            return accessTokenValid;
        }

        private string getApiUsername()
        {
            return this.user?.GetUsername();
        }

        /// <summary>
        /// The result comes from DoAuthProc's out parameter; ExternalAuth is disposed before
        /// returning.
        /// </summary>
        internal bool Authorize()
        {
            bool authResult;
            using (var externalAuth = new ExternalAuth())
                externalAuth.DoAuthProc(this, this.parent, out authResult);
            return authResult;
        }

        /// <summary>
        /// Only JSON-object strings are handled. When a code is present it is exchanged at once and
        /// true is returned whatever the exchange produced. Otherwise the returned error, or a
        /// generic API message, is shown. A non-JSON string returns false with no message.
        /// </summary>
        internal bool ProcessAuthResult(string param)
        {
            if (param.StartsWith("{"))
            {
                var tokenObj = Utils.FromJson<OAuthResultXbcBeta>(param);
                if (!string.IsNullOrEmpty(tokenObj.code))
                {
                    _ = this.ExchangeOAuthCodeToToken(tokenObj.code);
                    return true;
                }
                else
                {
                    this.parent.ShowError(tokenObj != null && !string.IsNullOrEmpty(tokenObj.error) ? tokenObj.error : this.parent.GetLocalizedText("msgAPIError"));
                }
            }
            return false;
        }

        /// <summary>
        /// An empty code gives null. The token is stored in profile data before the user is
        /// checked, and the JSON result is built only when the user has both a name and an id;
        /// otherwise null is returned though the token stays saved.
        /// </summary>
        public override string ExchangeOAuthCodeToToken(string code)
        {
            if (string.IsNullOrEmpty(code))
                return null;
            var token = Api.GetAccessToken(code).AccessToken;
            this.accessToken = token;
            this.user = Api.GetUser();

            this.ensureChannelAndUsername();
            this.setProfileData(Auth.PROFILE_DATA_ACCESS_TOKEN, token);

            // storageId is itself a JSON string nested inside the outer JSON, and Username is
            // updated while building it.
            return this.user != null && !string.IsNullOrEmpty(this.user.name) && !string.IsNullOrEmpty(this.user.Id) ? Utils.ToJson(new XbcConfigTokenObject() { token = this.accessToken, username = this.Username = this.user.GetUsername(), storageId = Utils.ToJson(new StorageIdObj() { userId = this.user.Id, username = this.Username }) }) : null;
        }
        [Serializable]
        private class StorageIdObj
        {
            public string userId;
            public string username;
        }

        /// <summary>
        /// Adds one entry per team, keyed by team name and role, mapped to the team owner id; a
        /// later team with the same key overwrites an earlier one. An API error is shown and only
        /// the base channels are returned.
        /// </summary>
        public override Dictionary<string, string> GetChannels()
        {
            var ch = base.GetChannels();
            if (this.HasAccessToken)
            {
                this.ensureChannelAndUsername();
                List<Api.Team> teamMembership = null;
                try
                {
                    teamMembership = this.GetTeamMembership();
                }
                catch (ApiBase.ApiException aex)
                {
                    this.parent.ShowError(string.Format(this.parent.GetLocalizedText("msgAPIError"), $"{Environment.NewLine}{Environment.NewLine}{aex.Message}{Environment.NewLine}{Environment.NewLine}"));
                }
                teamMembership?.ForEach(t => ch[t.GetTeamNameAndRole()] = t.team_data.owner_id.ToString());
            }
            return ch;
        }

        private void ensureChannelAndUsername()
        {
            // Uses the parent's channel, or creates one by cloning the parent's defaults and
            // stores it on the parent too, so both share it.
            if (this.Channel == null)
                this.Channel = this.parent.Channel ?? (this.parent.Channel = this.parent.ChannelDefaultsInt.Clone());

            var channelUsername = this.Channel.Username;
            string apiUsername = null;
            // The API username is fetched here only when the channel already has a username;
            // otherwise the right-hand fallback fetches it. For example, channel name "a" with API
            // name "b" sets the channel to "b", and Username then follows the channel.
            if (string.IsNullOrEmpty(channelUsername) || !channelUsername.Equals(apiUsername = this.getApiUsername()))
                this.Channel.Username = channelUsername = apiUsername ?? this.getApiUsername();
            if (string.IsNullOrEmpty(this.Username) || !this.Username.Equals(channelUsername))
                this.Username = channelUsername;
        }

        internal void Deauthorize()
        {
            this.accessToken = null;
            this.setProfileData(Auth.PROFILE_DATA_ACCESS_TOKEN, null);
            this.Username = null;
        }

        /// <summary>
        /// Only null counts as missing; an empty string still reports a token.
        /// </summary>
        public bool HasAccessToken => this.accessToken != null;

        /// <summary>
        /// Takes the oldest queued test event. The id is removed before the delete call, so a
        /// failed delete is not retried.
        /// </summary>
        internal void DeleteBwTestEvent()
        {
            if (this.bwTestEventIds.Count <= 0)
                return;
            var id = this.bwTestEventIds.Dequeue();
            if (string.IsNullOrEmpty(id))
                return;
            this.LoadOwnerId(null, true);
            Api.DeleteEvent(this.ownerId, id);
        }

        private static bool? _autoStopLiveEvent;
        /// <summary>
        /// Read from config once per process and cached in the static nullable; defaults to true
        /// and is passed to create and update calls.
        /// </summary>
        private static bool autoStopLiveEvent => _autoStopLiveEvent ?? (bool)(_autoStopLiveEvent = StaticClass.CheckConfig("VIMEOAUTOSTOPLIVEEVENT", "vimeoautostopliveevent", true));

        private static bool? _autoEndLiveEventOnStop;
        /// <summary>
        /// Same caching; defaults to false and gates ending the event in OnBeforeStreamStop.
        /// </summary>
        private static bool autoEndLiveEventOnStop => _autoEndLiveEventOnStop ?? (bool)(_autoEndLiveEventOnStop = StaticClass.CheckConfig("VIMEOAUTOENDLIVEEVENTONSTOP", "vimeoautoendliveeventonstop", false));

        /// <summary>
        /// Team memberships cached per user id for this instance's lifetime; GetTeamMembership
        /// calls the API only when the current user has no entry.
        /// </summary>
        private readonly Dictionary<string, List<Api.Team>> teamsDictionary = new Dictionary<string, List<Api.Team>>();
        internal List<Api.Team> GetTeamMembership()
        {
            var curUserId = this.getApiUserId();
            List<Api.Team> teamMembership = null;
            if (this.teamsDictionary.Count == 0 || !this.teamsDictionary.TryGetValue(curUserId, out teamMembership))
                this.teamsDictionary[curUserId] = teamMembership = Api.GetTeamMembership(curUserId);
            return teamMembership;
        }
        private string getApiUserId()
        {
            // Logs the user object, then returns its id, or null when no user is loaded.
            Api.WriteToDebug($"getApiUserId: user = { this.user }");
            return this.user?.Id;
        }

        /// <summary>
        /// Cached once non-empty; only SaveOwnerId replaces a cached value.
        /// </summary>
        private string ownerId;
        private const string RTMP_CONFIG_OWNER_ID = "owner_id";
        /// <summary>
        /// Owner-resolution API errors come back as an Events object carrying the message; errors
        /// from the events call itself propagate.
        /// </summary>
        internal Api.Events GetAllEvents()
        {
            try
            {
                this.LoadOwnerId(null, true);
            }
            catch (ApiBase.ApiException apiException)
            {
                return new Api.Events() { error = apiException.Message };
            }
            return Api.GetAllEvents(this.ownerId);
        }

        /// <summary>
        /// Returns the cached owner id when set. Otherwise it uses this.Channel, then the argument,
        /// then the parent's channel. It tries the channel's owner_id config, then the user's own
        /// id when the stream channel matches the user's name or username, then the first team
        /// whose name-and-role equals the stream channel or whose owner name prefixes it. A null
        /// result is not cached, so the next call retries.
        /// </summary>
        internal string LoadOwnerId(Channel channel = null, bool throwException = false)
        {
            if (string.IsNullOrEmpty(this.ownerId))
            {
                if (this.Channel == null)
                {
                    this.Channel = channel;
                    if (this.Channel == null && this.parent != null)
                        this.Channel = this.parent.Channel;
                }
                this.ownerId = this.Channel.GetRtmpConfig(Auth.RTMP_CONFIG_OWNER_ID);
                if (string.IsNullOrEmpty(this.ownerId) && this.user != null)
                {
                    if (this.Channel.StreamChannel == this.user.name || this.Channel.StreamChannel == this.user.GetUsername())
                        this.ownerId = this.user.Id;
                    else
                    {
                        List<Api.Team> teamMembership = null;
                        try
                        {
                            teamMembership = this.GetTeamMembership();
                        }
                        catch (ApiBase.ApiException ex)
                        {
                            // With throwException the team lookup error reaches the caller;
                            // otherwise it is logged and resolution goes on with no teams, giving
                            // null.
                            if (throwException)
                                throw;
                            Utils.LogException(ex, "Error in getting team membership info.", "", "Upload log and send to Support.");
                        }
                        var teamMembershipItem = teamMembership == null || teamMembership.Count <= 0 ? null
                            : teamMembership.Find(t => t.GetTeamNameAndRole() == this.Channel.StreamChannel
                                || this.Channel.StreamChannel.StartsWith(t.owner.name));
                        this.ownerId = teamMembershipItem == null ? null : teamMembershipItem.team_data.owner_id.ToString();
                    }
                }
            }
            return this.ownerId;
        }

        /// <summary>
        /// Writes the id into the given channel's config and the cache, so later LoadOwnerId calls
        /// return it at once.
        /// </summary>
        internal void SaveOwnerId(Channel channel, string ownerId)
        {
            channel.SetRtmpConfig(Auth.RTMP_CONFIG_OWNER_ID, ownerId);
            this.ownerId = ownerId;
        }

        /// <summary>
        /// False without a token. Owner-resolution errors are kept in errorMessage but do not stop
        /// the method. If no owner id results it returns false with that message or null.
        /// hasLiveSubscription stays null when the owner has no capabilities object.
        /// </summary>
        internal bool GetUserCapabilities(out string errorMessage, out bool? hasLiveSubscription, out bool? canCreateLive)
        {
            errorMessage = null;
            hasLiveSubscription = canCreateLive = null;
            if (!this.HasAccessToken)
                return false;

            try
            {
                this.LoadOwnerId(null, true);
            }
            catch (ApiBase.ApiException ex)
            {
                errorMessage = ex.Message;
            }

            var success = false;
            if (!string.IsNullOrEmpty(this.ownerId))
            {
                var ownerUser = Api.GetUser(this.ownerId);
                success = ownerUser.IsSuccessful;
                if (!success)
                {
                    errorMessage = ownerUser.ErrorMessage;
                    return false;
                }
                var capabilities = ownerUser.capabilities;
                if (capabilities != null)
                    hasLiveSubscription = capabilities.hasLiveSubscription;
                // True only when a membership entry has this exact owner id and allows creating
                // live events; owner id 42 with a matching entry lacking that right gives false.
                canCreateLive = this.GetTeamMembership().Exists(t => t.team_data.owner_id.ToString() == this.ownerId && t.CanCreateLive);
            }
            return success;
        }

        private static string _streamPrivacyDefault;
        /// <summary>
        /// Config value read once and cached; an empty or whitespace value becomes "anybody".
        /// </summary>
        private static string streamPrivacyDefault
        {
            get
            {
                if (_streamPrivacyDefault == null)
                {
                    _streamPrivacyDefault = StaticClass.CheckConfig("VIMEOSTREAMPRIVACYDEFAULT", "vimeostreamprivacydefault", "");
                    if (string.IsNullOrWhiteSpace(_streamPrivacyDefault))
                        _streamPrivacyDefault = "anybody";
                }
                return _streamPrivacyDefault;
            }
        }

        /// <summary>
        /// Compared with == against stored ingest type strings; GetRtmp treats any value other than
        /// SRT or RTMPS like RTMP.
        /// </summary>
        internal class IngestionTypes
        {
            internal const string SRT = "srt";
            internal const string RTMPS = "rtmps";
            internal const string RTMP = "rtmp";
        }
    }
}
