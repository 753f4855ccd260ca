/*
 * Connects the streaming add-in to the Dailymotion API over OAuth. It keeps the access and refresh
 * tokens in memory, saves them per profile through the parent form, and routes most authorized
 * calls through CallAuthorizedMethodWithRefresh, which refreshes an expired token and retries, or
 * clears the session on a trust, secure-channel or proxy failure. Before a stream, GetRtmp loads
 * saved credentials and then takes the stream info from one of three places: a bandwidth-test
 * preset, the saved stream info, or the prestream popup. It then creates, updates or reads a live
 * video and copies that video's publish URL into the channel as the RTMP URL and stream key.
 * Stream info is kept as JSON in Channel.StreamInfo, and older per-profile keys are read when it
 * is empty. Live videos, ingest servers and categories are fetched once and cached in fields; the
 * video list is later narrowed by deletions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Windows.Forms;

using DailyMotion.ApiBase;

using XSplit.ControlLibrary;
using XSplit.ControlLibrary.Extensions;

using BriviRa.Xsplit.AddinFramework;
using BriviRa.Xsplit.AddinFramework.Classes;
using BriviRa.StreamingSdk;

using Utils = BriviRa.Xsplit.AddinFramework.Utils;

namespace DailyMotion
{
    /// <summary>
    /// Holds one user's Dailymotion session for the parent form: the token object, the user id and
    /// profile, and cached query results. Many members read Channel and Parent, so both must be set
    /// before the stream and profile methods are used.
    /// </summary>
    class oAuthDailyMotion : StreamAuth
    {
        /// <summary>
        /// Cached after the first read; an empty value is computed again on the next read.
        /// </summary>
        private string _apiDomain;
        public override string ApiDomain
        {
            get
            {
                if (string.IsNullOrEmpty(_apiDomain))
                {
                    // CheckConfig is given two config names and a default address. Only the Host
                    // of the resulting URL is kept, so any path or port in the configured value is
                    // dropped, and new Uri throws if the value is not an absolute URI.
                    _apiDomain = new Uri(StaticClass.CheckConfig("DAILYMOTION_API", "dailymotionapi", "https://api.dailymotion.com")).Host;
                }
                return _apiDomain;
            }
        }

        /// <summary>
        /// Owning form; it supplies profile storage, localized text, error dialogs and the host.
        /// Dispose and the finalizer clear it.
        /// </summary>
        private frmDailyMotion Parent;

        private string ProfileId
        {
            get
            {
                // Key under which tokens and legacy stream info are stored: the form's ServiceId
                // as text followed by the username. For example, ServiceId 3 and user "abc" give
                // "3abc"; with no form, only the username is used.
                return (Parent == null ? "" : Parent.ServiceId.ToString()) + Username;
            }
        }

        /// <summary>
        /// Starts as an empty token and is replaced whole on code exchange, refresh and
        /// deauthorization; LoadTokenCredentials fills it in place.
        /// </summary>
        public AuthToken AccessTokenJson { get; private set; }
        public string UserId { get; private set; }

        /// <summary>
        /// Id of the video the stream runs on, kept in the channel's RTMP config under "videoId".
        /// Without a channel it reads as null and writes are dropped.
        /// </summary>
        public string VideoId
        {
            get
            {
                if (Channel != null)
                {
                    return Channel.GetRtmpConfig("videoId");
                }
                return null;
            }
            set
            {
                if (Channel != null)
                {
                    Channel.SetRtmpConfig("videoId", value);
                }
            }
        }

        /// <summary>
        /// Config key for the private video made for a bandwidth test, so that video can be deleted
        /// afterwards.
        /// </summary>
        private const string BandwidthTestVideoIdKey = "bwtVideoId";
        /// <summary>
        /// Unlike VideoId this has no channel check, so Channel must be set before it is used.
        /// </summary>
        public string BandwidthTestVideoId
        {
            get
            {
                return Channel.GetRtmpConfig(BandwidthTestVideoIdKey);
            }
            set
            {
                Channel.SetRtmpConfig(BandwidthTestVideoIdKey, value);
            }
        }

        /// <summary>
        /// Starts with an empty token; saved credentials are read later by LoadTokenCredentials.
        /// The two certificate handlers are added to events on the OAuthBase type itself, not on an
        /// instance.
        /// </summary>
        public oAuthDailyMotion(frmDailyMotion parent)
        {
            Parent = parent;
            AccessTokenJson = new AuthToken();
            OAuthBase.VerifyCertErrorHandler2 += VerifyCertError;
            OAuthBase.ShowCertErrorHandler2 += ShowCertError;
        }

        private void ShowCertError(string message, string title, string icon)
        {
        }

        /// <summary>
        /// For requests to the OAuth token endpoint (prefix match, case ignored) it sets
        /// usesFailoverAuth and returns false. For every other URL it clears the flag and returns
        /// true.
        /// </summary>
        private bool VerifyCertError(string url, HttpWebRequest request, out bool usesFailoverAuth)
        {
            usesFailoverAuth =
                    url.StartsWith("https://api.dailymotion.com/oauth/token", StringComparison.InvariantCultureIgnoreCase);
            return !usesFailoverAuth;
        }

        /// <summary>
        /// The finalizer and Dispose below only drop the form reference; tokens and caches are left
        /// as they are.
        /// </summary>
        ~oAuthDailyMotion()
        {
            Parent = null;
        }

        public void Dispose()
        {
            Parent = null;
        }

        /// <summary>
        /// Answers from the in-memory token only; it does not load saved credentials first.
        /// </summary>
        public override bool CheckRtmp()
        {
            return HasSavedAuthorization;
        }

        /// <summary>
        /// True when a non-empty access token is held. Expiry is not checked, so a stale token
        /// still counts until a call fails.
        /// </summary>
        internal bool HasSavedAuthorization
        {
            get
            {
                return AccessTokenJson != null && !string.IsNullOrEmpty(AccessTokenJson.access_token);
            }
        }

        /// <summary>
        /// Uses the form as owner and its caption as title, so Parent must be set.
        /// </summary>
        internal bool CheckAuthorizationState()
        {
            return CheckAuthorizationState(Parent, Parent.Text);
        }
        internal bool CheckAuthorizationState(IWin32Window owner, string text)
        {
            // Shows the localized "authorization required" message, owned by the given window, and
            // returns false. Otherwise returns true with no UI.
            if(!HasSavedAuthorization)
            {
                Parent.ShowError(owner, Parent.GetLocalizedText("msgAuthorizeRequired"), text);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Calls the API with the current access token. On a trust, secure-channel or proxy failure
        /// the session is cleared and saved, and the error is rethrown. On an expired-token error a
        /// refresh is tried; if it works, the same call is repeated. Any other error, or a failed
        /// refresh, is rethrown. Returns default(T) without calling when there is no token object.
        /// </summary>
        public T CallAuthorizedMethodWithRefresh<T>(string resourceUri, object arguments, string method)
        {
            if(AccessTokenJson == null)
            {
                return default(T);
            }

            // Each pass reads AccessTokenJson again, so a retry after a refresh uses the new
            // token.
            for(;;)
            {
                try
                {
                    return Api.CallAuthorizedMethod<T>(resourceUri, arguments, method, AccessTokenJson.access_token);
                }
                catch(ApiBase.ApiException e)
                {
                    if(IsSecurityError(e))
                    {
                        // Invalid access_token: out of date
                        DeauthorizeAndSave();
                    }
                    else if(IsTokenExpiredError(e) && TryRefreshAccessToken())
                    {
                        continue;
                    }
                    // Also reached for security errors, so the caller still sees the original
                    // exception after the session is cleared.
                    throw;
                }
            }
        }

        /// <summary>
        /// Looks only at a WebException wrapped inside the API exception; API errors without one
        /// are never security errors.
        /// </summary>
        private static bool IsSecurityError(ApiBase.ApiException e)
        {
            if(e == null)
            {
                return false;
            }
            var webException = e.InnerException as WebException;
            if(webException == null)
            {
                return false;
            }
            switch(webException.Status)
            {
                case WebExceptionStatus.TrustFailure:
                case WebExceptionStatus.SecureChannelFailure:
                case WebExceptionStatus.RequestProhibitedByProxy:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Follows DMApiException, then ErrorResponse, then error, and gives null at the first
        /// missing link, so callers need only one null check.
        /// </summary>
        private static DMError GetDMError(ApiBase.ApiException e)
        {
            if(e == null)
            {
                return null;
            }
            var dmEx = e as DMApiException;
            if(dmEx == null)
            {
                return null;
            }
            var errorResponse = dmEx.ErrorResponse;
            if(errorResponse == null)
            {
                return null;
            }
            return errorResponse.error;
        }

        /// <summary>
        /// True only for the AccessTokenExpired code; this is the one case
        /// CallAuthorizedMethodWithRefresh retries.
        /// </summary>
        private static bool IsTokenExpiredError(ApiBase.ApiException e)
        {
            var dmErr = GetDMError(e);
            if(dmErr == null)
            {
                return false;
            }
            if(dmErr.code != ErrorCode.AccessTokenExpired)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Wider than IsTokenExpiredError. A refresh that fails with either code means the refresh
        /// token itself is unusable, and TryRefreshAccessToken then clears the session.
        /// </summary>
        private static bool IsTokenExpiredMissingOrInvalidError(ApiBase.ApiException e)
        {
            var dmErr = GetDMError(e);
            if(dmErr == null)
            {
                return false;
            }
            var code = dmErr.code;
            if(code != ErrorCode.AccessTokenExpired &&
                code != ErrorCode.ParameterMissingOrInvalid)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Swaps in the token returned for the refresh token, saves it under the profile and
        /// returns true. Any exception returns false, but only the two token error codes also clear
        /// and save the session, so network failures keep the old tokens. A non-API exception
        /// becomes null through the cast and counts as neither code.
        /// </summary>
        private bool TryRefreshAccessToken()
        {
            try
            {
                AccessTokenJson = Api.GetAccessTokenFromRefreshToken(AccessTokenJson.refresh_token);
                SaveUserData();
                return true;
            }
            catch(Exception e)
            {
                if(IsTokenExpiredMissingOrInvalidError(e as ApiBase.ApiException))
                {
                    DeauthorizeAndSave();
                }
                return false;
            }
        }

        /// <summary>
        /// Last channel list built. It is left unchanged, and returned as is, when no authorization
        /// is available; it is null before the first success.
        /// </summary>
        Dictionary<string, string> channels;

        /// <summary>
        /// Returns a single entry that maps the username to itself. The profile is fetched once and
        /// kept in user, and later calls reuse it.
        /// </summary>
        public override Dictionary<string, string> GetChannels()
        {
            if (!HasSavedAuthorization)
            {
                // Can happen when BriviRa.Xsplit.AddinFramework.ChannelProps.GetProfileConfigValues
                // is called before ChannelProps.HandleLoad()
                LoadTokenCredentials();
            }
            if (HasSavedAuthorization)
            {
                if (user == null)
                {
                    getUserProfile();
                }
                // Reads user.username directly, so it depends on getUserProfile having set user;
                // that field is set even when the account checks fail.
                channels = new Dictionary<string, string>() { { user.username, user.username } };
            }
            return channels;
        }

        /// <summary>
        /// Cache of every live video of the user, fetched in full on first use. The filtered field
        /// holds a deferred Where over it, so the two belong together; DeleteVideoById narrows
        /// both.
        /// </summary>
        IEnumerable<Video> allLiveVideos;
        IEnumerable<Video> allLiveVideosFiltered;
        /// <summary>
        /// Any error other than a WebException timeout propagates unchanged. Pages of 100 are read
        /// until the server reports no more.
        /// </summary>
        internal IEnumerable<Video> GetAllLiveVideos(bool showErrorMessage = true)
        {
            if (allLiveVideos == null)
            {
                try
                {
                    // CallListMethod makes all its requests before returning, so the cache holds
                    // fetched pages; only the flattening of the pages is deferred.
                    allLiveVideos = CallListMethod<Video>(
                    "me/videos",
                    new Dictionary<string, dynamic>
                    {
                        {"fields", "access_error,channel,created_time,id,live_ingests,live_publish_url,mode,private,title,url,live_auto_record"},
                        {"filters", "all-live"},
                    },
                    "GET");
                }
                catch (ApiException e)
                {
                    // Each check below rethrows unless the inner exception is a WebException with
                    // Timeout status.
                    var iex = e.InnerException;
                    if (iex == null)
                    {
                        throw;
                    }
                    var wex = iex as WebException;
                    if (wex == null)
                    {
                        throw;
                    }
                    if (wex.Status != WebExceptionStatus.Timeout)
                    {
                        throw;
                    }
                    if (Parent.DevDebug)
                    {
                        Utility.WriteException(e);
                    }
                    Utils.LogException(e, "Error in getting live videos");
                    // With showErrorMessage the timeout is shown to the user and an empty list is
                    // returned; allLiveVideos stays null, so the next call fetches again.
                    if (showErrorMessage)
                    {
                        Parent.ShowError(Parent.GetLocalizedText("msgAPIError"));
                        return Enumerable.Empty<Video>();
                    }
                    else
                    {
                        throw;
                    }
                }
            }
            // The server filter asks for all-live videos; this keeps only those whose mode is
            // exactly "live". The Where is built once, cached, and runs over the in-memory pages
            // at each enumeration.
            return allLiveVideosFiltered ?? (allLiveVideosFiltered = allLiveVideos.Where(v => v.mode == "live"));
        }

        /// <summary>
        /// Cache of a single page of up to 10 public videos and the ingest pairs taken from them;
        /// once fetched, it is kept for the object's lifetime.
        /// </summary>
        IEnumerable<Video> liveIngestVideos;
        IEnumerable<KeyValuePair<string, string>> liveIngestKvpList;
        /// <summary>
        /// Ingest servers are read from public videos, not the user's own. The live_ingests of each
        /// video are flattened, and Distinct drops pairs whose key and value both repeat. A timeout
        /// is logged and turned into a ShowMessageException with the localized API error text;
        /// other errors propagate.
        /// </summary>
        private IEnumerable<KeyValuePair<string, string>> GetFirstPublicIngests()
        {
            if (liveIngestVideos == null)
            {
                try
                {
                    liveIngestVideos = CallListMethod<Video>(
                    "videos",
                    new Dictionary<string, dynamic>
                    {
                        {"fields", "access_error,live_ingests"},
                    },
                    "GET",
                    1,
                    10);
                }
                catch (ApiException e)
                {
                    var iex = e.InnerException;
                    if (iex == null)
                    {
                        throw;
                    }
                    var wex = iex as WebException;
                    if (wex == null)
                    {
                        throw;
                    }
                    if (wex.Status != WebExceptionStatus.Timeout)
                    {
                        throw;
                    }
                    if (Parent.DevDebug)
                    {
                        Utility.WriteException(e);
                    }
                    Utils.LogException(e, "Error in getting ingest servers");
                    throw new ShowMessageException(Parent.GetLocalizedText("msgAPIError"));
                }
            }
            // Pairs with the same key but a different value survive Distinct; GetRtmpTargets keeps
            // the last one seen for each key.
            return liveIngestKvpList ?? (
                liveIngestKvpList = liveIngestVideos
                .SelectMany(v => v.live_ingests)
                .Distinct());
        }

        /// <summary>
        /// Default form: no page cap and 100 items per page.
        /// </summary>
        private IEnumerable<T> CallListMethod<T>(string resourceUri, IDictionary<string, dynamic> arguments, string method)
        {
            return CallListMethod<T>(resourceUri, arguments, method, 0, 100);
        }

        /// <summary>
        /// Fetches pages until the response says has_more is false or maxPages pages have been
        /// read; maxPages of 0 or less means no cap. For example, maxPages 1 with 10 per page makes
        /// one request with page=1 and limit=10. The result flattens the collected page lists
        /// lazily.
        /// </summary>
        private IEnumerable<T> CallListMethod<T>(string resourceUri, IDictionary<string, dynamic> arguments, string method, int maxPages, int maxResponsesPerPage)
        {
            // Copies the caller's arguments, so the limit and page keys added here do not reach
            // their dictionary.
            var args = new Dictionary<string, dynamic>(arguments);
            args["limit"] = maxResponsesPerPage;

            var pageCount = maxPages > 0;
            var listContainer = new List<IList<T>>();

            args["page"] = 1;

            while (pageCount == false || (int)args["page"] <= maxPages)
            {
                var response = CallAuthorizedMethodWithRefresh<ListObject<T>>(resourceUri, args, method);

                listContainer.Add(response.list);

                if (!response.has_more)
                {
                    break;
                }

                // The next page number comes from the page the server reports, not from a local
                // counter.
                args["page"] = response.page + 1;
            }

            return listContainer.SelectMany(list => list);
        }

        /// <summary>
        /// Always starts with the auto-select label mapped to itself. It then adds each ingest
        /// whose value parses as an absolute URI, normalized to AbsoluteUri. Without authorization,
        /// only the auto entry is returned.
        /// </summary>
        public override Dictionary<string, string> GetRtmpTargets()
        {
            var targets = new Dictionary<string, string> { { Parent.AutoIngestLabel, Parent.AutoIngestLabel } };
            if (HasSavedAuthorization)
            {
                foreach (var kvp in GetFirstPublicIngests())
                {
                    Uri uri;
                    if (Uri.TryCreate(kvp.Value, UriKind.Absolute, out uri))
                    {
                        targets[kvp.Key] = uri.AbsoluteUri;
                    }
                }
            }
            targets = (targets == null || targets.Count == 0) ? null : targets;
            return targets;
        }

        public override bool IsAutoSelectLocation(StartStreamArgs streamArgs)
        {
            return IsAutoSelectLocation(streamArgs.Channel);
        }
        /// <summary>
        /// Auto selection applies when no preferred URL is set, or when either URL holds the
        /// literal "dummy".
        /// </summary>
        private static bool IsAutoSelectLocation(Channel channel)
        {
            return string.IsNullOrEmpty(channel.PreferredRtmpUrl) || channel.RtmpUrl == "dummy" || channel.PreferredRtmpUrl == "dummy";
        }

        /// <summary>
        /// Prepares the ingest candidates for the best-location test. The auto label itself is
        /// never tested. The default label is dropped when there is no RTMP URL and pointed at the
        /// URL when it is a valid RTMP URL; a non-empty invalid URL leaves that entry as it was.
        /// Then a blank line and header lines go to the log.
        /// </summary>
        public override void OnBeforeGetBestLocationAsync(StartStreamArgs streamArgs)
        {
            base.OnBeforeGetBestLocationAsync(streamArgs);

            streamArgs.IngestsRemove(Parent.AutoIngestLabel);

            if (string.IsNullOrEmpty(streamArgs.RtmpUrl))
            {
                streamArgs.IngestsRemove(Parent.DefaultIngestLabel);
            }
            else if (Utils.IsValidRtmpUrl(streamArgs.RtmpUrl))
            {
                streamArgs.Ingests[Parent.DefaultIngestLabel] = streamArgs.RtmpUrl;
            }

            Parent.WriteLogLine(null);
            Parent.WriteLogLine(string.Format("Ingest Test - {0}", frmDailyMotion.MenuName));
            Parent.WriteLogLine(Parent.GetLocalizedText("BwTester_Autosel"));
        }

        /// <summary>
        /// Returns the stream info to use before going live and whether it differs from the saved
        /// copy. In prestream mode with SaveAsDefault saved, no dialog is shown and the saved
        /// values return with OK. Otherwise the popup is shown. On OK, its values are compared with
        /// the saved ones, saveChannelChanges is set if any differ, and the new values are written
        /// to Channel.StreamInfo. When the result is not OK, the saved values are returned
        /// unchanged.
        /// </summary>
        internal DialogResult showPrestreamDialog(Channel channel, out string title, out string id, out string category, out bool autoRecord, out StreamInfoMode streamInfoMode, out bool saveChannelChanges, string mode = StreamPopup.MODE_PRESTREAM)
        {
            saveChannelChanges = false;
            string vTitle;
            string vId;
            string vCat;
            StreamInfoMode vInfoMode;
            bool vRec;

            getPrestreamParams(out vTitle, out vId, out vCat, out vRec, out vInfoMode);

            DialogResult dialogRes = DialogResult.None;

            if (mode == StreamPopup.MODE_PRESTREAM && vInfoMode == StreamInfoMode.SaveAsDefault)
            {
                dialogRes = DialogResult.OK;
            }
            else
            {
            using (new WaitCursorBackground())
            {
                // Loaded before the popup is built so the popup can list existing live videos.
                // With showErrorMessage false, a timeout is rethrown here instead of being shown
                // as a dialog.
                var allLiveVideos = GetAllLiveVideos(showErrorMessage: false);

                // The host's main form is fetched and restored if minimized; it owns the popup
                // when the add-in form is hidden.
                var frm = (Form)Parent.Host.CallFunction2("getmainform");
                if (frm.WindowState == FormWindowState.Minimized)
                {
                    frm.WindowState = FormWindowState.Normal;
                }

                StreamPopup stream = null;
                try
                {
                    // The popup is created and set up on the main form's thread.
                    frm.InvokeIfRequired(() =>
                    {
                        stream = new StreamPopup(Parent, allLiveVideos);
                        stream.Title = vTitle;
                        stream.Id = vId;
                        stream.Category = vCat;
                        stream.Mode = mode;
                        stream.InfoMode = vInfoMode;
                        stream.AutoRecord = vRec;
                        if (Win32.IsWindowTopMost(frm.Handle))
                        {
                            stream.TopMost = true;
                        }
                        stream.Init();
                    });

                    // Pumps messages while firstLoadEnd stays true, and leaves early when DoEvents
                    // returns true or the add-in form becomes visible.
                    while (stream.firstLoadEnd)
                    {
                        if (XSplit.ControlLibrary.Utils.DoEvents() || Parent.Visible)
                        {
                            break;
                        }
                    }

                    // When the add-in form is visible, it owns the dialog directly. Otherwise the
                    // dialog is shown from the main form's thread with that form enabled first,
                    // and WM_ACTIVATE with WA_ACTIVE is sent to the main form after the dialog
                    // closes.
                    if (Parent.Visible)
                    {
                        dialogRes = stream.ShowDialog(Parent);
                    }
                    else
                    {
                        frm.InvokeIfRequired(() =>
                        {
                            if (!frm.Enabled)
                            {
                                frm.Enabled = true;
                            }

                            dialogRes = stream.ShowDialog(frm);

                            if (frm != null)
                            {
                                WinApi.SendMessage(frm.Handle, WinApi.WM_ACTIVATE, (IntPtr)XSplit.ControlLibrary.Utils.MakeDWord((int)WinApi.WA_ACTIVE, 0), frm.Handle);
                            }

                        });
                    }

                    // Each field is compared before it is taken, so saveChannelChanges tells the
                    // caller whether the channel needs saving.
                    if (dialogRes == DialogResult.OK)
                    {
                        if (vTitle != stream.Title)
                        {
                            saveChannelChanges = true;
                        }
                        vTitle = stream.Title;

                        if (vId != stream.Id)
                        {
                            saveChannelChanges = true;
                        }
                        vId = stream.Id;

                        if (vCat != stream.Category)
                        {
                            saveChannelChanges = true;
                        }
                        vCat = stream.Category;

                        if (vInfoMode != stream.InfoMode)
                        {
                            saveChannelChanges = true;
                        }
                        vInfoMode = stream.InfoMode;

                        if (vRec != stream.AutoRecord)
                        {
                            saveChannelChanges = true;
                        }
                        vRec = stream.AutoRecord;

                        setPrestreamParams(vTitle, vId, vCat, vRec, vInfoMode);
                    }
                }
                finally
                {
                    // The popup is disposed whatever the outcome, including errors thrown while it
                    // was built or shown.
                    if (stream != null)
                    {
                        stream.Dispose();
                    }
                }
            }
            }

            title = vTitle;
            id = vId;
            category = vCat;
            streamInfoMode = vInfoMode;
            autoRecord = vRec;

            return dialogRes;
        }

        /// <summary>
        /// Builds the JSON the host shows as prestream info. An empty id becomes VideoId_New. For
        /// an existing id, with saved credentials, the video is fetched, and its server title
        /// replaces the saved one when the ids match. A failed fetch returns an ErrorObj JSON with
        /// the exception message instead.
        /// </summary>
        public override string GetPrestreamParams()
        {
            string title;
            string vid;
            string cat;
            bool record;
            StreamInfoMode infoMode;
            getPrestreamParams(out title, out vid, out cat, out record, out infoMode);

            if (string.IsNullOrEmpty(vid))
            {
                vid = StreamPopup.VideoParam.VideoId_New;
            }

            if (!vid.Equals(StreamPopup.VideoParam.VideoId_New))
            {
                // Credentials may not be loaded yet when the host asks, so they are read from the
                // profile here.
                LoadTokenCredentials();
                if (HasSavedAuthorization)
                {
                    try
                    {
                        Video video = GetVideo(vid);
                        if(video.id == vid)
                        {
                            title = video.title;
                        }
                    }
                    catch (Exception e)
                    {
                        XSplit.ControlLibrary.Utils.LogException(e, "Error in getting event.");
                        return Utils.ToJson<ErrorObj>(new ErrorObj()
                        {
                            error = e == null ? "Unexpected result: Exception is null and result is 'false'." : e.Message
                        });
                    }
                }
            }

            return Utils.ToJson<PrestreamParams>(
                new PrestreamParams()
                {
                    Title = title,
                    Id = vid,
                    Category = cat,
                    AutoRecord = record,
                    streamInfoMode = StreamInfoModeHelper.ToJsString(infoMode)
                });
        }

        /// <summary>
        /// Stores the host's JSON as is, without parsing; getPrestreamParams reads it back.
        /// </summary>
        public override bool SetPrestreamParams(string pparams)
        {
            Channel.StreamInfo = pparams;

            return true;
        }

        /// <summary>
        /// JSON form of the stream info kept in Channel.StreamInfo. RequiredFields is a field, not
        /// a property, and always holds "title". AlwaysUseThisInfo is only read here, to resolve
        /// saved info that lacks streamInfoMode.
        /// </summary>
        [Serializable]
        class PrestreamParams
        {
            public string Title { get; set; }
            public string Id { get; set; }
            public string Category { get; set; }
            public bool AutoRecord { get; set; }
            public string RequiredFields = "title";

            public string streamInfoMode { get; set; }
            public bool AlwaysUseThisInfo { get; set; }
        }

        /// <summary>
        /// Reads the stream info from the Channel.StreamInfo JSON when present. Otherwise it uses
        /// the older per-profile keys, where missing booleans count as false and the legacy
        /// always-use flag is mapped to a StreamInfoMode.
        /// </summary>
        private void getPrestreamParams(out string title, out string id, out string category, out bool autoRecord, out StreamInfoMode streamInfoMode)
        {
            if (string.IsNullOrEmpty(Channel.StreamInfo))
            {
                title = getProfileData<string>(PROFILE_DATA_TITLE, ProfileId);
                id = getProfileData<string>(PROFILE_DATA_ID, ProfileId);
                category = getProfileData<string>(PROFILE_DATA_CATEGORY, ProfileId);

                var objAlwaysUseThisInfo = getProfileData<object>(PROFILE_DATA_ALWAYS_USE_THIS_STREAM_INFO, ProfileId);
                // Stored booleans come back as object; null means never saved and reads as false.
                var alwaysUseThisInfo = objAlwaysUseThisInfo != null && (bool)objAlwaysUseThisInfo;
                streamInfoMode = StreamInfoModeHelper.FromLegacyAlwaysUseThisInfo(alwaysUseThisInfo);

                var objAutoRecord = getProfileData<object>(PROFILE_DATA_AUTORECORD, ProfileId);
                autoRecord = objAutoRecord != null && (bool)objAutoRecord;
            }
            else
            {
                var pp = Utils.FromJson<PrestreamParams>(Channel.StreamInfo);

                title = pp.Title;
                id = pp.Id;
                category = pp.Category;
                autoRecord = pp.AutoRecord;
                streamInfoMode = StreamInfoModeHelper.Resolve(pp.streamInfoMode, pp.AlwaysUseThisInfo);
            }
        }

        /// <summary>
        /// An empty profile id falls back to the form's ProfileId2; setProfileData follows the same
        /// rule.
        /// </summary>
        private T getProfileData<T>(string name, string profileId = null)
        {
            if (string.IsNullOrEmpty(profileId))
            {
                profileId = Parent.ProfileId2;
            }
            return Parent.GetProfileData<T>(profileId, name);
        }

        private void setProfileData(string name, object value, string profileId = null)
        {
            if (string.IsNullOrEmpty(profileId))
            {
                profileId = Parent.ProfileId2;
            }
            Parent.SetProfileData(profileId, name, value);
        }

        /// <summary>
        /// Keys under the profile: the first five hold legacy stream info, and the last four hold
        /// the saved OAuth session.
        /// </summary>
        private const string PROFILE_DATA_TITLE = "video_title";
        private const string PROFILE_DATA_ID = "video_id";
        private const string PROFILE_DATA_CATEGORY = "video_category";
        private const string PROFILE_DATA_AUTORECORD = "video_autorecord";
        private const string PROFILE_DATA_ALWAYS_USE_THIS_STREAM_INFO = "always_use_this_stream_info";
        private const string PROFILE_DATA_ACCESS_TOKEN = "access_token";
        private const string PROFILE_DATA_REFRESH_TOKEN = "refresh_token";
        private const string PROFILE_DATA_EXPIRES_IN = "expires_in";
        private const string PROFILE_DATA_UID = "uid";

        /// <summary>
        /// Writes all stream info as JSON into the channel, replacing any earlier value.
        /// AlwaysUseThisInfo is not set, so it serializes with its default.
        /// </summary>
        private void setPrestreamParams(string title, string id, string category, bool autoRecord, StreamInfoMode streamInfoMode)
        {
            Channel.StreamInfo = Utils.ToJson<PrestreamParams>(
                new PrestreamParams()
                {
                    Title = title,
                    Id = id,
                    Category = category,
                    streamInfoMode = StreamInfoModeHelper.ToJsString(streamInfoMode),
                    AutoRecord = autoRecord
                });
        }

        /// <summary>
        /// A failed call is logged and rethrown; a call that answers no video returns null, so
        /// callers catch and check for null.
        /// </summary>
        private Video UpdateVideo(string id, string title, string category, IEnumerable<string> tags, bool isPrivate, bool isPublished, bool autoRecord)
        {
            Video video = null;

            // The category goes into the API's channel field, and the fields list picks which
            // video properties come back.
            var args = new Dictionary<string, dynamic>
            {
                {"title", title},
                {"channel", category},
                {"tags", tags},
                {"private", isPrivate},
                {"published", isPublished},
                {"live_auto_record", autoRecord},
                {"fields","access_error,channel,id,live_publish_url,mode,private,published,status,title,url"},
            };

            try
            {
                // The id is URL-encoded into the path, and the POST goes through the refresh
                // wrapper, so an expired token can be renewed before the call fails.
                video = CallAuthorizedMethodWithRefresh<Video>("video/" + Utility.UrlEncode(id), args, "POST");
                if (video == null)
                {
                    Utility.WriteToDebugView("Video update failed (please check the log)", "Dailymotion :: ");
                }
            }
            catch (Exception e)
            {
                Utility.WriteException(e);
                Utility.WriteToDebugView("Video update failed:" + e, "Dailymotion :: ");
                throw;
            }
            return video;
        }

        /// <summary>
        /// Order matters. Tokens are cleared first, then SaveUserData writes the cleared values
        /// under the current ProfileId, and only then is Username cleared. Clearing it earlier
        /// would change ProfileId and leave the user's saved tokens in place.
        /// </summary>
        internal void DeauthorizeAndSave()
        {
            Deauthorize();
            SaveUserData();
            Username = null;
        }

        /// <summary>
        /// Revokes the token on the server when one is held, ignoring any error from that call. It
        /// then clears the video id, the token object and the user id in memory. Nothing is saved
        /// here.
        /// </summary>
        internal void Deauthorize()
        {
            try
            {
                if (AccessTokenJson != null &&
                !string.IsNullOrEmpty(AccessTokenJson.access_token))
                {
                    Api.RevokeToken(AccessTokenJson.access_token);
                }
            }
            catch
            { }

            VideoId = null;
            AccessTokenJson = new AuthToken();
            UserId = null;
        }

        /// <summary>
        /// Signs out when a token is held; otherwise it starts the external sign-in, with the
        /// properties dialog as caller.
        /// </summary>
        internal void ToggleAuthorization(ChannelProps caller)
        {
            if(HasSavedAuthorization)
            {
                DeauthorizeAndSave();
            }
            else
            {
                AuthorizeAndSave(caller);
            }
        }

        /// <summary>
        /// Runs the external authorization flow against the web-server auth URL and returns whether
        /// it reported changes that need saving.
        /// </summary>
        private bool AuthorizeAndSave(ChannelProps caller)
        {
            bool saveChangesRequired;
            using (var eAuth = new ExternalAuth())
            {
                eAuth.DoAuthProc(this, caller, caller.Host, Api.WebServerAuthUrl, out saveChangesRequired);
            }

            return saveChangesRequired;
        }

        /// <summary>
        /// Reports the channel's stored URL and key; true only when both are non-empty.
        /// </summary>
        public override bool GetRtmp(out string rtmpUrl, out string streamName)
        {
            rtmpUrl = Channel.RtmpUrl;
            streamName = Channel.StreamName;

            return !string.IsNullOrEmpty(rtmpUrl) && !string.IsNullOrEmpty(streamName);
        }

        /// <summary>
        /// Fetches one video by id. An API error becomes a ShowMessageException carrying the
        /// Dailymotion message when there is one, or generic text otherwise; other exceptions pass
        /// through.
        /// </summary>
        internal Video GetVideo(string videoId)
        {
            Video video = null;
            try
            {
                video = CallAuthorizedMethodWithRefresh<Video>(
                        "video/" + Utility.UrlEncode(videoId),
                        new {
                            fields = "access_error,channel,created_time,id,live_ingests,live_publish_url,title,url,partner"
                        },
                        "GET");
            }
            catch (ApiException e)
            {
                string message = null;
                if (e is DMApiException)
                {
                    message = e.Message;
                }
                if (string.IsNullOrEmpty(message))
                {
                    message = "Error getting video";
                }
                throw new ShowMessageException(message);
            }
            return video;
        }

        /// <summary>
        /// Prepares a stream: loads credentials, gathers stream info, gets a live video and copies
        /// its publish URL into the channel. On errors it returns false with streamArgs.Exception
        /// set; when the dialog is not confirmed, it returns false with Cancel set. When no video
        /// comes back, it returns false with nothing set. On success, the base GetRtmp gives the
        /// final answer.
        /// </summary>
        public override bool GetRtmp(StartStreamArgs streamArgs)
        {
            LoadTokenCredentials();
            if (!HasSavedAuthorization)
            {
                streamArgs.Exception = new ShowMessageException(Parent.GetLocalizedText("msgAuthExpiredOrInvalid"));
                return false;
            }
            // Adopts the stream's channel only when none is set; an existing channel is kept.
            if(Channel == null)
            {
                Channel = streamArgs.Channel;
            }

            string title;
            // Defaults for values the sources below leave unset: with no id a new video is
            // created, public and published, without auto-record.
            string id = null;
            string category;
            bool isPrivate = false;
            bool isPublished = true;
            bool autoRecord = false;
            bool saveChannelChanges;

            StreamInfoMode streamInfoMode = StreamInfoMode.AskEveryTime;

            bool isBandwidthTest;
            // A bandwidth test never reuses a video. The id stays null, and the new video is
            // private, unpublished and titled with the current UTC time in the universal sortable
            // format.
            if (isBandwidthTest = streamArgs.xsplitbwtest)
            {
                title = string.Format("XSplit bandwidth test - {0:u}", DateTime.UtcNow);
                category = frmDailyMotion.GamingCategoryKey;
                isPrivate = true;
                isPublished = false;
            }
            else if (streamArgs.SuppressPrestreamDialog)
            {
                // With the dialog suppressed, the saved stream info is used as is.
                getPrestreamParams(out title, out id, out category, out autoRecord, out streamInfoMode);
            }
            else
            {
                DialogResult dlgRes;
                try
                {
                    dlgRes = showPrestreamDialog(this.Channel, out title, out id, out category, out autoRecord, out streamInfoMode, out saveChannelChanges);
                }
                catch (Exception e)
                {
                    var dmApiEx = e as DMApiException;
                    // Dailymotion API errors are wrapped so their message is shown to the user;
                    // anything else is passed on unchanged.
                    streamArgs.Exception = dmApiEx == null ? e : new ShowMessageException(dmApiEx.Message, dmApiEx);
                    return false;
                }

                if (dlgRes != DialogResult.OK)
                {
                    streamArgs.Cancel = true;
                    return false;
                }
                streamArgs.SaveChannelChanges = saveChannelChanges;
            }

            // Kept in the field so GetVideoAudience can look up this stream's video later.
            video = null;
            try
            {
                // Creates a video when no id is known or the user chose a new one. Otherwise it
                // updates the existing video when a title is given, or just reads it.
                if (string.IsNullOrEmpty(id) || id.Equals(StreamPopup.VideoParam.VideoId_New))
                {
                    video = CreateLiveVideo(
                        title,
                        category,
                        tags: null,
                        isPrivate: isPrivate,
                        isPublished: isPublished,
                        autoRecord: autoRecord
                    );

                    if (!isBandwidthTest)
                    {
                        // The new id is written back into the stream info so the next stream can
                        // reuse this video, and the channel is marked for saving.
                        setPrestreamParams(title, video.id, category, autoRecord, streamInfoMode);
                        streamArgs.SaveChannelChanges = true;
                    }
                }
                else
                {
                    if (!string.IsNullOrEmpty(title))
                    {
                        video = UpdateVideo(
                            id: id,
                            title: title,
                            category: category,
                            tags: null,
                            isPrivate: isPrivate,
                            isPublished: isPublished,
                            autoRecord: autoRecord);
                    }
                    else
                    {
                        video = GetVideo(id);
                    }
                }
            }
            catch (Exception e)
            {
                streamArgs.Exception = e;

                return false;
            }

            // A call made without a token object answers null, so a null video here fails with no
            // exception set.
            if (video == null)
            {
                return false;
            }

            if (isBandwidthTest)
            {
                // Remembered so OnAfterTestBandwidth can delete the test video.
                BandwidthTestVideoId = video.id;
            }
            else
            {
                ShareLink = video.url;
            }

            string publishUrl, streamKey;
            // The publish URL is split into the RTMP URL and stream key that GetRtmp(out, out)
            // later reads back from the channel.
            video.SplitPublishUrl(out publishUrl, out streamKey);

            Channel.RtmpUrl = publishUrl;
            Channel.StreamName = streamKey;

            return base.GetRtmp(streamArgs);
        }

        internal void OnAfterTestBandwidth()
        {
            TryDeleteBandwidthTestVideo();
        }

        /// <summary>
        /// Deletes the remembered test video, if any. The id is cleared in finally, so a failed
        /// delete is logged and not tried again.
        /// </summary>
        private void TryDeleteBandwidthTestVideo()
        {
            var id = BandwidthTestVideoId;
            if (string.IsNullOrEmpty(id))
            {
                return;
            }
            try
            {
                CallAuthorizedMethodWithRefresh<Video>(
                    "video/" + Utility.UrlEncode(id),
                    null,
                    "DELETE");
            }
            catch (Exception e)
            {
                Utility.WriteException(e);
            }
            finally
            {
                BandwidthTestVideoId = null;
            }
        }

        /// <summary>
        /// With no username, the session is cleared and the cleared state saved. With a username
        /// and no token in memory, the tokens, expiry and user id are read from the profile into
        /// the existing token object. A token already in memory is left alone.
        /// </summary>
        internal void LoadTokenCredentials()
        {
            if(string.IsNullOrEmpty(Username))
            {
                DeauthorizeAndSave();
            }
            else if(!HasSavedAuthorization)
            {
                Utility.WriteToDebugView(string.Format("Loading {0} profile for user: {1}", frmDailyMotion.ServiceName, Username));
                AccessTokenJson.access_token = getProfileData<string>(PROFILE_DATA_ACCESS_TOKEN, ProfileId);
                AccessTokenJson.refresh_token = getProfileData<string>(PROFILE_DATA_REFRESH_TOKEN, ProfileId);
                AccessTokenJson.expires_in = getProfileData<int>(PROFILE_DATA_EXPIRES_IN, ProfileId);
                UserId = getProfileData<string>(PROFILE_DATA_UID, ProfileId);
            }
        }

        /// <summary>
        /// Writes the four session values under ProfileId. Without a username or a token object,
        /// all four are written as null, which clears the saved session.
        /// </summary>
        internal void SaveUserData()
        {
            object access_token = null;
            object refresh_token = null;
            object expires_in = null;
            object uid = null;

            if(!string.IsNullOrEmpty(Username) &&
                AccessTokenJson != null)
            {
                access_token = AccessTokenJson.access_token;
                refresh_token = AccessTokenJson.refresh_token;
                expires_in = AccessTokenJson.expires_in;
                uid = UserId;
            }

            Utility.WriteToDebugView(string.Format("Saving {0} profile for user: {1}", frmDailyMotion.ServiceName, Username));
            setProfileData(PROFILE_DATA_ACCESS_TOKEN, access_token, ProfileId);
            setProfileData(PROFILE_DATA_REFRESH_TOKEN, refresh_token, ProfileId);
            setProfileData(PROFILE_DATA_EXPIRES_IN, expires_in, ProfileId);
            setProfileData(PROFILE_DATA_UID, uid, ProfileId);
        }

        /// <summary>
        /// Service name passed to OAuthBase when hashing.
        /// </summary>
        internal const string service = "dailymotion";

        internal static string GenerateServiceAPIHash(string json)
        {
            return OAuthBase.GenerateServiceAPIHash(service, json);
        }

        internal void DeleteVideoByUrl(string url)
        {
            GetVideoIdFromUrl(url);
        }

        /// <summary>
        /// First removes the video from both live-video caches by adding a filter to the deferred
        /// queries, then sends DELETE. A failed delete is only logged, not rethrown.
        /// </summary>
        internal void DeleteVideoById(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return;
            }

            if (allLiveVideos != null)
            {
                allLiveVideos = allLiveVideos.Where(v => v.id != id);
            }

            if (allLiveVideosFiltered != null)
            {
                allLiveVideosFiltered = allLiveVideosFiltered.Where(v => v.id != id);
            }

            try
            {
                CallAuthorizedMethodWithRefresh<Video>(
                    "video/" + Utility.UrlEncode(id),
                    null,
                    "DELETE");
            }
            catch (Exception e)
            {
                Utility.WriteException(e);
            }
        }

        /// <summary>
        /// Takes the text between "/video/" and the next "_" (or the end). For example,
        /// "host/video/abc_name" splits into "host", "abc" and "name" and gives "abc". A URL with
        /// neither separator gives null.
        /// </summary>
        private string GetVideoIdFromUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return null;
            }
            var parts = url.Split(new string[] { "/video/", "_" }, StringSplitOptions.None);
            if (parts.Length < 2)
            {
                return null;
            }

            return parts[1];
        }

        /// <summary>
        /// Starts an ad break on the current video. It needs a StreamMonitor with no ad running, a
        /// licensed host and a token; each failure sets PropAdsStatus and returns false. On
        /// success, length is set to the seconds left in the break.
        /// </summary>
        public override bool ShowAds(Channel channel, ref ushort length, IStreamStat streamStat)
        {
            var streamMonitor = streamStat == null ? null : streamStat as StreamMonitor;
            bool success = streamMonitor != null && !streamMonitor.IsAdsRunning;
            if (success)
            {
                if (Parent != null && Parent.Host != null && !Parent.Host.HasLicense())
                {
                    Utility.WriteToDebugView("Ad failed: No XSplit license", "Dailymotion :: ");
                    streamMonitor.SetProperty("PropAdsStatus", "Ad failed: No XSplit license");
                    return false;
                }
                if (!HasSavedAuthorization)
                {
                    LoadTokenCredentials();
                }
                if (!HasSavedAuthorization)
                {
                    Utility.WriteToDebugView("Not authenticated", "Dailymotion :: ");
                    streamMonitor.SetProperty("PropAdsStatus", "Ad failed: Not authenticated");
                    return false;
                }

                // Default number of ads. The count is asked for through the host's input box, and
                // this default is used as is when there is no host.
                int adLength = 2;
                if (Parent != null && Parent.Host != null)
                {
                    string numAds = (string)Parent.Host.CallFunction2("inputbox", Parent.Text, Parent.GetLocalizedText("lblNumAds"), adLength.ToString());
                    streamMonitor.SetProperty("PropAdsReadCountdownTextFromStatus", false);
                    // A null answer from the input box ends here with false, after the countdown
                    // flag is set back to true.
                    if (numAds == null)
                    {
                        streamMonitor.SetProperty("PropAdsReadCountdownTextFromStatus", true);
                        return false;
                    }

                    // Text that does not parse leaves 0, which is rejected below; values above 10
                    // are cut to 10, so "15" sends 10.
                    int.TryParse(numAds, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out adLength);
                    if (adLength < 1)
                    {
                        streamMonitor.SetProperty("PropAdsReadCountdownTextFromStatus", true);
                        return false;
                    }
                    else if (adLength > 10)
                    {
                        adLength = 10;
                    }
                }

                try
                {
                    // Calls the API directly with the current token, so an expired token is not
                    // refreshed here; any exception ends in the catch below.
                    var video = Api.CallAuthorizedMethod<Video>(
                        "video/" + Utility.UrlEncode(VideoId),
                        new Dictionary<string, dynamic>
                        {
                            {"fields","access_error,live_ad_break_end_time"},
                            {"live_launch_ad_break", adLength}
                        },
                        "POST",
                        AccessTokenJson.access_token
                    );
                    if (video == null)
                    {
                        Utility.WriteToDebugView("Ad failed (please check the log)", "Dailymotion :: ");
                        streamMonitor.SetProperty("PropAdsStatus", "Ad failed (please check the log)");
                        return false;
                    }
                    // A missing end time is reported as not ready; the server's access_error
                    // message, when present, is logged.
                    if (video.live_ad_break_end_time == null)
                    {
                        Utility.WriteToDebugView("Ad failed: not ready, retry later", "Dailymotion :: ");
                        if (video.access_error.ContainsKey("message"))
                        {
                            Utility.WriteToDebugView(video.access_error["message"]);
                        }
                        streamMonitor.SetProperty("PropAdsStatus", "Ad failed: not ready, retry later");
                        return false;
                    }
                    var now = DateTime.Now;
                    var end = Utility.UnixTimeStampToDateTime(video.live_ad_break_end_time.Value);
                    Utility.WriteToDebugView(string.Format("now: {0}, end: {1}", now, end), "Dailymotion :: ");
                    var diff = end - now;
                    // The length is the time left until the server's end time, cut to whole
                    // seconds; an end time already passed gives 0.
                    length = (ushort)Math.Max(0, diff.TotalSeconds);
                    return true;
                }
                catch (Exception e)
                {
                    Utility.WriteException(e);
                    Utility.WriteToDebugView("Ad failed:" + e, "Dailymotion :: ");
                    streamMonitor.SetProperty("PropAdsStatus", "Ad failed (please check the log)");
                }
            }
            return false;
        }

        /// <summary>
        /// Searches suggested games by title; fewer than three characters returns null without a
        /// call. One page of up to 100 results is mapped from id to title, and any failure during
        /// the fetch is logged and gives null.
        /// </summary>
        internal IDictionary<string, string> GetGames(string search)
        {
            if(search == null || search.Length < 3)
            {
                return null;
            }

            IEnumerable<Game> games = null;
            try
            {
                games = CallListMethod<Game>(
                    "games",
                    new Dictionary<string, dynamic>
                    {
                        {"search", search},
                        {"fields", "title,id"},
                        {"flags", "suggested"},
                    },
                    "GET",
                    1,
                    100);
            }
            catch (Exception e)
            {
                Utility.WriteException(e);
                Utility.WriteToDebugView("GetGames failed:" + e, "Dailymotion :: ");
            }
            return games == null
                ? null
                : games.ToDictionary(g => g.id, g => g.title);
        }

        /// <summary>
        /// Category list cached for the object's lifetime; a null answer is fetched again next
        /// time.
        /// </summary>
        IEnumerable<Category> categoryList;
        internal IEnumerable<Category> GetCategoryList()
        {
            return categoryList ?? (categoryList = Api.GetCategoryList());
        }

        /// <summary>
        /// Handles a JSON result from the sign-in page. A non-empty code is exchanged for a token,
        /// and true is returned whatever the exchange yields; otherwise the page's error, or
        /// generic text, is shown. Input that does not start with "{" returns false without a
        /// message.
        /// </summary>
        internal bool ProcessAuthResult(string param)
        {
            if (param.StartsWith("{"))
            {
                var result = Utils.FromJson<OAuthResultXbcBeta>(param);
                if (!string.IsNullOrEmpty(result.code))
                {
                    ExchangeOAuthCodeToToken(result.code);
                    return true;
                }
                Parent.ShowError(result != null && !string.IsNullOrEmpty(result.error) ? result.error : Parent.GetLocalizedText("msgAPIError"));
            }
            return false;
        }

        /// <summary>
        /// Replaces any current token, then exchanges the code, loads the user profile and saves
        /// the session. Returns a JSON config holding the token, the username and a storageId that
        /// is itself a JSON string. Returns null when the code is empty, the exchange fails, or the
        /// profile checks left no username or user id.
        /// </summary>
        public override string ExchangeOAuthCodeToToken(string code)
        {
            AccessTokenJson = new AuthToken();
            if (!string.IsNullOrEmpty(code) && getAccessToken(code))
            {
                doPostAuthProc();

                if(Channel == null)
                {
                    Channel = new Channel();
                }
                Channel.Username = Username;

                if (!string.IsNullOrEmpty(Username) && !string.IsNullOrEmpty(UserId))
                {
                    return Utils.ToJson<XbcConfigTokenObject>(new XbcConfigTokenObject()
                    {
                        token = AccessTokenJson.access_token,
                        username = Username,
                        storageId = Utils.ToJson<StorageIdObj>(new StorageIdObj()
                        {
                            userId = UserId,
                            username = Username,
                        })
                    });
                }
            }
            return null;
        }

        /// <summary>
        /// On failure the user sees a message with a help link built from the exception, and false
        /// is returned; the token object stays as ExchangeOAuthCodeToToken reset it.
        /// </summary>
        private bool getAccessToken(string code)
        {
            bool success = false;
            try
            {
                AccessTokenJson = Api.GetAccessTokenFromCode(code);
                success = true;
            }
            catch (Exception e)
            {
                // The format {1}{0}{2} puts the first sentence, then a newline, then the help
                // line.
                string message = string.Format("{1}{0}{2}",
                    Environment.NewLine, "An error is preventing you from authenticating.", string.Format("Please read this blog post to get help: [{0}]({0})", Utils.GetBlogUrlForException(e))
                    );

                Utils.LogException(e, "An error is preventing you from authenticating.", "", "Please read this blog post to get help: [{0}]({0})");
                Parent.ShowError(message, "Failure getting auth token.", null, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return success;
        }

        /// <summary>
        /// The profile is loaded before the save because SaveUserData writes under ProfileId, which
        /// needs the username that getUserProfile sets.
        /// </summary>
        private void doPostAuthProc()
        {
            getUserProfile();
            SaveUserData();
        }

        /// <summary>
        /// Serialized as a JSON string nested inside the token config returned to the host.
        /// </summary>
        [Serializable]
        class StorageIdObj
        {
            public string userId, username;
        }

        /// <summary>
        /// Fetches the signed-in user and checks the account. A disabled, pending or unknown
        /// status, or no right to create live streams, shows an error and returns before Username
        /// and UserId are set; user itself is kept either way.
        /// </summary>
        private void getUserProfile()
        {
            user = CallAuthorizedMethodWithRefresh<User>(
                    "user/me",
                    new
                    {
                        fields = "can_create_live,id,limits,screenname,status,type,username"
                    },
                    "GET");

            string message = null;
            switch (user.Status)
            {
                case UserStatus.Disabled:
                    message = Parent.GetLocalizedText("msgAccountIsDisabled", "Your account is disabled.");
                    break;

                case UserStatus.PendingActivation:
                    message = Parent.GetLocalizedText("msgAccountIsPendingActivation", "Your account is pending activation.");
                    break;

                case UserStatus.Active:
                    break;

                case UserStatus.Unknown:
                default:
                    message = Parent.GetLocalizedText("msgAccountStatusIsUnknown", "Cannot get your account status.");
                    break;
            }

            if (!string.IsNullOrEmpty(message))
            {
                Parent.ShowError(message, null, null, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            if (!UserCanCreateLive)
            {
                Parent.ShowError(
                    Parent.GetLocalizedText("msgNotAllowedToCreateLiveStreams", "You are not allowed to create live streams."),
                    null, null, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            Username = user.username;

            UserId = user.id;
        }
        User user;
        /// <summary>
        /// False when no profile is loaded or the server did not send the flag.
        /// </summary>
        public bool UserCanCreateLive
        {
            get
            {
                if (user == null)
                {
                    return false;
                }
                return user.can_create_live.GetValueOrDefault(false);
            }
        }

        /// <summary>
        /// Creates a live video under the user's account, with the same fields as UpdateVideo plus
        /// mode set to live.
        /// </summary>
        internal Video CreateLiveVideo(string title, string category, IEnumerable<string> tags, bool isPrivate, bool isPublished, bool autoRecord)
        {
            var args = new Dictionary<string, dynamic>
            {
                {"title", title},
                {"channel", category},
                {"tags", tags},
                {"mode", "live"},
                {"private", isPrivate},
                {"published", isPublished},
                {"live_auto_record", autoRecord},
                {"fields","access_error,channel,id,live_publish_url,mode,private,published,status,title,url"}
            };

            return CallAuthorizedMethodWithRefresh<Video>("me/videos", args, "POST");
        }

        Video video;

        /// <summary>
        /// Returns the audience of the video from the last GetRtmp, or int.MinValue when there is
        /// no video or no stats came back.
        /// </summary>
        internal int GetVideoAudience()
        {
            if (video == null)
            {
                return int.MinValue;
            }
            var stat = Api.GetVideoStats(video.id);
            if (stat == null)
            {
                return int.MinValue;
            }
            return stat.audience;
        }
    }
}
