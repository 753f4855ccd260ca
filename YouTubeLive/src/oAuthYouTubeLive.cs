using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using BriviRa.StreamingSdk;
using BriviRa.Xsplit.AddinFramework;
using BriviRa.Xsplit.AddinFramework.Classes;
using Google.Apis.YouTube.v3;
using Google.Apis.YouTube.v3.Data;
using XSplit.ControlLibrary;
using XSplit.ControlLibrary.Extensions;
using YouTubeLive.Api;
using Utils = BriviRa.Xsplit.AddinFramework.Utils;

namespace YouTubeLive
{
    /// <summary>
    /// Sign-in to YouTube (OAuth 2 code flow through the system browser and a local callback) and
    /// the start of a YouTube Live output: the broadcast dialog, then the answer's broadcast set up
    /// at YouTube and its bound stream's address and key. The refresh token is kept as the
    /// output's password.
    /// </summary>
    public class oAuthYouTubeLive : StreamAuth
    {
        const string ClientId = "broadcaster-youtube-live";
        const string Scope = "https://www.googleapis.com/auth/youtube";

        static string AccountsBase => StaticClass.CheckConfig("YOUTUBE_ACCOUNTS", "youtube_accounts", "https://accounts.google.com/o/oauth2");
        static string ApiBase => StaticClass.CheckConfig("YOUTUBE_API", "youtube_api", "https://www.googleapis.com/youtube/v3");

        /// <summary>
        /// Log how long each API call of the broadcast dialog takes (YTLOGAPITIMES).
        /// </summary>
        internal static bool LogApiTimes = StaticClass.CheckConfig("YTLOGAPITIMES", "ytlogapitimes", false);

        readonly frmYouTubeLive _parent;
        string _accessToken;
        DateTime _accessExpires;
        YouTubeClient _ytClient;
        IDictionary<string, string> _ytCategories;

        public oAuthYouTubeLive(frmYouTubeLive parent)
        {
            _parent = parent;
        }

        public bool IsSignedIn => !string.IsNullOrEmpty(Channel?.Password);

        /// <summary>
        /// The API client with a valid access token; the token is refreshed when it has run out.
        /// </summary>
        public YouTubeClient YTClient
        {
            get
            {
                if (_accessToken == null || DateTime.UtcNow >= _accessExpires)
                    RefreshToken();
                if (_ytClient == null)
                    _ytClient = new YouTubeClient(new YouTubeService(ApiBase, _accessToken));
                _ytClient.Service.AccessToken = _accessToken;
                return _ytClient;
            }
        }

        /// <summary>
        /// The video categories, title to id; read once.
        /// </summary>
        public IDictionary<string, string> YTCategories => _ytCategories ?? (_ytCategories = YTClient.GetVideoCategories("US"));

        internal static bool IsNewLiveEventId(string id) => string.IsNullOrEmpty(id) || id == StreamPopup2.NewLiveEventId;

        /// <summary>
        /// Runs the call; with a stopwatch its time is written to the debug log.
        /// </summary>
        internal static void watchApiCall(Stopwatch sw, string label, Action call)
        {
            if (sw == null)
            {
                call();
                return;
            }
            sw.Restart();
            try { call(); }
            finally
            {
                sw.Stop();
                Utils.WriteToDebugView(string.Format("YouTube API {0}: {1} ms", label, sw.ElapsedMilliseconds));
            }
        }

        /// <summary>
        /// Opens the sign-in page in the system browser and waits (two minutes at most) for it to
        /// come back to a local callback with a code, which is exchanged for the tokens.
        /// </summary>
        public bool SignIn()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var redirectUri = string.Format("http://127.0.0.1:{0}/", ((IPEndPoint)probe.LocalEndpoint).Port);
            probe.Stop();

            string code;
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(redirectUri);
                listener.Start();
                var state = Guid.NewGuid().ToString("N");
                Utils.OpenLinkInBrowser(AccountsBase + "/auth?response_type=code&access_type=offline"
                    + "&client_id=" + Uri.EscapeDataString(ClientId)
                    + "&redirect_uri=" + Uri.EscapeDataString(redirectUri)
                    + "&scope=" + Uri.EscapeDataString(Scope)
                    + "&state=" + state);

                var pending = listener.GetContextAsync();
                var until = DateTime.UtcNow.AddMinutes(2);
                while (!pending.Wait(50))
                {
                    Application.DoEvents();
                    if (DateTime.UtcNow > until)
                        return false;
                }
                var context = pending.Result;
                code = context.Request.QueryString["state"] == state ? context.Request.QueryString["code"] : null;
                var page = Encoding.UTF8.GetBytes(code == null ? "Sign-in failed." : "Signed in. You can close this window.");
                context.Response.OutputStream.Write(page, 0, page.Length);
                context.Response.Close();
            }
            if (string.IsNullOrEmpty(code))
                return false;

            var refreshToken = RequestToken(new NameValueCollection
            {
                { "grant_type", "authorization_code" }, { "code", code }, { "redirect_uri", redirectUri },
            });
            Channel.Password = refreshToken;
            return !string.IsNullOrEmpty(refreshToken);
        }

        /// <summary>
        /// Revokes the refresh token and forgets the account.
        /// </summary>
        public void SignOut()
        {
            try
            {
                using (var web = new WebClient())
                    web.UploadValues(AccountsBase + "/revoke?token=" + Uri.EscapeDataString(Channel.Password), new NameValueCollection());
            }
            catch (WebException ex) { Utils.LogException(ex, "YouTube sign-out"); }
            Channel.Password = null;
            _accessToken = null;
            _ytClient = null;
            _ytCategories = null;
        }

        void RefreshToken() => RequestToken(new NameValueCollection { { "grant_type", "refresh_token" }, { "refresh_token", Channel.Password } });

        /// <summary>
        /// False when YouTube refuses the refresh token: revoked, or no longer valid.
        /// </summary>
        internal bool TryRefreshToken()
        {
            try
            {
                RefreshToken();
                return true;
            }
            catch (WebException ex) when (ex.Response != null)
            {
                Utils.LogException(ex, "YouTube token refresh");
                return false;
            }
        }

        /// <summary>
        /// Posts to the token endpoint; keeps the access token and returns the refresh token, if
        /// one came.
        /// </summary>
        string RequestToken(NameValueCollection form)
        {
            form.Add("client_id", ClientId);
            string json;
            using (var web = new WebClient())
                json = Encoding.UTF8.GetString(web.UploadValues(AccountsBase + "/token", form));
            var token = Utils.FromJson<Dictionary<string, object>>(json);
            _accessToken = (string)token["access_token"];
            _accessExpires = DateTime.UtcNow.AddSeconds(Convert.ToInt32(token["expires_in"]) - 60);
            return token.TryGetValue("refresh_token", out var refresh) ? (string)refresh : null;
        }

        /// <summary>
        /// At start the sign-in is checked and the broadcast dialog comes first, unless its answer
        /// is kept as the default; the answer is saved in the output's stream info. Cancel stops
        /// the start, and so does a thumbnail that is missing or over 2 MB; otherwise the answer's
        /// broadcast is set up at YouTube and the start streams to its bound stream. The bandwidth
        /// test uses the output's own address and key.
        /// </summary>
        public override bool GetRtmp(StartStreamArgs streamArgs)
        {
            if (streamArgs.xsplitbwtest)
                return base.GetRtmp(streamArgs);
            if (!IsSignedIn || !TryRefreshToken())
            {
                streamArgs.Exception = new ShowMessageException(_parent.GetLocalizedText("msgAuthExpiredOrInvalid"));
                return false;
            }
            if (!streamArgs.SuppressPrestreamDialog
                && StreamInfoModeHelper.ParseJsOrDefault(SavedInfo.streamInfoMode) != StreamInfoMode.SaveAsDefault
                && showPrestreamDialog(streamArgs) != DialogResult.OK)
            {
                streamArgs.Cancel = true;
                return false;
            }
            var info = SavedInfo;
            var thumbnail = string.IsNullOrEmpty(info.ThumbnailFile) ? null : new FileInfo(info.ThumbnailFile);
            if (thumbnail != null && (!thumbnail.Exists || thumbnail.Length > 2097152L))
            {
                streamArgs.Exception = new ShowMessageException(_parent.GetLocalizedText(thumbnail.Exists ? "msgFileIsBiggerThan2MB" : "msgFileDoesNotExist"));
                return false;
            }
            SetUpBroadcast(info, streamArgs);
            Channel.StreamInfo = Utils.ToJson(info);
            streamArgs.SaveChannelChanges = true;
            return true;
        }

        PrestreamInfo SavedInfo => string.IsNullOrEmpty(Channel.StreamInfo) ? new PrestreamInfo() : Utils.FromJson<PrestreamInfo>(Channel.StreamInfo);

        /// <summary>
        /// Inserts the answer's broadcast ("new event") or updates the chosen one, binds it to a
        /// stream when it has none, and gives its video the tags, category and thumbnail. The
        /// broadcast's id goes into the answer; the stream's address (or backup address) and name
        /// and the watch address go into the arguments.
        /// </summary>
        void SetUpBroadcast(PrestreamInfo info, StartStreamArgs streamArgs)
        {
            var client = YTClient;
            var isNew = IsNewLiveEventId(info.Id);
            var broadcast = isNew
                ? new LiveBroadcast
                {
                    Snippet = new LiveBroadcastSnippet { ScheduledStartTimeRaw = DateTime.UtcNow.ToString("o") },
                    Status = new LiveBroadcastStatus(),
                    ContentDetails = new LiveBroadcastContentDetails { MonitorStream = new MonitorStreamInfo() },
                }
                : client.GetLiveBroadcast(info.Id) ?? throw new ShowMessageException("The broadcast " + info.Id + " is no longer on YouTube.");
            broadcast.Snippet.Title = info.Title;
            broadcast.Snippet.Description = info.Description;
            if (DateTime.TryParse(info.DateEnd, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AssumeLocal, out var end))
                broadcast.Snippet.ScheduledEndTimeRaw = end.ToUniversalTime().ToString("o");
            broadcast.Status.PrivacyStatus = info.Privacy;
            var details = broadcast.ContentDetails;
            details.LatencyPreference = info.LatencyPreference;
            details.EnableDvr = info.EnableDvr;
            details.Projection = info.Enable360Video ? "360" : "rectangular";
            details.EnableAutoStart = !info.ManualTransition;
            details.MonitorStream.EnableMonitorStream = info.ManualTransition;
            details.EnableAutoStop = info.AutoEndLive;
            details.ClosedCaptionsType = info.EnableClosedCaption ? "closedCaptionsEmbedded" : "closedCaptionsDisabled";
            broadcast = isNew ? client.InsertLiveBroadcast(broadcast) : client.UpdateLiveBroadcast(broadcast);

            var streamId = broadcast.ContentDetails.BoundStreamId;
            var stream = string.IsNullOrEmpty(streamId) ? null : client.GetLiveStreams(new[] { streamId })?.FirstOrDefault();
            if (stream == null)
            {
                stream = client.InsertLiveStream(info.Title, info.IngestionType ?? "rtmp");
                client.BindLiveBroadcast(broadcast.Id, stream.Id);
            }

            client.UpdateVideo(new Video
            {
                Id = broadcast.Id,
                Snippet = new VideoSnippet
                {
                    Title = info.Title,
                    Description = info.Description,
                    Tags = (info.Tags ?? "").Split(',').Select(t => t.Trim()).Where(t => t.Length > 0).ToList(),
                    CategoryId = string.IsNullOrEmpty(info.Category) ? null : info.Category,
                },
            });
            if (!string.IsNullOrEmpty(info.ThumbnailFile))
                client.SetThumbnail(broadcast.Id, info.ThumbnailFile);

            info.Id = broadcast.Id;
            var ingestion = stream.Cdn.IngestionInfo;
            streamArgs.RtmpUrl = info.UseBackupServer ? ingestion.BackupIngestionAddress : ingestion.IngestionAddress;
            streamArgs.StreamName = ingestion.StreamName;
            streamArgs.ShareLink = "https://www.youtube.com/watch?v=" + broadcast.Id;
        }

        internal DialogResult showPrestreamDialog(StartStreamArgs streamArgs, string mode = "prestream")
        {
            var info = SavedInfo;
            var frm = (Form)_parent.Host.CallFunction2("getmainform");
            var dialogRes = DialogResult.None;
            StreamPopup2 popup = null;
            try
            {
                frm.InvokeIfRequired(() =>
                {
                    var url = CefControl.GetResourceFileContent(typeof(StreamPopup2).Assembly, "prestream_dialog_youtube.html", true);
                    popup = new StreamPopup2(url, _parent)
                    {
                        Id = info.Id,
                        Title = info.Title,
                        Description = info.Description,
                        Tags = info.Tags,
                        Category = info.Category,
                        Privacy = info.Privacy,
                        LatencyPreference = info.LatencyPreference,
                        EnableDvr = info.EnableDvr,
                        UseBackupServer = info.UseBackupServer,
                        Enable360Video = info.Enable360Video,
                        ManualTransition = info.ManualTransition,
                        IngestionType = info.IngestionType,
                        AutoEndLive = info.AutoEndLive,
                        ThumbnailFile = info.ThumbnailFile,
                        EnableClosedCaption = info.EnableClosedCaption,
                        InfoMode = StreamInfoModeHelper.ParseJsOrDefault(info.streamInfoMode),
                        HasDelay = Channel.Delay > 0,
                        Mode = mode,
                    };
                    popup.Init(streamArgs);
                });

                // The page is set up once the first load's delay has passed.
                while (popup.firstLoadEnd)
                {
                    Utils.DoEvents();
                    Thread.Sleep(10);
                }

                var owner = _parent.Visible ? (Form)_parent : frm;
                owner.InvokeIfRequired(() => dialogRes = popup.ShowDialog(owner));

                if (dialogRes == DialogResult.OK)
                {
                    Channel.StreamInfo = Utils.ToJson(new PrestreamInfo
                    {
                        Id = popup.Id,
                        Title = popup.Title,
                        Description = popup.Description,
                        Tags = popup.Tags,
                        Category = popup.Category,
                        Privacy = popup.Privacy,
                        LatencyPreference = popup.LatencyPreference,
                        DateEnd = popup.DateEnd,
                        EnableDvr = popup.EnableDvr,
                        UseBackupServer = popup.UseBackupServer,
                        Enable360Video = popup.Enable360Video,
                        ManualTransition = popup.ManualTransition,
                        IngestionType = popup.IngestionType,
                        AutoEndLive = popup.AutoEndLive,
                        ThumbnailFile = popup.ThumbnailFile,
                        EnableClosedCaption = popup.EnableClosedCaption,
                        streamInfoMode = StreamInfoModeHelper.ToJsString(popup.InfoMode),
                    });
                }
            }
            finally
            {
                popup?.Dispose();
            }
            return dialogRes;
        }

        /// <summary>
        /// The dialog's answer as kept in the output's stream info.
        /// </summary>
        class PrestreamInfo
        {
            public string Id { get; set; }
            public string Title { get; set; }
            public string Description { get; set; }
            public string Tags { get; set; }
            public string Category { get; set; }
            public string Privacy { get; set; }
            public string LatencyPreference { get; set; }
            public string DateEnd { get; set; }
            public bool EnableDvr { get; set; }
            public bool UseBackupServer { get; set; }
            public bool Enable360Video { get; set; }
            public bool ManualTransition { get; set; }
            public string IngestionType { get; set; }
            public bool AutoEndLive { get; set; }
            public string ThumbnailFile { get; set; }
            public bool EnableClosedCaption { get; set; }
            public string streamInfoMode { get; set; }
        }
    }
}
