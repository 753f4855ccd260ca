/*
 * Drives the Kick add-in end to end the way the host would: sign-in, stream start, output limits,
 * viewer monitoring and token refresh, against the service whose base address is in the KICK_API
 * environment variable. The constructor scripts the TestHost so that getmainform gets one shared
 * form and showgrowlnotice or setresolution requests are recorded in notices for the tests to
 * check. SignedIn and Start set up each case, and StandInChannel reads the channel back from the
 * service to confirm what the add-in sent. Api holds the access token statically, so a token won
 * by one test is reused by the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using BriviRa.Xsplit.AddinFramework;
using Kick;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The tests in this collection run one at a time because they share Api's static token and the
    /// one account on the service.
    /// </summary>
    [CollectionDefinition("Kick", DisableParallelization = true)]
    public class KickCollection { }

    /// <summary>
    /// The Kick plug-in as the host drives it, against the service stand-in (one account there).
    /// </summary>
    [Collection("Kick")]
    public class KickTests
    {
        readonly TestHost host = new TestHost();
        /// <summary>
        /// Holds entries as "name: first argument" in call order, so tests can index notices[0] for
        /// the first request.
        /// </summary>
        readonly List<string> notices = new List<string>();
        readonly Form mainForm = new Form();

        public KickTests()
        {
            // These defaults give a 1280 x 720 stage and no live stream; tests raise them when
            // they need the limits to apply.
            host.Properties["resolution"] = "1280,720";
            host.Properties["isstreaming"] = "False";
            // Any host request other than the three named here gets null.
            host.Answer = (name, args) =>
            {
                if (name == "getmainform") return mainForm;
                if (name == "showgrowlnotice" || name == "setresolution") notices.Add(name + ": " + args[0]);
                return null;
            };
        }

        /// <summary>
        /// Builds a Props and signs in through the browser only when Api has no token yet; the
        /// second RefreshAccount reloads the account view after that sign-in.
        /// </summary>
        Props SignedIn()
        {
            var props = new Props(new ChannelPropsArgs { AddinHost = host });
            props.RefreshAccount();
            if (!Api.HasAccessToken)
            {
                props.Auth.ToggleAuthorization(props);
                props.RefreshAccount();
            }
            return props;
        }

        static Dictionary<string, object> StandInChannel()
        {
            using (var web = new WebClient())
            {
                // Uses the token in Api, so this only works after SignedIn; the channel list's
                // first entry is taken as the account's only channel.
                web.Headers[HttpRequestHeader.Authorization] = "Bearer " + Api.AccessTokenInstance.access_token;
                var reply = Utils.FromJson<Dictionary<string, object>>(web.DownloadString(Environment.GetEnvironmentVariable("KICK_API") + "/channels"));
                return (Dictionary<string, object>)((System.Collections.IList)reply["data"])[0];
            }
        }

        /// <summary>
        /// Casting each tag to string fails if the service returns a non-string entry.
        /// </summary>
        static string[] Tags(Dictionary<string, object> channel) => ((System.Collections.IList)channel["custom_tags"]).Cast<string>().ToArray();

        static string StandInTitle() => (string)StandInChannel()["stream_title"];

        /// <summary>
        /// Mirrors the host before streaming. When GetRtmp returns false, RtmpUrl is set to null so
        /// that a refused start can be asserted as null. streamInfo is JSON carrying title,
        /// categoryId, tags and streamInfoMode.
        /// </summary>
        StartStreamArgs Start(Props props, string streamInfo, bool suppress = false)
        {
            props.Channel.Name = "Kick 1";
            props.Channel.StreamInfo = streamInfo;
            var args = new StartStreamArgs { Channel = props.Channel, SuppressPrestreamDialog = suppress };
            args.RtmpUrl = props.Auth.GetRtmp(args) ? args.RtmpUrl : null;
            return args;
        }

        [Fact]
        public void SignIn_ThroughBrowser_ShowsChannel_SecondOutputReusesIt_SignOutRevokes()
        {
            var props = SignedIn();
            Assert.Equal("Signed in as kickstreamer", Ui.Find<Label>(props, "_account").Text);
            Assert.Equal("kickstreamer", props.Channel.StreamChannel);
            Assert.StartsWith("rtmp://127.0.0.1:", props.Channel.RtmpUrl);

            // Clearing the in-memory token first means the second output must find the account
            // without it.
            var second = new Props(new ChannelPropsArgs { AddinHost = host, ShowWizardOnLoad = true });
            Api.ClearAccessToken();
            second.Channel.Name = "Kick 2";
            second.Show();
            Assert.Equal("Signed in as kickstreamer", Ui.Find<Label>(second, "_account").Text);
            Assert.True(second.ValidateAndSave(false));
            // The second output reuses the first one's RTMP address and key but keeps its own
            // name.
            Assert.Equal((props.Channel.RtmpUrl, props.Channel.StreamName, "Kick 2"), (second.Channel.RtmpUrl, second.Channel.StreamName, second.Channel.Name));

            // The old token is kept so it can be set back after sign-out, which proves the service
            // revoked it: token info reports Unauthorized and a forced refresh fails.
            var token = Api.AccessTokenInstance;
            second.Auth.ToggleAuthorization(second);
            Assert.False(Api.HasAccessToken);
            Api.SetAccessToken(token.access_token, token.refresh_token, null, null, null);
            Assert.Equal("Unauthorized", Api.GetTokenInfo(false).ErrorMessage);
            Assert.False(Api.RefreshAccessTokenAsNeeded(out _, true));
        }

        [Fact]
        public void Start_AskEveryTime_DialogPatchesChannel_ThenStopEnablesMenu()
        {
            var props = SignedIn();
            // The handler is registered before Start because the dialog opens inside GetRtmp.
            Ui.WhenShown<StreamPopup>(popup =>
            {
                Ui.Find<TextBox>(popup, "_title").Text = "Evening run";
                // Searching "chat" and picking the first result should give the "Just Chatting"
                // category asserted below.
                Ui.Find<TextBox>(popup, "_categorySearch").Text = "chat";
                Ui.Find<Button>(popup, "_searchButton").PerformClick();
                Ui.Find<ListBox>(popup, "_categories").SelectedIndex = 0;
                Ui.Find<TextBox>(popup, "_tags").Text = "speedrun, chill";
                popup.AcceptButton.PerformClick();
            });
            var args = Start(props, "{\"title\":\"old\",\"streamInfoMode\":\"askEveryTime\"}");

            var channel = StandInChannel();
            Assert.Equal("Evening run", channel["stream_title"]);
            Assert.Equal("Just Chatting", ((Dictionary<string, object>)channel["category"])["name"]);
            Assert.Equal(new[] { "speedrun", "chill" }, Tags(channel));
            var stream = (Dictionary<string, object>)channel["stream"];
            // The address and key handed to the host match the channel's stream fields and are
            // also written into the channel's XML.
            Assert.Equal((stream["url"], stream["key"]), (args.RtmpUrl, args.StreamName));
            Assert.Contains($"rtmpUrl=\"{stream["url"]}\"", props.Channel.ToXml());
            Assert.Contains($"streamName=\"{stream["key"]}\"", props.Channel.ToXml());
            Assert.True(props.Auth.CheckRtmp());
            Assert.Equal("https://kick.com/kickstreamer", props.Auth.ShareLink);

            props.Auth.OnBeforeStreamStop(args);
            Assert.Contains("enable-mainmenu", host.Calls);
        }

        [Fact]
        public void Start_DialogCancelled_CancelsStart()
        {
            var props = SignedIn();
            // Cancelling the dialog makes GetRtmp set Cancel and return false, so no address is
            // given.
            Ui.WhenShown<StreamPopup>(popup => popup.CancelButton.PerformClick());
            var args = Start(props, "{\"streamInfoMode\":\"askEveryTime\"}");
            Assert.True(args.Cancel);
            Assert.Null(args.RtmpUrl);
        }

        [Fact]
        public void Start_UpdateRejected_ShowsMessageAndCancels()
        {
            var props = SignedIn();
            string message = null;
            Ui.WhenShown<StreamPopup>(popup => popup.AcceptButton.PerformClick());
            Ui.WhenShown<XSplit.ControlLibrary.frmMessageBox>(box =>
            {
                message = Ui.Find<Label>(box, "message").Text;
                box.CancelButton.PerformClick();
            });
            // Category 999 is unknown to the service, so the update is refused. The error dialog
            // shows the service's message and the start is cancelled.
            var args = Start(props, "{\"title\":\"x\",\"categoryId\":\"999\",\"streamInfoMode\":\"askEveryTime\"}");
            Assert.True(args.Cancel);
            Assert.Null(args.RtmpUrl);
            Assert.Contains("category not found", message);
        }

        [Fact]
        public void Start_StoredModes_PatchOnlyWhenSaved_WithTagsCleaned()
        {
            var props = SignedIn();
            // Tags are cleaned before sending: "my tag" is cut to "my", "#x" is dropped and "ok"
            // is kept, giving "my,ok".
            Assert.NotNull(Start(props, "{\"title\":\"Saved\",\"categoryId\":\"12\",\"streamInfoMode\":\"saveAsDefault\",\"tags\":[\"my tag\",\"#x\",\"ok\"]}").RtmpUrl);
            Assert.Equal(("Saved", "my,ok"), (StandInTitle(), string.Join(",", Tags(StandInChannel()))));

            // Neither the do-not-save mode nor a suppressed dialog sends anything, so the title
            // stays "Saved".
            Assert.NotNull(Start(props, "{\"title\":\"Not sent\",\"streamInfoMode\":\"askEveryTimeButDoNotSave\"}").RtmpUrl);
            Assert.NotNull(Start(props, "{\"title\":\"Not sent\",\"streamInfoMode\":\"askEveryTime\"}", suppress: true).RtmpUrl);
            Assert.Equal("Saved", StandInTitle());
            Assert.Contains("askEveryTimeButDoNotSave", Start(props, "{\"streamInfoMode\":\"askEveryTimeButDoNotSave\"}").Channel.StreamInfo);

            // With saveAsDefault the stored values are sent even when the dialog is suppressed.
            Assert.NotNull(Start(props, "{\"title\":\"Quiet\",\"streamInfoMode\":\"saveAsDefault\"}", suppress: true).RtmpUrl);
            Assert.Equal("Quiet", StandInTitle());
        }

        [Fact]
        public void Start_OutputAboveLimits_IsLoweredWithNotices()
        {
            var props = SignedIn();
            // The channel uses its own output size here, so 2560 x 1440 is lowered to 1920 x 1080
            // and 12000k to 8000k, with one notice for each in that order.
            props.Channel.DontUseDefaultMixerResolution = true;
            props.Channel.VideoWidth = 2560;
            props.Channel.VideoHeight = 1440;
            props.Channel.MaxBitrate = "12000k";
            Start(props, "{\"streamInfoMode\":\"askEveryTimeButDoNotSave\"}");
            Assert.Equal((1920, 1080, "8000k"), (props.Channel.VideoWidth, props.Channel.VideoHeight, props.Channel.MaxBitrate));
            Assert.Equal(2, notices.Count);
            Assert.Contains("2560 x 1440", notices[0]);
            Assert.Contains("12000k", notices[1]);
        }

        [Fact]
        public void Start_StageAboveLimit_ResizesStageWhenIdle_ElseOutput()
        {
            var props = SignedIn();
            // A 3840 x 2160 stage with no live stream makes the add-in ask the host to set the
            // stage to 1920,1080.
            host.Properties["resolution"] = "3840,2160";
            Start(props, "{\"streamInfoMode\":\"askEveryTimeButDoNotSave\"}");
            Assert.Equal("setresolution: 1920,1080", notices[0]);

            // Once the host reports streaming, the stage is left alone and the output is lowered
            // to 1920 x 1080 instead.
            host.Properties["isstreaming"] = "True";
            Start(props, "{\"streamInfoMode\":\"askEveryTimeButDoNotSave\"}");
            Assert.Equal((1920, 1080), (props.Channel.VideoWidth, props.Channel.VideoHeight));
            Assert.Contains("1920 x 1080", notices.Last());
        }

        [Fact]
        public void Viewers_WhilePushing_MonitorShowsStandInCount()
        {
            var props = SignedIn();
            var monitor = props.CreateStreamMonitor(props.Channel.Name);
            var ingest = new Uri(props.Channel.RtmpUrl);
            using (var push = new TcpClient(ingest.Host, ingest.Port))
            {
                // Sends the stream key followed by a newline over a plain TCP connection to the
                // ingest address, which makes the channel live on the service.
                var key = System.Text.Encoding.ASCII.GetBytes(props.Channel.StreamName + "\n");
                push.GetStream().Write(key, 0, key.Length);
                Thread.Sleep(300);
                monitor.Start();
                // Polls up to 50 times at 100 ms, about five seconds, for the monitor to see a
                // viewer.
                for (int i = 0; i < 50 && monitor.Viewers < 1; i++) Thread.Sleep(100);
                monitor.Stop();
                Assert.True(monitor.Viewers >= 1);
            }
            Thread.Sleep(300);
            // After the connection closes, GetViewerCount gives -1 for a channel that is no longer
            // live.
            Assert.Equal(-1, props.Auth.GetViewerCount());
        }

        [Fact]
        public void RejectedToken_IsRefreshed_AndTheCallRetried()
        {
            var props = SignedIn();
            var refresh = Api.AccessTokenInstance.refresh_token;
            // Keeps the valid refresh token but sets an access token that the service rejects;
            // GetChannels still succeeds, so the token was refreshed and the call repeated.
            Api.SetAccessToken("rejected", refresh, null, null, null);
            Assert.Equal("kickstreamer", props.Auth.GetChannels().Keys.Single());
            Assert.NotEqual("rejected", Api.AccessTokenInstance.access_token);

            // A stored token that the service rejects is refreshed on load, and the new one stored.
            props.SetProfileData(props.ProfileId2, "access_token", "rejected");
            // Clearing the in-memory token makes the next Props load the stored, rejected token
            // from profile data.
            Api.ClearAccessToken();
            var next = new Props(new ChannelPropsArgs { AddinHost = host });
            next.Auth.LoadTokenInfoAsNeeded(out bool succeeded, out _);
            Assert.True(succeeded);
            Assert.NotEqual("rejected", next.GetProfileData<string>(next.ProfileId2, "access_token"));
        }
    }
}
