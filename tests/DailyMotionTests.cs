using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Web.Script.Serialization;
using BriviRa.StreamingSdk;
using BriviRa.Xsplit.AddinFramework.Classes;
using System.Windows.Forms;
using BriviRa.Xsplit.AddinFramework;
using DailyMotion;
using DailyMotion.ApiBase;
using XSplit.ControlLibrary;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The Dailymotion output as the host drives it, against the service stand-in.
    /// </summary>
    public class DailyMotionTests
    {
        /// <summary>
        /// Plain http on port 443 unless STANDIN is set, so every test here needs a service
        /// listening there.
        /// </summary>
        static readonly string Standin = Environment.GetEnvironmentVariable("STANDIN") ?? "http://127.0.0.1:443";

        /// <summary>
        /// Runs once before the first test in this class. DAILYMOTION_API and DAILYMOTION_WWW
        /// values already set are left as they are.
        /// </summary>
        static DailyMotionTests()
        {
            if (Environment.GetEnvironmentVariable("DAILYMOTION_API") == null)
                Environment.SetEnvironmentVariable("DAILYMOTION_API", Standin + "/dailymotion/api");
            if (Environment.GetEnvironmentVariable("DAILYMOTION_WWW") == null)
                Environment.SetEnvironmentVariable("DAILYMOTION_WWW", Standin + "/dailymotion/www");
            // Climbs from the test binary's folder to the one holding BroadcastOutputs.slnx. If no
            // parent has it, GetDirectoryName reaches null and Path.Combine throws.
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "BroadcastOutputs.slnx")))
                root = Path.GetDirectoryName(root);
            Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "stubs", "browser") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        /// <summary>
        /// WebClient turns any non-success status into a WebException, which the sign-out test uses
        /// to read the 401.
        /// </summary>
        static string Get(string path)
        {
            using (var web = new WebClient())
                return web.DownloadString(Standin + path);
        }

        /// <summary>
        /// A fresh account, signed in to the stand-in's site, so that the sign-in page picks it.
        /// </summary>
        static string SiteUser(bool canCreateLive = true)
        {
            // Eight hex digits of a new GUID make each account name distinct between tests and
            // runs.
            var user = "dm" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // can_create_live sets whether the account may create live videos. A test calls this
            // path again with false to change an existing user.
            Get("/dailymotion/admin/login?username=" + user + "&can_create_live=" + (canCreateLive ? "true" : "false"));
            return user;
        }

        /// <summary>
        /// Answers host calls by name: getmainform gives a Form made once per Host call,
        /// GetMixerRect a 1280x720 rectangle, getlanguage an empty JSON object, and any other name
        /// null.
        /// </summary>
        static TestHost Host()
        {
            var main = new Form();
            var host = new TestHost();
            host.Answer = (name, args) => name == "getmainform" ? main
                : name == "GetMixerRect" ? (object)new System.Drawing.Rectangle(0, 0, 1280, 720)
                : name == "getlanguage" ? "{}" : null;
            return host;
        }

        /// <summary>
        /// DoEvents lets messages posted during loading run before the test goes on.
        /// </summary>
        static frmDailyMotion Open(TestHost host, Channel channel, bool wizard = false)
        {
            // With wizard true and a null channel, this is the add path that opens the setup
            // wizard during loading.
            var form = new frmDailyMotion(new ChannelPropsArgs { AddinHost = host, Channel = channel, ShowWizardOnLoad = wizard });
            form.Show();
            Application.DoEvents();
            return form;
        }

        /// <summary>
        /// The same label signs in when signed out and signs out when signed in.
        /// </summary>
        static void ToggleSignIn(frmDailyMotion form) => Ui.Click(Ui.Find<Label>(form, "lblAuthorize"));

        /// <summary>
        /// Presses OK; the messages shown on the way.
        /// </summary>
        static string OkMessage(frmDailyMotion form)
        {
            // Only messages from this OK press count; null means OK went through with no message
            // shown.
            Ui.Messages.Clear();
            Ui.Find<Button>(form, "btnOK").PerformClick();
            return Ui.Messages.LastOrDefault();
        }

        [Fact]
        public void SignIn_ShowsAccount_OkSavesDisplayName_SignOutRevokes()
        {
            // The account is logged in on the service before the form's sign-in flow runs, so the
            // flow picks this user.
            var user = SiteUser();
            Ui.Run(() =>
            {
                var channel = new Channel { Name = "Dailymotion 1" };
                var form = Open(Host(), channel);
                ToggleSignIn(form);
                Assert.Equal(user, Ui.Find<TextBox>(form, "txtUsername").Text);
                Assert.Null(OkMessage(form));
                // A successful OK names the output after the signed-in account.
                Assert.Equal("Dailymotion - " + user, channel.DisplayName);

                // The token is kept before signing out so the service can be asked about it
                // afterwards. A 401 shows the sign-out revoked it on the service, not only in the
                // form.
                var token = form.oauth.AccessTokenJson.access_token;
                ToggleSignIn(form);
                Assert.Equal("Authorize", Ui.Find<Label>(form, "lblAuthorize").Text);
                var e = Assert.Throws<WebException>(() => Get("/dailymotion/api/user/me?access_token=" + token));
                Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)e.Response).StatusCode);
            });
        }

        [Fact]
        public void AddWizard_CancelCancelsTheAdd_OkOpensTheForm_EditModeFromButton()
        {
            Ui.Run(() =>
            {
                // Cancelling the wizard while adding makes Open throw
                // ChannelPropsCanceledException.
                Ui.WhenShown<AutoSetup>(w => w.CancelButton.PerformClick());
                Assert.Throws<ChannelPropsCanceledException>(() => Open(Host(), null, wizard: true));

                // Accepting the wizard in add mode must leave the form with a new Channel.
                Ui.WhenShown<AutoSetup>(w => { Assert.Equal(AutoSetup.AUTOSETUP_MODE_ADD, w.Mode); ((Button)w.AcceptButton).PerformClick(); });
                var form = Open(Host(), null, wizard: true);
                Assert.NotNull(form.Channel);

                byte mode = 99;
                Ui.WhenShown<AutoSetup>(w => { mode = w.Mode; ((Button)w.AcceptButton).PerformClick(); });
                // Opened from the button on an existing form, the wizard is expected in edit mode.
                Ui.Find<Button>(form, "btnSetupWizard").PerformClick();
                Assert.Equal(AutoSetup.AUTOSETUP_MODE_EDIT, mode);
            });
        }

        [Fact]
        public void ServerCombo_ListsAutoAndIngests_ChoiceSavedAndShownOnEdit()
        {
            SiteUser();
            Ui.Run(() =>
            {
                var channel = new Channel { Name = "Dailymotion 1" };
                var form = Open(Host(), channel);
                ToggleSignIn(form);
                // Items are pairs of a shown name and an ingest address. Auto comes first, and the
                // Europe entry points at an RTMP server on the local machine.
                var combo = Ui.Find<ComboBoxPing>(form, "cboIngestWithPing");
                var items = combo.Items.Cast<KeyValuePair<string, string>>().ToList();
                Assert.Equal("Auto", items[0].Key);
                var europe = items.Single(i => i.Key == "Europe");
                Assert.StartsWith("rtmp://127.0.0.1:", europe.Value);

                combo.SelectedIndex = items.IndexOf(europe);
                Assert.Null(OkMessage(form));
                // The chosen address is saved as PreferredRtmpUrl. A new form on the same channel
                // must select the Europe entry again from that address.
                Assert.Equal(europe.Value, channel.PreferredRtmpUrl);

                var edit = Open(Host(), channel);
                Assert.Equal("Europe", Ui.Find<ComboBoxPing>(edit, "cboIngestWithPing").Text);
            });
        }

        [Fact]
        public void AccountThatMayNotCreateLive_IsRefusedAtOk()
        {
            var user = SiteUser();
            Ui.Run(() =>
            {
                var channel = new Channel { Name = "Dailymotion 1" };
                var form = Open(Host(), channel);
                ToggleSignIn(form);
                Assert.Null(OkMessage(form));

                // Logs the same account in again with live creation refused, so the saved sign-in
                // now belongs to an account that may not create live videos.
                Get("/dailymotion/admin/login?username=" + user + "&can_create_live=false");
                var edit = Open(Host(), channel);
                // OK on the edit form must show the refusal and leave DialogResult other than OK.
                Assert.Equal("You are not allowed to create live streams.", OkMessage(edit));
                Assert.NotEqual(DialogResult.OK, edit.DialogResult);
            });
        }

        [Fact]
        public void EncodingDialog_KeyIntervalTwo_ResetPutsBufferAtMaxBitrateTimesMultiplier()
        {
            Ui.Run(() =>
            {
                // Buffer 1000k and key interval 5 are values that Reset is expected to overwrite.
                var form = Open(Host(), new Channel { Name = "Dailymotion 1", MaxBitrate = "3000k", BufferSize = "1000k", KeyInt = "5" });
                decimal keyint = 0, buffer = 0;
                // The Dailymotion form must use the VecOverridableDefaults dialog. Reset is
                // expected to set the key interval to 2 and the buffer to 3000, the 3000k max
                // bitrate times a multiplier of one. Cancel then closes the dialog.
                Ui.WhenShown<VideoEncodingConfig>(vec =>
                {
                    Assert.IsType<VecOverridableDefaults>(vec);
                    vec.btnReset.PerformClick();
                    keyint = vec.numKeyint.Value;
                    buffer = vec.numBuffer.Value;
                    vec.btnCancel.PerformClick();
                });
                Ui.Find<Button>(form, "btnConfigure").PerformClick();
                Assert.Equal(2, keyint);
                Assert.Equal(3000, buffer);
            });
        }

        [Fact]
        public void ExpiredAccessToken_IsRefreshedOnTheNextCall()
        {
            SiteUser();
            Ui.Run(() =>
            {
                var form = Open(Host(), new Channel { Name = "Dailymotion 1" });
                ToggleSignIn(form);
                var token = form.oauth.AccessTokenJson.access_token;
                // Tells the service to treat the current access token as expired.
                Get("/dailymotion/admin/expire?access_token=" + token);

                // ToList forces the listing to run. The call must refresh to a new token and
                // retry, keeping the saved sign-in.
                Assert.NotNull(form.oauth.GetAllLiveVideos().ToList());
                Assert.NotEqual(token, form.oauth.AccessTokenJson.access_token);
                Assert.True(form.oauth.HasSavedAuthorization);
            });
        }

        [Fact]
        public void ExpiredAccessToken_WithRefusedRefresh_SignsOutAndRethrows()
        {
            SiteUser();
            Ui.Run(() =>
            {
                var form = Open(Host(), new Channel { Name = "Dailymotion 1" });
                ToggleSignIn(form);
                // Replaces the refresh token with one the service refuses.
                form.oauth.AccessTokenJson.refresh_token = "not-a-refresh-token";
                Get("/dailymotion/admin/expire?access_token=" + form.oauth.AccessTokenJson.access_token);

                // With the refresh refused, the call must throw the expiry error code and drop the
                // saved sign-in.
                var e = Assert.Throws<DMApiException>(() => form.oauth.GetAllLiveVideos().ToList());
                Assert.Equal(ErrorCode.AccessTokenExpired, e.ErrorResponse.error.code);
                Assert.False(form.oauth.HasSavedAuthorization);
            });
        }

        [Fact]
        public void FailedCodeExchange_LeavesSignedOut_StartLoadsTheSavedSignIn()
        {
            Ui.Run(() =>
            {
                var channel = new Channel { Name = "Dailymotion 1" };
                // A failed code exchange gives null and clears the saved sign-in. The later start
                // must load the sign-in again; it is cancelled only because the popup answer
                // closes the dialog.
                var form = SignedIn(Host(), channel);
                Assert.Null(form.oauth.ExchangeOAuthCodeToToken("not-a-code"));
                Assert.False(form.oauth.HasSavedAuthorization);
                Assert.True(Start(form, channel, "close-dialog", out _).Cancel);
                Assert.True(form.oauth.HasSavedAuthorization);
            });
        }

        [Fact]
        public void ResponseHelper_ErrorReplies()
        {
            // IsNullOrUnsuccessful reports an error reply as unsuccessful through a DMApiException
            // that carries the reply's message. The test expects the exception's code to be
            // ParameterMissingOrInvalid, not the reply's AccessTokenExpired.
            var failed = new Response { error = new DMError { code = ErrorCode.AccessTokenExpired, message = "expired" } };
            Assert.True(failed.IsNullOrUnsuccessful(out var e));
            var dm = Assert.IsType<DMApiException>(e);
            Assert.Equal(ErrorCode.ParameterMissingOrInvalid, dm.ErrorResponse.error.code);
            Assert.Equal("expired", dm.Message);
            // A null reply counts as unsuccessful with a NullReferenceException as the out value,
            // and a reply with no error counts as successful.
            Assert.True(((IResponse)null).IsNullOrUnsuccessful(out e));
            Assert.IsType<NullReferenceException>(e);
            Assert.False(new Response().IsNullOrUnsuccessful(out e));
        }

        /// <summary>
        /// Logs a fresh account in on the service, then opens the form and signs it in.
        /// </summary>
        static frmDailyMotion SignedIn(TestHost host, Channel channel)
        {
            SiteUser();
            var form = Open(host, channel);
            ToggleSignIn(form);
            return form;
        }

        /// <summary>
        /// The host's start: GetRtmp, answering the stream-info popup with pageAnswer (if given) as a person
        /// would through the page; the page's log is kept in pageLog.
        /// </summary>
        static StartStreamArgs Start(frmDailyMotion form, Channel channel, string pageAnswer, out string pageLog, bool bandwidthTest = false)
        {
            // The popup handler is registered before GetRtmp because the popup opens during that
            // call. log stays null when no popup was answered, which lets callers check that it
            // was skipped.
            string log = null;
            if (pageAnswer != null)
                Ui.WhenShown<StreamPopup>(p => { log = p.JSLog; p.SendJSCall(pageAnswer); });
            var args = new StartStreamArgs { Channel = channel, xsplitbwtest = bandwidthTest };
            // GetRtmp is evaluated first, so it always runs. SaveChannelChanges stays true only
            // when GetRtmp also returns true.
            args.SaveChannelChanges = form.StreamAuth.GetRtmp(args) && args.SaveChannelChanges;
            pageLog = log;
            return args;
        }

        static Dictionary<string, object> PageDialog(string pageLog)
        {
            // Exactly one log line must start with "show-prestream-dialog: ". The 23 characters of
            // that prefix are cut off and the rest is parsed as JSON.
            var line = pageLog.Split('\n').Single(l => l.StartsWith("show-prestream-dialog: "));
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(line.Substring(23));
        }

        static List<Dictionary<string, object>> MyVideos(frmDailyMotion form)
        {
            // Asks the service for the account's videos with the form's current token; the reply's
            // list field holds them.
            var json = Get("/dailymotion/api/me/videos?fields=id,title,channel,private,published,url&access_token=" + form.oauth.AccessTokenJson.access_token);
            return ((System.Collections.ArrayList)new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json)["list"]).Cast<Dictionary<string, object>>().ToList();
        }

        [Fact]
        public void StartAskingEveryTime_CreatesTheLiveVideoFromThePopup_AndKeepsItForNextStart()
        {
            Ui.Run(() =>
            {
                var channel = new Channel
                {
                    Name = "Dailymotion 1", ServiceName = "DailyMotion", VCodec = Channel.X264EncoderKey, MaxBitrate = "2500k", BufferSize = "2500k", Framerate = "333333",
                    KeyInt = "2", Preset = "veryfast", ACodec = "aac", ABitRate = "128000", AudioFormat = "44100/2"
                };
                var form = SignedIn(Host(), channel);
                // The page answer is in query form, so First+show arrives as "First show". It asks
                // for a new video in the news category with auto-record off and the popup shown on
                // every start.
                var args = Start(form, channel, "start-broadcast id=new&title=First+show&category=news&liveAutoRecord=false&streamInfoMode=askEveryTime", out var log);
                Assert.False(args.Cancel);

                // The dialog sent to the page must list "new" first, labelled New live video, and
                // offer the news category.
                var dialog = PageDialog(log);
                var rows = ((System.Collections.ArrayList)dialog["liveEvents"]).Cast<Dictionary<string, object>>().ToList();
                Assert.Equal("new", rows[0]["id"]);
                Assert.Equal("New live video", rows[0]["liveEvent"]);
                Assert.Contains(((System.Collections.ArrayList)dialog["categories"]).Cast<Dictionary<string, object>>(), c => (string)c["id"] == "news");

                var video = MyVideos(form).Single();
                Assert.Equal("First show", video["title"]);
                Assert.Equal("news", video["channel"]);
                // The start must fill in the local ingest address and a stream key of the video id
                // followed by ?auth=. The address must appear in the channel XML, the share link
                // must be the video URL, and the host is asked to save the channel.
                Assert.StartsWith("rtmp://127.0.0.1:", channel.RtmpUrl);
                Assert.StartsWith(video["id"] + "?auth=", channel.StreamName);
                Assert.Contains("rtmpUrl=\"" + channel.RtmpUrl + "\"", channel.ToXml());
                Assert.Equal(video["url"], form.oauth.ShareLink);
                Assert.True(args.SaveChannelChanges);

                // The next start must offer the created video's id to the page. Closing the popup
                // then must not create a second video.
                Start(form, channel, "close-dialog", out log);
                Assert.Contains("\"id\":\"" + video["id"] + "\"", log);
                Assert.Single(MyVideos(form));
            });
        }

        [Fact]
        public void ClosingThePopup_CancelsTheStart_AndCreatesNothing()
        {
            Ui.Run(() =>
            {
                var channel = new Channel { Name = "Dailymotion 1" };
                var form = SignedIn(Host(), channel);
                var args = Start(form, channel, "close-dialog", out _);
                Assert.True(args.Cancel);
                Assert.Empty(MyVideos(form));
            });
        }

        [Fact]
        public void StartWithSavedStreamInfo_UpdatesTheSavedVideoWithoutPopup()
        {
            Ui.Run(() =>
            {
                var channel = new Channel { Name = "Dailymotion 1" };
                var form = SignedIn(Host(), channel);
                Start(form, channel, "start-broadcast id=new&title=Saved&category=music&streamInfoMode=saveAsDefault", out _);
                var id = MyVideos(form).Single()["id"];

                // Changes the title inside the saved JSON. With saveAsDefault the next start must
                // skip the popup (log stays null) and update the same video.
                channel.StreamInfo = channel.StreamInfo.Replace("\"Saved\"", "\"Saved 2\"");
                Start(form, channel, null, out var log);
                Assert.Null(log);
                var video = MyVideos(form).Single();
                Assert.Equal(id, video["id"]);
                Assert.Equal("Saved 2", video["title"]);
            });
        }

        [Fact]
        public void SetStreamInfoButton_OpensThePopupInEditMode_AndSavesItsAnswer()
        {
            Ui.Run(() =>
            {
                var channel = new Channel { Name = "Dailymotion 1" };
                var form = SignedIn(Host(), channel);
                string log = null;
                Ui.WhenShown<StreamPopup>(p => { log = p.JSLog; p.SendJSCall("start-broadcast id=new&title=Edited&category=sport&streamInfoMode=saveAsDefault"); });
                Ui.Find<Button>(form, "btnSetStreamInfo").PerformClick();
                // The button must open the popup in editchannel mode and keep the page's answer as
                // the prestream parameters.
                Assert.Equal("editchannel", PageDialog(log)["mode"]);

                var saved = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(form.StreamAuth.GetPrestreamParams());
                Assert.Equal("Edited", saved["Title"]);
                Assert.Equal("sport", saved["Category"]);
                Assert.Equal("new", saved["Id"]);
                Assert.Equal("saveAsDefault", saved["streamInfoMode"]);
            });
        }

        [Fact]
        public void PrestreamParams_SetStoresThem_GetGivesThemBack()
        {
            Ui.Run(() =>
            {
                var channel = new Channel { Name = "Dailymotion 1" };
                var form = Open(Host(), channel);
                // RequiredFields comes back as "title" although the JSON that was set has no such
                // field.
                Assert.True(form.StreamAuth.SetPrestreamParams("{\"Title\":\"T\",\"Id\":\"new\",\"Category\":\"tech\",\"AutoRecord\":true,\"streamInfoMode\":\"saveAsDefault\"}"));
                var p = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(form.StreamAuth.GetPrestreamParams());
                Assert.Equal(new object[] { "T", "new", "tech", true, "saveAsDefault", "title" },
                    new[] { p["Title"], p["Id"], p["Category"], p["AutoRecord"], p["streamInfoMode"], p["RequiredFields"] });
            });
        }

        [Fact]
        public void Viewers_FollowTheAudienceWhilePushing()
        {
            Ui.Run(() =>
            {
                var channel = new Channel { Name = "Dailymotion 1" };
                var form = SignedIn(Host(), channel);
                Start(form, channel, "start-broadcast id=new&title=Live&category=news&streamInfoMode=askEveryTime", out _);
                var monitor = form.CreateStreamMonitor(channel.Name);
                // Connecting to the ingest port and sending the stream key and a newline makes the
                // service treat the stream as live.
                using (var push = new TcpClient("127.0.0.1", new Uri(channel.RtmpUrl).Port))
                {
                    var key = System.Text.Encoding.ASCII.GetBytes(channel.StreamName + "\n");
                    push.GetStream().Write(key, 0, key.Length);
                    // Gives the service time to register the push before the two share-link
                    // requests, each expected to count one viewer.
                    Thread.Sleep(300);
                    Get(new Uri(form.oauth.ShareLink).PathAndQuery);
                    Get(new Uri(form.oauth.ShareLink).PathAndQuery);
                    monitor.Start();
                    // Polls up to 100 times at 50 ms, about five seconds, for the monitor to read
                    // 2 viewers.
                    for (int i = 0; i < 100 && monitor.Viewers != 2; i++) Thread.Sleep(50);
                    monitor.Stop();
                }
                Assert.Equal(2, monitor.Viewers);
                Assert.Equal(2, monitor.TotalViewers);
            });
        }

        [Fact]
        public void AdBreak_WithoutLicence_ReadsNoLicenseAndAsksForNoAd()
        {
            Ui.Run(() =>
            {
                var host = Host();
                var channel = new Channel { Name = "Dailymotion 1" };
                var form = Open(host, channel);
                // Without a licence, ShowAds must return false, record the reason in PropAdsStatus
                // and never make the host's inputbox call.
                Assert.True(form.SupportsAds);
                var monitor = (BriviRa.StreamingSdk.StreamMonitor)form.CreateStreamMonitor(channel.Name);
                ushort length = 0;
                Assert.False(form.StreamAuth.ShowAds(channel, ref length, monitor));
                Assert.Equal("Ad failed: No XSplit license", monitor.GetProperty("PropAdsStatus"));
                Assert.DoesNotContain("inputbox", host.Calls);
            });
        }

        [Fact]
        public void DeleteVideos_DeletesTheSelected_WithProgress_StopAfterTheCurrentOne()
        {
            Ui.Run(() =>
            {
                var form = SignedIn(Host(), new Channel { Name = "Dailymotion 1" });
                // Three live videos are created directly through the API, so the delete dialog
                // lists three.
                for (int i = 0; i < 3; i++)
                    form.oauth.CreateLiveVideo("v" + i, "news", null, false, true, false);
                var progress = new List<string>();
                var reboundOffTheUiThread = false;
                Ui.WhenShown<DeleteVideos>(d =>
                {
                    var list = Ui.Find<ListBox>(d, "videos");
                    var label = Ui.Find<Label>(d, "lblProgress");
                    var delete = Ui.Find<Button>(d, "btnDeleteSelected");
                    Assert.Equal(3, list.Items.Count);
                    // Flags any rebinding of the list from a thread other than the one that owns
                    // it.
                    list.DataSourceChanged += (s, e) => reboundOffTheUiThread |= list.InvokeRequired;
                    // Each non-empty progress text is recorded. At "1/3" the stop button is
                    // pressed, so only the deletion in progress finishes.
                    label.TextChanged += (s, e) =>
                    {
                        if (label.Text.Length > 0) progress.Add(label.Text);
                        if (label.Text == "1/3") Ui.Find<Button>(d, "btnStopDeleting").PerformClick();
                    };
                    // shown is the expected total of progress texts after each pass, and 3 - shown
                    // is the number of videos left. Pass one selects all three and stops after
                    // one, leaving 2. Pass two deletes the remaining two ("1/2", "2/2"), leaving
                    // none. Each pass pumps messages up to 200 times at 20 ms until that count is
                    // reached and the delete button is visible again.
                    foreach (var shown in new[] { 1, 3 })
                    {
                        for (int i = 0; i < list.Items.Count; i++) list.SetSelected(i, true);
                        delete.PerformClick();
                        for (int i = 0; i < 200 && (progress.Count < shown || !delete.Visible); i++) { Application.DoEvents(); Thread.Sleep(20); }
                        Assert.Equal(3 - shown, list.Items.Count);
                    }
                    d.Close();
                });
                var button = Ui.Find<Button>(form, "btnDeleteVideos");
                // PerformClick does nothing unless the button can be selected, which needs it
                // visible, so it is made visible first.
                button.Visible = true;
                button.PerformClick();
                Assert.Equal(new[] { "1/3", "1/2", "2/2" }, progress);
                Assert.Empty(MyVideos(form));
                Assert.False(reboundOffTheUiThread);
            });
        }

        [Fact]
        public void BandwidthTest_CreatesPrivateUnpublishedVideo_WithoutShareLink()
        {
            Ui.Run(() =>
            {
                var channel = new Channel { Name = "Dailymotion 1" };
                var form = SignedIn(Host(), channel);
                // A bandwidth test must skip the popup and create one private, unpublished video
                // titled with the bandwidth-test prefix. It must return the ingest address in
                // args.RtmpUrl and leave no share link.
                var args = Start(form, channel, null, out var log, bandwidthTest: true);
                Assert.Null(log);
                var video = MyVideos(form).Single();
                Assert.StartsWith("XSplit bandwidth test - ", (string)video["title"]);
                Assert.Equal(true, video["private"]);
                Assert.Equal(false, video["published"]);
                Assert.Equal(channel.RtmpUrl, args.RtmpUrl);
                Assert.Null(form.oauth.ShareLink);
            });
        }

        [Fact]
        public void Popup_ListsNewFirst_SkipsVideosWithoutPublishAddress_ChosenVideoKeepsOwnValues()
        {
            Ui.Run(() =>
            {
                var form = Open(Host(), new Channel { Name = "Dailymotion 1" });
                var videos = new[]
                {
                    new Video { id = "a", title = "A", channel = "news", live_publish_url = "rtmp://h/app/a" },
                    new Video { id = "b", title = "B", channel = "news" },
                    new Video { id = "c", title = "C", channel = "news", live_publish_url = "rtmp://h/app/c" },
                };
                // The popup is built directly from three videos, one of which (b) has no
                // live_publish_url. Id c is the chosen video, with the popup's own title and
                // auto-record and an empty category.
                var popup = new StreamPopup(form, videos) { Id = "c", Title = "Mine", Category = "", AutoRecord = true };
                popup.Init();
                var rows = ((System.Collections.ArrayList)PageDialog(popup.JSLog)["liveEvents"]).Cast<Dictionary<string, object>>().ToList();
                // The rows are new first, with default category videogames, then a and c; b is
                // left out. The chosen row c takes the popup's title and auto-record, and keeps
                // news because Category is empty. Row a keeps its own title with auto-record off.
                Assert.Equal(new[] { "new", "a", "c" }, rows.Select(r => r["id"]));
                Assert.Equal("videogames", rows[0]["category"]);
                Assert.Equal(new object[] { "Mine", "news", true }, new[] { rows[2]["title"], rows[2]["category"], rows[2]["liveAutoRecord"] });
                Assert.Equal(new object[] { "A", false }, new[] { rows[1]["title"], rows[1]["liveAutoRecord"] });
            });
        }

        [Fact]
        public void StreamInfoModeHelper_StoredModeFirst_ElseLegacyFlag()
        {
            // Only the exact text "saveAsDefault" counts as a stored mode. "SaveAsDefault" gives
            // AskEveryTime even with the flag set, while null text falls back to the flag and
            // gives SaveAsDefault.
            Assert.Equal(StreamInfoMode.SaveAsDefault, StreamInfoModeHelper.Resolve("saveAsDefault", false));
            Assert.Equal(StreamInfoMode.AskEveryTime, StreamInfoModeHelper.Resolve("SaveAsDefault", true));
            Assert.Equal(StreamInfoMode.SaveAsDefault, StreamInfoModeHelper.Resolve(null, true));
        }

        [Fact]
        public void SetViewerCount_TotalCountsOnlyRises()
        {
            // Viewers is the last count (20) and MaxViewers the highest (20). TotalViewers adds
            // only rises: 10, then +5 to 15, nothing for the drop to 12, then +8 to 20, giving 23.
            var form = new frmDailyMotion();
            var monitor = (DailyMotion.StreamMonitor)form.CreateStreamMonitor("x");
            foreach (var n in new[] { 10, 15, 12, 20 })
                monitor.SetViewerCount(n);
            Assert.Equal(new[] { 20, 20, 23 }, new[] { monitor.Viewers, monitor.MaxViewers, monitor.TotalViewers });
        }
    }
}
