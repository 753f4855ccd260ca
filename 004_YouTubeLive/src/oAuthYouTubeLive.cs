using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using BriviRa.StreamingSdk;
using BriviRa.Xsplit.AddinFramework;
using BriviRa.Xsplit.AddinFramework.Classes;
using Google.Apis.YouTube.v3;
using XSplit.ControlLibrary;
using XSplit.ControlLibrary.Extensions;
using YouTubeLive.Api;
using Utils = BriviRa.Xsplit.AddinFramework.Utils;

namespace YouTubeLive
{
    /// <summary>
    /// Sign-in to YouTube (OAuth 2 code flow through the system browser and a local callback) and
    /// the start of a YouTube Live output: the broadcast dialog, then the output's own address and
    /// key. The refresh token is kept as the output's password.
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

        readonly frmYouTubeLive parent;
        string accessToken;
        DateTime accessExpires;
        YouTubeClient ytClient;
        IDictionary<string, string> ytCategories;

        public oAuthYouTubeLive(frmYouTubeLive parent)
        {
            this.parent = parent;
        }

        public bool IsSignedIn => !string.IsNullOrEmpty(Channel?.Password);

        /// <summary>
        /// The API client with a valid access token; the token is refreshed when it has run out.
        /// </summary>
        public YouTubeClient YTClient
        {
            get
            {
                if (accessToken == null || DateTime.UtcNow >= accessExpires)
                    RequestToken(new NameValueCollection { { "grant_type", "refresh_token" }, { "refresh_token", Channel.Password } });
                if (ytClient == null)
                    ytClient = new YouTubeClient(new YouTubeService(ApiBase, accessToken));
                ytClient.Service.AccessToken = accessToken;
                return ytClient;
            }
        }

        /// <summary>
        /// The video categories, title to id; read once.
        /// </summary>
        public IDictionary<string, string> YTCategories => ytCategories ?? (ytCategories = YTClient.GetVideoCategories("US"));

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
            accessToken = null;
            ytClient = null;
            ytCategories = null;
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
            accessToken = (string)token["access_token"];
            accessExpires = DateTime.UtcNow.AddSeconds(Convert.ToInt32(token["expires_in"]) - 60);
            return token.TryGetValue("refresh_token", out var refresh) ? (string)refresh : null;
        }

        /// <summary>
        /// At start the broadcast dialog comes first (signed in only); its answer is saved in the
        /// output's stream info. Cancel stops the start; otherwise the output's own address and
        /// key are used.
        /// </summary>
        public override bool GetRtmp(StartStreamArgs streamArgs)
        {
            if (!streamArgs.xsplitbwtest && !streamArgs.SuppressPrestreamDialog)
            {
                if (!IsSignedIn)
                {
                    streamArgs.Exception = new ShowMessageException(parent.GetLocalizedText("msgAuthExpiredOrInvalid"));
                    return false;
                }
                if (showPrestreamDialog(streamArgs) != DialogResult.OK)
                {
                    streamArgs.Cancel = true;
                    return false;
                }
                streamArgs.SaveChannelChanges = true;
            }
            return base.GetRtmp(streamArgs);
        }

        internal DialogResult showPrestreamDialog(StartStreamArgs streamArgs)
        {
            var info = string.IsNullOrEmpty(Channel.StreamInfo) ? new PrestreamInfo() : Utils.FromJson<PrestreamInfo>(Channel.StreamInfo);
            var frm = (Form)parent.Host.CallFunction2("getmainform");
            var dialogRes = DialogResult.None;
            StreamPopup2 popup = null;
            try
            {
                frm.InvokeIfRequired(() =>
                {
                    var url = CefControl.GetResourceFileContent(typeof(StreamPopup2).Assembly, "prestream_dialog_youtube.html", true);
                    popup = new StreamPopup2(url, parent)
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
                        Mode = "prestream",
                    };
                    popup.Init(streamArgs);
                });

                // The page is set up once the first load's delay has passed.
                while (popup.firstLoadEnd)
                {
                    Utils.DoEvents();
                    Thread.Sleep(10);
                }

                var owner = parent.Visible ? (Form)parent : frm;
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
