/*
 * Tests the XLive plug-in end to end against the service at XLIVE_API. XHost adds a central
 * account store to TestHost. SignIn runs the browser sign-in and stores the account, and Output
 * builds a signed-in Channel with a new source, as the properties form would save it. Start builds
 * an Auth and calls GetRtmp; some tests then open a TCP push to the returned ingest so that
 * LiveMonitor sees the broadcast go live. Async plug-in calls go through Run so they never wait on
 * this thread's WinForms context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using BriviRa.StreamingSdk;
using BriviRa.Xsplit.AddinFramework;
using Newtonsoft.Json.Linq;
using XLive;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The host with its central account store, as X Live needs it.
    /// </summary>
    public class XHost : TestHost, IAuthAccountHost, IAuthAccountRefreshHost
    {
        /// <summary>
        /// Keyed by service and user id joined with '/', so storing the same account again replaces
        /// the earlier entry.
        /// </summary>
        public readonly Dictionary<string, AuthAccountDetails> Accounts = new Dictionary<string, AuthAccountDetails>();
        /// <summary>
        /// By default the picker calls authorizeNew with null, so each pick authorizes a new
        /// account; a test can replace this delegate.
        /// </summary>
        public Func<Func<object, string>, string> Picker = authorizeNew => authorizeNew(null);
        public readonly Form Main = new Form();

        public XHost()
        {
            // The mixer size and frame rate that GetProperty reports: 1920x1080 at 30.
            Properties["resolution"] = "1920,1080";
            Properties["framerate"] = "30";
            Answer = (name, args) => name == "getmainform" ? Main : null;
        }

        public string ShowAuthAccountPicker(string service, string selectedUserId, Func<object, string> authorizeNew) => Picker(authorizeNew);

        public bool StoreAuthAccountDetails(string service, string userId, string username, string displayName, string accessToken,
            string refreshToken, string avatarUrl, bool needsReauth, DateTime issuedUtc, DateTime expiresUtc, string scopes)
        {
            // Keeps every given value except avatarUrl, which is dropped.
            Accounts[service + "/" + userId] = new AuthAccountDetails { Service = service, UserId = userId, Username = username, DisplayName = displayName,
                AccessToken = accessToken, RefreshToken = refreshToken, NeedsReauth = needsReauth, IssuedUtc = issuedUtc, ExpiresUtc = expiresUtc, Scopes = scopes };
            return true;
        }

        public AuthAccountDetails GetAuthAccountDetails(string service, string userId) =>
            Accounts.TryGetValue(service + "/" + userId, out var a) ? a : null;
    }

    [Collection("Forms")]
    public class XLiveTests
    {
        static readonly string Api = Environment.GetEnvironmentVariable("XLIVE_API");
        static readonly HttpClient http = new HttpClient();

        /// <summary>
        /// The sign-in as Props runs it: the browser (stubs/browser) through X's page to the loopback
        /// callback, the token exchange and identity, then the host stores the account. With
        /// boundTo, the client is bound to that account first.
        /// </summary>
        static string SignIn(XHost host, string boundTo = null)
        {
            using (var dialog = new Form())
            using (var api = new XApi())
            {
                // Reading Handle creates the form's window before the sign-in uses the dialog from
                // Run's thread pool thread.
                var handle = dialog.Handle;
                // Binding first means the exchanged token is checked against that account, as
                // SignIn_OnABoundClient_VerifiesTheNewToken relies on.
                if (boundTo != null) api.Bind(host, boundTo);
                // The sign-in is cancelled after 20000 ms.
                var grant = Run(() => XLiveExternalAuth.AuthorizeAsync(dialog, new CancellationTokenSource(20000).Token));
                Run(() => api.Exchange(grant, CancellationToken.None));
                var s = api.Session;
                // Scopes are stored joined by spaces, with the issue time set to now and
                // needsReauth set to false.
                host.StoreAuthAccountDetails("xlive", s.UserId, s.Username, s.DisplayName, s.AccessToken, s.RefreshToken, null, false,
                    DateTime.UtcNow, s.ExpiresUtc, string.Join(" ", s.Scopes));
                return s.UserId;
            }
        }

        /// <summary>
        /// Runs plug-in async code off this thread: the forms made here give it the WinForms
        /// context, whose continuations would wait for a message loop that a blocked test lacks.
        /// </summary>
        static T Run<T>(Func<Task<T>> f) => Task.Run(f).GetAwaiter().GetResult();
        static void Run(Func<Task> f) => Task.Run(f).GetAwaiter().GetResult();

        static JObject Call(HttpMethod method, string path, string token, string json = null)
        {
            // Strips the version from XLIVE_API's /x/2/ so the path carries its own prefix. For
            // example, path 2/broadcasts gives .../x/2/broadcasts, and standin/browser-user
            // reaches a path without a version.
            var request = new HttpRequestMessage(method, Api.Replace("/x/2/", "/x/") + path);
            if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (json != null) request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            // The status code is not checked. Error replies are parsed like any other body, which
            // lets a test read a reply's status field, such as 404.
            return JObject.Parse(http.SendAsync(request).Result.Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// Opens a plain TCP connection to the URL's host and port and writes the key followed by a
        /// newline. The caller's using keeps the source pushing until the client is disposed.
        /// </summary>
        static TcpClient Push(string url, string key)
        {
            var uri = new Uri(url);
            var client = new TcpClient(uri.Host, uri.Port);
            var line = Encoding.ASCII.GetBytes(key + "\n");
            client.GetStream().Write(line, 0, line.Length);
            return client;
        }

        static void WaitFor(Func<bool> done, int seconds)
        {
            // Checks done before each 200 ms sleep, so a condition that is already true returns at
            // once. It throws TimeoutException once the deadline has passed.
            for (var until = DateTime.UtcNow.AddSeconds(seconds); !done(); Thread.Sleep(200))
                if (DateTime.UtcNow > until) throw new TimeoutException();
        }

        /// <summary>
        /// A signed-in output with a new source, as Props saves it.
        /// </summary>
        static (XHost host, string user, SourceChoice source, Channel channel) Output(bool askEveryTime = false)
        {
            var host = new XHost();
            var user = SignIn(host);
            SourceChoice source;
            using (var api = new XApi())
            {
                api.Bind(host, user);
                source = Run(() => api.CreateSource("Test source", "eu-west-1", CancellationToken.None));
            }
            // Values within what EncoderPolicy takes: H.264 through x264, 128000 bps AAC, 4000k
            // video at 1280x720 and 30 fps. The Frametime of 333333 is one frame at 30 fps in 100
            // ns units.
            var channel = new Channel { Name = "X out", ServiceName = "XLive", VCodec = Channel.X264EncoderKey, ACodec = "libw7aac", ABitRate = "128000", MaxBitrate = "4000k", BufferSize = "4000k", KeyInt = "3", Preset = "veryfast", AudioFormat = "17", CBR = "2",
                VideoWidth = 1280, VideoHeight = 720, DontUseDefaultMixerResolution = true, Framerate = "30", Frametime = "333333", DontUseDefaultMixerFPS = true,
                StreamInfo = new BroadcastSettings { Title = "Test title", AskEveryTime = askEveryTime, ChatOption = 2, Locale = "de", LowLatency = true }.Serialize() };
            // A fresh account ref for each output keys its own LiveStore journal.
            channel.SetRtmpConfig("xlive_account_ref", Guid.NewGuid().ToString("N"));
            channel.SetRtmpConfig("xlive_user_id", user);
            // The source selection is stored as one encoded value holding the user, source id and
            // name.
            channel.SetRtmpConfig("xlive_source_selection", SourceSelection.Encode(user, source.Id, source.Name));
            return (host, user, source, channel);
        }

        static (Auth auth, StartStreamArgs args) Start(XHost host, Channel channel)
        {
            // GetRtmp's return value is ignored; the tests read args.Exception, Cancel and
            // StreamMonitor instead.
            var auth = new Auth(new ChannelProps { Host = host, Channel = channel });
            var args = new StartStreamArgs { Channel = channel };
            auth.GetRtmp(args);
            return (auth, args);
        }

        /// <summary>
        /// Reads one broadcast with its state and title, using the stored account's current access
        /// token.
        /// </summary>
        static JObject Broadcast(XHost host, string user, string id) =>
            Call(HttpMethod.Get, "2/broadcasts/" + id + "?broadcast.fields=state,title", host.GetAuthAccountDetails("xlive", user).AccessToken);

        [Fact]
        public void Props_NewOutputDefaults_AndSignInThroughTheDialog()
        {
            var host = new XHost();
            using (var props = new Props(new ChannelPropsArgs { AddinHost = host, ShowWizardOnLoad = true }))
            {
                var c = props.Channel;
                // A new output defaults to 1280x720 at 30 fps, 4000k, x264 and 128000 bps AAC.
                Assert.Equal((1280, 720, "30", "4000k", Channel.X264EncoderKey, "libw7aac", "128000"), (c.VideoWidth, c.VideoHeight, c.Framerate, c.MaxBitrate, c.VCodec, c.ACodec, c.ABitRate));
                Assert.True(props.TryAuthorizeForAccounts(null));
                // The account that TryAuthorizeForAccounts signed in is expected in the host store
                // under this id, with the username the browser user has.
                var user = props.LastAuthorizedCentralAccountId;
                Assert.Equal("xlive_streamer", host.GetAuthAccountDetails("xlive", user).Username);
                using (var api = new XApi())
                {
                    api.Bind(host, user);
                    Run(() => api.CheckStreamingEligibility(CancellationToken.None));
                    Assert.True(api.Session.CanStream);
                }
            }
        }

        [Fact]
        public void SignIn_NotBlueAccount_CannotStream()
        {
            // Switches the browser user to an unverified account for this sign-in only; finally
            // switches it back even if SignIn throws, so later tests sign in as the streaming
            // account.
            Call(HttpMethod.Put, "standin/browser-user", null, "{\"username\":\"plain_user\",\"verified_type\":\"none\"}");
            XHost host = new XHost();
            string user;
            try { user = SignIn(host); }
            finally { Call(HttpMethod.Put, "standin/browser-user", null, "{\"username\":\"xlive_streamer\",\"verified_type\":\"blue\"}"); }
            using (var api = new XApi())
            {
                api.Bind(host, user);
                var error = Assert.Throws<InvalidOperationException>(() => Run(() => api.CheckStreamingEligibility(CancellationToken.None)));
                Assert.StartsWith("Streaming is unavailable for this account.", error.Message);
            }
        }

        [Fact]
        public void SignIn_OnABoundClient_VerifiesTheNewToken()
        {
            var host = new XHost();
            var user = SignIn(host);
            // A second sign-in on a client bound to the same account must return the same user id.
            Assert.Equal(user, SignIn(host, user));
        }

        [Fact]
        public void StaleToken_IsRefreshedOnce_AndARefusedRefreshNeedsReauth()
        {
            var host = new XHost();
            var user = SignIn(host);
            var stored = host.GetAuthAccountDetails("xlive", user);
            string oldAccess = stored.AccessToken, oldRefresh = stored.RefreshToken;
            // Marking the stored token as expired now makes GetAsync refresh it. The new refresh
            // token is then written back to the host store.
            stored.ExpiresUtc = DateTime.UtcNow;
            var session = new CentralAccountSession(host, user);
            var fresh = Run(() => session.GetAsync(CancellationToken.None, null));
            Assert.NotEqual(oldAccess, fresh.AccessToken);
            Assert.Equal(fresh.RefreshToken, host.GetAuthAccountDetails("xlive", user).RefreshToken);
            // The retired refresh token is refused; the account then needs authorizing again.
            host.GetAuthAccountDetails("xlive", user).RefreshToken = oldRefresh;
            Assert.Throws<InvalidOperationException>(() => Run(() => session.GetAsync(CancellationToken.None, fresh.AccessToken)));
            Assert.True(session.Read().NeedsReauth);
        }

        [Fact]
        public void Sources_CreateListDelete_AndAnActiveSourceIsKept()
        {
            var (host, user, source, _) = Output();
            using (var api = new XApi())
            {
                api.Bind(host, user);
                var listed = Run(() => api.ListSources(CancellationToken.None)).Single(s => s.Id == source.Id);
                Assert.Equal(("Test source", false), (listed.Name, listed.Active));
                // Reads the source's RTMPS ingest URL and key from the service's source list for
                // this user.
                var ingest = (JObject)Call(HttpMethod.Get, "2/users/" + user + "/sources", api.Session.AccessToken)["sources"].Single(s => (string)s["id"] == source.Id);
                using (Push((string)ingest["rtmps_url"], (string)ingest["rtmp_stream_key"]))
                {
                    // Within 5 seconds the push must mark the source active, and while it is
                    // active DeleteSource is refused with that message.
                    WaitFor(() => Run(() => api.ListSources(CancellationToken.None)).Single(s => s.Id == source.Id).Active == true, 5);
                    var refused = Assert.Throws<InvalidOperationException>(() => Run(() => api.DeleteSource(source.Id, CancellationToken.None)));
                    Assert.Equal("The selected X source is active. Stop its encoder before deleting it.", refused.Message);
                }
                // Disposing the client ends the push. Once the source is inactive again, it can be
                // deleted and drops out of the list.
                WaitFor(() => Run(() => api.ListSources(CancellationToken.None)).Single(s => s.Id == source.Id).Active == false, 5);
                Run(() => api.DeleteSource(source.Id, CancellationToken.None));
                Assert.DoesNotContain(Run(() => api.ListSources(CancellationToken.None)), s => s.Id == source.Id);
            }
        }

        [Fact]
        public void Region_RedirectToPlainHttp_IsNotFollowed()
        {
            var host = new XHost();
            var user = SignIn(host);
            using (var api = new XApi())
            {
                api.Bind(host, user);
                // The service's region answer redirects to plain HTTP, and GetRecommendedRegion is
                // expected to refuse it rather than follow it.
                var error = Assert.Throws<InvalidOperationException>(() => Run(() => api.GetRecommendedRegion(CancellationToken.None)));
                Assert.Equal("X returned an invalid region redirect.", error.Message);
            }
        }

        [Fact]
        public void Start_PublishesWhilePushing_AndStopEndsTheBroadcast()
        {
            var (host, user, source, channel) = Output();
            var (auth, args) = Start(host, channel);
            Assert.Null(args.Exception);
            // The ingest URL is RTMPS, and both the URL and the key are written into the channel
            // XML.
            Assert.StartsWith("rtmps://127.0.0.1:", args.RtmpUrl);
            Assert.Contains("rtmpUrl=\"" + args.RtmpUrl + "\"", args.Channel.ToXml());
            Assert.Contains("streamName=\"" + args.StreamName + "\"", args.Channel.ToXml());
            var monitor = (LiveMonitor)args.StreamMonitor;
            string id;
            using (Push(args.RtmpUrl, args.StreamName))
            {
                // The monitor starts after the push is open, and the service has up to 20 seconds
                // to report the broadcast as live.
                monitor.Start();
                WaitFor(() => monitor.BroadcastStatusText == "Live on X", 20);
                var data = (JObject)Call(HttpMethod.Get, "2/broadcasts?broadcast.fields=id,source_id,state", host.GetAuthAccountDetails("xlive", user).AccessToken)["data"]
                    .Single(b => (string)b["source_id"] == source.Id);
                id = (string)data["id"];
                Assert.Equal(("RUNNING", "Test title"), ((string)Broadcast(host, user, id)["data"]["state"], (string)Broadcast(host, user, id)["data"]["title"]));
                // Stops in the order OnBeforeStreamStop, monitor Stop, OnAfterStreamStop. The
                // broadcast then has up to 20 seconds to reach ENDED.
                auth.OnBeforeStreamStop(args);
                ((IStreamStat)monitor).Stop();
                auth.OnAfterStreamStop(args);
            }
            WaitFor(() => (string)Broadcast(host, user, id)["data"]["state"] == "ENDED", 20);
        }

        [Fact]
        public void BroadcastEndedOnX_StopsTheStream()
        {
            var (host, user, source, channel) = Output();
            var (auth, args) = Start(host, channel);
            var monitor = (LiveMonitor)args.StreamMonitor;
            using (Push(args.RtmpUrl, args.StreamName))
            {
                monitor.Start();
                WaitFor(() => monitor.BroadcastStatusText == "Live on X", 20);
                var token = host.GetAuthAccountDetails("xlive", user).AccessToken;
                var id = (string)Call(HttpMethod.Get, "2/broadcasts?broadcast.fields=id,source_id", token)["data"].Single(b => (string)b["source_id"] == source.Id)["id"];
                // Ends the broadcast directly on the service, outside the plug-in, so the monitor
                // has to notice it.
                Call(HttpMethod.Put, "2/users/" + user + "/broadcasts/" + id + "/state", token, "{\"state\":\"END\"}");
                bool stop = false;
                // CheckStreamStatus is polled until it sets stop. The runtime then holds the
                // ended-on-X error.
                WaitFor(() => { monitor.CheckStreamStatus(out stop); return stop; }, 20);
                Assert.Equal("The broadcast ended on X. This output has stopped.", monitor.Runtime.Error);
                // The runtime is kept before OnAfterStreamStop so its cleanup state can still be
                // polled afterwards.
                var runtime = monitor.Runtime;
                auth.OnAfterStreamStop(args);
                // An ended broadcast is terminal: cleanup only clears the journal.
                WaitFor(() => runtime.CleanupError == null && !runtime.IsLive, 10);
            }
        }

        [Fact]
        public void Start_AskEveryTime_ShowsStreamInfoFirst_AndItsCancelCancels()
        {
            var (host, _, _, channel) = Output(askEveryTime: true);
            string shown = null;
            // Queued before Start because the dialog shows during GetRtmp. Cancelling it must set
            // Cancel with no exception and no monitor.
            Ui.WhenShown<StreamInfoDialog>(d => { shown = d.Text; ((Button)d.CancelButton).PerformClick(); });
            var (_, args) = Start(host, channel);
            Assert.True(args.Cancel);
            Assert.Null(args.Exception);
            Assert.Null(args.StreamMonitor);
            Assert.Equal("X Live stream information", shown);
        }

        [Theory]
        [InlineData("bwtest", "Start X Live normally to create a broadcast. Bandwidth tests and export operations cannot start X broadcasts.")]
        [InlineData("hevc", "X Live accepts H.264 video only. Choose an H.264 encoder.")]
        public void Start_IsRefused(string why, string message)
        {
            var host = new XHost();
            // The hevc case swaps in the HEVC encoder key only. The bwtest case keeps x264 and
            // marks a bandwidth test, and each refusal arrives in args.Exception.
            var channel = new Channel { VCodec = why == "hevc" ? Channel.NVENCHevcEncoderKey : Channel.X264EncoderKey, ACodec = "libw7aac", ABitRate = "128000", MaxBitrate = "4000k" };
            var auth = new Auth(new ChannelProps { Host = host, Channel = channel });
            var args = new StartStreamArgs { Channel = channel, xsplitbwtest = why == "bwtest" };
            Assert.False(auth.GetRtmp(args));
            Assert.Equal(message, args.Exception.Message);
        }

        [Fact]
        public void InterruptedCreate_IsReconciled_AndTheLeftoverBroadcastDeleted()
        {
            var (host, user, source, channel) = Output();
            var account = channel.GetRtmpConfig("xlive_account_ref");
            // The journal is keyed by the output's account ref and the user, the same pair the
            // runtime below is given.
            var store = new LiveStore(account, user);
            // The create reached X, the reply did not reach the program.
            store.Save(new LiveJournal { UserId = user, SourceId = source.Id, Pending = "create", AttemptStartedMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 1000 });
            var token = host.GetAuthAccountDetails("xlive", user).AccessToken;
            // Creates the broadcast by hand for that source, so a leftover exists for Prepare to
            // find.
            var id = (string)Call(HttpMethod.Post, "2/users/" + user + "/broadcasts", token, "{\"source_id\":\"" + source.Id + "\",\"region\":\"eu-west-1\"}")["broadcast"]["id"];
            var runtime = new LiveRuntime(host, user, account, BroadcastSettings.Load(channel), channel.GetRtmpConfig("xlive_source_selection"));
            // Prepare is expected to find and delete the leftover, after which the service answers
            // 404 for it, and to clear Pending and BroadcastId from the journal.
            Run(() => runtime.Prepare(CancellationToken.None));
            runtime.Dispose();
            Assert.Equal(404, (int)Broadcast(host, user, id)["status"]);
            var journal = store.Load();
            Assert.Null(journal.Pending);
            Assert.Null(journal.BroadcastId);
        }

        [Fact]
        public void Prepare_RetriesTransientReadFailures()
        {
            var (host, user, _, channel) = Output();
            var runtime = new LiveRuntime(host, user, channel.GetRtmpConfig("xlive_account_ref"), BroadcastSettings.Load(channel), channel.GetRtmpConfig("xlive_source_selection"));
            // Wraps the private request delegate: calls one and two throw LiveApiException(503),
            // and later calls go to the real delegate.
            var field = typeof(LiveRuntime).GetField("request", BindingFlags.NonPublic | BindingFlags.Instance);
            var real = (Func<HttpMethod, string, JObject, CancellationToken, Task<JObject>>)field.GetValue(runtime);
            int failures = 0;
            field.SetValue(runtime, (Func<HttpMethod, string, JObject, CancellationToken, Task<JObject>>)((m, p, b, ct) =>
                ++failures <= 2 ? throw new LiveApiException(503) : real(m, p, b, ct)));
            Run(() => runtime.Prepare(CancellationToken.None));
            runtime.Dispose();
            // failures counts every call, so 3 means that Prepare made two failing calls and one
            // passing call in all.
            Assert.Equal(3, failures);
            Assert.StartsWith("rtmps://", runtime.Url);
        }

        [Fact]
        public void Describe_RedactsSecretsAddressesAndIds()
        {
            // The last argument is a value to hide wherever it appears. In the expected text, the
            // id after broadcasts/ becomes {broadcast}, the query is dropped and the numeric user
            // id stays; the key, URL, token and bearer values and the long parameter are replaced.
            var text = ApiDiagnostics.Describe("PUT", "users/123/broadcasts/1abc/state?x=1",
                "{\"title\":\"Bad\",\"errors\":[{\"detail\":\"key s3cr3t at rtmps://h/x token=abc bearer qwe\",\"parameter\":\"ABCDEFGHIJKLMNOPQRSTUVWXYZ\"}]}", "s3cr3t");
            Assert.Equal("PUT users/123/broadcasts/{broadcast}/state: title=Bad; detail=key [redacted] at [url redacted] token=[redacted] bearer [redacted]; [value redacted]", text);
        }

        [Fact]
        public void EncoderPolicy_CapsAFollowedMixer_AndRefusesWhatXDoesNotTake()
        {
            var channel = new Channel { VCodec = Channel.X264EncoderKey, ACodec = "libw7aac", ABitRate = "96000", MaxBitrate = "6000k" };
            // A null result means no error. After SetFollowIntent, the 2560x1440 mixer at 120
            // leaves the channel at 1920x1080 with Framerate and Frametime both 166667.
            Assert.Null(EncoderPolicy.ApplyOutputCap(channel, 2560, 1440, 120, true, true));
            EncoderPolicy.SetFollowIntent(channel, true, true);
            Assert.Equal((1920, 1080, "166667", "166667"), (channel.VideoWidth, channel.VideoHeight, channel.Framerate, channel.Frametime));
            Assert.True(EncoderPolicy.FollowsResolution(channel) && EncoderPolicy.FollowsFrameRate(channel));
            Assert.Null(EncoderPolicy.Validate(channel, 2560, 1440, 120));
            channel.MaxBitrate = "15000k";
            // Zero mixer values isolate the bitrate check: 15000k is over the 12000 Kbps limit,
            // while 6000k passes.
            Assert.Equal("X Live accepts video bitrates up to 12000 Kbps. Choose a lower bitrate.", EncoderPolicy.Validate(channel, 0, 0, 0));
            channel.MaxBitrate = "6000k"; channel.ABitRate = "160000";
            // 160000 bps is not one of the 64, 96 or 128 Kbps AAC rates.
            Assert.Equal("X Live accepts AAC audio at 64, 96 or 128 Kbps.", EncoderPolicy.Validate(channel, 0, 0, 0));
            // A zero mixer size while following the resolution makes ApplyOutputCap return a
            // message instead of null.
            Assert.Equal("X Live could not read the mixer resolution. Set an output resolution of up to 1920x1080.",
                EncoderPolicy.ApplyOutputCap(channel, 0, 0, 30, true, false));
        }

        [Fact]
        public void StreamInfo_OverLongTitle_IsRefused()
        {
            // 281 characters is one over the 280 limit, so Serialize throws.
            var error = Assert.Throws<InvalidOperationException>(() => new BroadcastSettings { Title = new string('t', 281) }.Serialize());
            Assert.Equal("Enter a broadcast title of up to 280 characters.", error.Message);
        }
    }
}
