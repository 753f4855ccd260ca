/*
 * Tests the Vimeo plug-in's Props form, Auth and StreamAuth through a TestHost and Ui.Run, which
 * gives a WinForms context and answers message boxes. The stream info dialog shows during GetRtmp,
 * so each start test queues a WhenPopupShows action before the call, and that action's timer fills
 * in or cancels the dialog. Results are checked against the service through direct Api calls. Each
 * new event gets a Guid-suffixed title so it can be found among events left by earlier runs on the
 * same account.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using BriviRa.Xsplit.AddinFramework;
using BriviRa.Xsplit.AddinFramework.Classes;
using Vimeo;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The Vimeo plug-in as the example host drives it, against the service stand-in (VIMEO_API)
    /// and the browser stand-in (xdg-open on PATH).
    /// </summary>
    [Collection("Forms")]
    public class VimeoTests
    {
        /// <summary>
        /// Each call gives a new TestHost whose getmainform call answers with its own new Form.
        /// Every other function name answers null.
        /// </summary>
        static TestHost Host()
        {
            var mainForm = new Form();
            return new TestHost { Answer = (name, args) => name == "getmainform" ? mainForm : null };
        }

        /// <summary>
        /// A signed-in output whose owner is the given team choice, picked in the form's combo.
        /// </summary>
        static Props SignedIn(TestHost host, string owner = "Vimeo Tester (owner)")
        {
            // The Props signs in only when it has no access token or its owner list is empty, so a
            // token stored by an earlier test is reused. Assert.True fails the test if SignIn does
            // not succeed.
            var props = new Props(new ChannelPropsArgs { AddinHost = host });
            if (!props.Auth.HasAccessToken || Owners(props).Items.Count == 0)
                Assert.True(props.SignIn());
            props.Channel.Name = "Vimeo out";
            // The owner is picked by its displayed text, which must match one of the combo's
            // items, such as those listed in the first test.
            Owners(props).SelectedItem = owner;
            return props;
        }

        /// <summary>
        /// The owner choice is the control kept in the form's field cboStreamChannel.
        /// </summary>
        static ComboBox Owners(Props props) => Ui.Find<ComboBox>(props, "cboStreamChannel");

        /// <summary>
        /// Acts on the stream info dialog once it shows with its events loaded, as a person would.
        /// </summary>
        static void WhenPopupShows(Action<StreamPopup> act) => Ui.WhenShown(act, p => p.firstLoadEnd);

        /// <summary>
        /// Fills the dialog from one value: the event title is eventTitle and the stream title is
        /// eventTitle plus " stream". It also sets the ingest type, encryption and mode, then
        /// presses the accept button so GetRtmp goes on with these values. The mode is AskEveryTime
        /// unless given.
        /// </summary>
        static void Fill(StreamPopup p, string eventTitle, string ingest, bool srtEncrypted = false, StreamInfoMode mode = StreamInfoMode.AskEveryTime)
        {
            p.EventTitle = eventTitle;
            p.StreamTitle = eventTitle + " stream";
            p.IngestionType = ingest;
            p.SrtEncrypted = srtEncrypted;
            p.InfoMode = mode;
            ((Button)p.AcceptButton).PerformClick();
        }

        /// <summary>
        /// Finds the event by title among those GetAllEvents returns. It returns null when none
        /// matches, so a later member access fails with NullReferenceException rather than with an
        /// assertion.
        /// </summary>
        static Api.Event Find(Props props, string title) => props.Auth.GetAllEvents().data.FirstOrDefault(e => e.title == title);

        [Fact]
        public void SignIn_OwnerChoiceListsAccountAndTeams_SignOutClearsIt() => Ui.Run(() =>
        {
            var props = SignedIn(Host());
            // The account comes first, then each team with its role in parentheses.
            Assert.Equal(new[] { "Vimeo Tester (owner)", "Studio B (admin)", "Corner Shop (contributor)" }, Owners(props).Items.Cast<string>());
            Assert.Equal("vimeotester", props.Auth.Username);
            props.SignOut();
            Assert.False(props.Auth.HasAccessToken);
            Assert.Empty(Owners(props).Items);
            // Signing in again at the end leaves a stored token, which SignedIn reuses in later
            // tests.
            Assert.True(props.SignIn());
        });

        [Fact]
        public void SecondAdd_SignInButtonWithTheFirstFormsToken_SignsInAndKeepsTheToken() => Ui.Run(() =>
        {
            SignedIn(Host());
            // The second Props has a different host but finds the token the first Props stored. So
            // its button starts as Sign in, and one click signs in with that token.
            var second = new Props(new ChannelPropsArgs { AddinHost = Host(), ShowWizardOnLoad = true });
            var button = Ui.Find<Button>(second, "btnAuthorize");
            Assert.Equal("Sign in", button.Text);
            Ui.Click(button);
            Assert.Equal("vimeotester", second.Auth.Username);
            Assert.Equal("Sign out", button.Text);
            // A third Props loading the token shows that the click kept the token stored.
            Assert.True(new Props(new ChannelPropsArgs { AddinHost = Host() }).Auth.LoadTokenAsync().GetAwaiter().GetResult());
        });

        [Fact]
        public void Start_AskEveryTime_NewEventOverRtmps_ShareLinkIsClipLink() => Ui.Run(() =>
        {
            var props = SignedIn(Host());
            // A fresh title lets Find locate the event that GetRtmp creates.
            var title = "New " + Guid.NewGuid().ToString("N");
            WhenPopupShows(p => Fill(p, title, "rtmps"));
            var args = new StartStreamArgs { Channel = props.Channel };
            Assert.True(props.StreamAuth.GetRtmp(args));
            var ev = Find(props, title);
            Assert.Equal(ev.rtmps_link, args.RtmpUrl);
            Assert.Equal(ev.stream_key, args.StreamName);
            Assert.Equal(ev.streamable_clip.link, args.ShareLink);
            // The chosen RTMPS link is also written into the channel XML as rtmpUrl.
            Assert.Contains($"rtmpUrl=\"{ev.rtmps_link}\"", props.Channel.ToXml());
        });

        [Fact]
        public void Start_Srt_UrlCarriesStreamIdAndPassphrase_NoDelay() => Ui.Run(() =>
        {
            var props = SignedIn(Host());
            // Sets the delay both on the Channel and in rtmp_delay, so the test can see the SRT
            // start set Channel.Delay back to 0.
            props.Channel.Delay = 10;
            props.Channel.SetRtmpConfig("rtmp_delay", "10");
            var title = "Srt " + Guid.NewGuid().ToString("N");
            WhenPopupShows(p => Fill(p, title, "srt", true));
            var args = new StartStreamArgs { Channel = props.Channel };
            Assert.True(props.StreamAuth.GetRtmp(args));
            var ev = props.Auth.GetAllEvents().data.First(e => e.title == title);
            // For SRT the URL is srt_link with a streamid of the stream key and a passphrase that
            // the encrypted choice makes non-empty, e.g. srt_link?streamid=KEY&passphrase=PASS.
            Assert.Equal($"{ev.srt_link}?streamid={ev.stream_key}&passphrase={ev.srt_passphrase}", args.RtmpUrl);
            Assert.False(string.IsNullOrEmpty(ev.srt_passphrase));
            Assert.Equal("srt", props.Channel.ServiceType);
            Assert.Equal(0, props.Channel.Delay);
        });

        [Fact]
        public void Start_ExistingEvent_ChangedIsUpdated_UnchangedIsOnlyRead() => Ui.Run(() =>
        {
            var props = SignedIn(Host());
            var ownerId = props.Auth.LoadOwnerId();
            // The event is created directly through Api, so the dialog has an existing event to
            // choose.
            var ev = Api.CreateEvent(ownerId, "s", "Old " + Guid.NewGuid().ToString("N"), "anybody", true, true, "rtmps", false);

            // Accepting an existing event unchanged yields its id and a null title from
            // showPrestreamDialog, which means no title change.
            WhenPopupShows(p => { p.EventId = ev.Id; ((Button)p.AcceptButton).PerformClick(); });
            props.Auth.showPrestreamDialog(props.Channel, out _, out var eventTitle, out var eventId, out _, out _, out _, out _);
            Assert.Equal(ev.Id, eventId);
            Assert.Null(eventTitle);

            // Changing the title of the same event makes GetRtmp update the event on the service,
            // and Api.GetEvent reads the new title back.
            WhenPopupShows(p => { p.EventId = ev.Id; p.EventTitle = "Renamed"; ((Button)p.AcceptButton).PerformClick(); });
            Assert.True(props.StreamAuth.GetRtmp(new StartStreamArgs { Channel = props.Channel }));
            Assert.Equal("Renamed", Api.GetEvent(ownerId, ev.Id, "rtmps").title);
        });

        [Fact]
        public void Start_SavedEventDeletedOnTheSite_IsRefusedWithThePluginsMessage_AskEveryTimeThenCreatesANewEvent() => Ui.Run(() =>
        {
            var props = SignedIn(Host());
            var ownerId = props.Auth.LoadOwnerId();
            var ev = Api.CreateEvent(ownerId, "s", "Gone " + Guid.NewGuid().ToString("N"), "anybody", true, true, "rtmps", false);
            // Saves a default that points at the event and then deletes the event on the service,
            // so the saved id no longer exists when the stream starts.
            props.StreamAuth.SetPrestreamParams($"{{\"eventId\":\"{ev.Id}\",\"eventTitle\":\"{ev.title}\",\"streamTitle\":\"s\",\"ingestType\":\"rtmps\",\"streamInfoMode\":\"saveAsDefault\"}}");
            Api.DeleteEvent(ownerId, ev.Id);
            var args = new StartStreamArgs { Channel = props.Channel };
            Assert.False(props.StreamAuth.GetRtmp(args));
            // Only the text before the first '{' is compared, because the localized message has
            // placeholders that are filled in when the error is raised.
            Assert.StartsWith(props.GetLocalizedText("msgCreateEvent_APIError").Split('{')[0], args.Exception.Message);

            // With the mode switched to askEveryTime, the dialog shows with the saved values.
            // Accepting it unchanged gives a stream key that belongs to a new event with the saved
            // title.
            props.StreamAuth.SetPrestreamParams(props.StreamAuth.GetPrestreamParams().Replace("saveAsDefault", "askEveryTime"));
            WhenPopupShows(p => ((Button)p.AcceptButton).PerformClick());
            args = new StartStreamArgs { Channel = props.Channel };
            Assert.True(props.StreamAuth.GetRtmp(args));
            Assert.Equal(Find(props, ev.title).stream_key, args.StreamName);
        });

        [Fact]
        public void Start_CancelInDialog_CancelsTheStart() => Ui.Run(() =>
        {
            var props = SignedIn(Host());
            WhenPopupShows(p => ((Button)p.CancelButton).PerformClick());
            var args = new StartStreamArgs { Channel = props.Channel };
            Assert.False(props.StreamAuth.GetRtmp(args));
            // Cancel in the dialog sets args.Cancel as well as making GetRtmp return false.
            Assert.True(args.Cancel);
        });

        [Fact]
        public void Start_SaveAsDefault_NoDialog_UsesSavedEventOverRtmp() => Ui.Run(() =>
        {
            var props = SignedIn(Host());
            var ev = Api.CreateEvent(props.Auth.LoadOwnerId(), "s", "Saved " + Guid.NewGuid().ToString("N"), "anybody", true, true, "rtmp", false);
            // With saveAsDefault and a saved event id, no dialog is expected, so no WhenPopupShows
            // is queued. The rtmp ingest type selects rtmp_link.
            props.StreamAuth.SetPrestreamParams($"{{\"eventId\":\"{ev.Id}\",\"eventTitle\":\"{ev.title}\",\"streamTitle\":\"s\",\"ingestType\":\"rtmp\",\"streamInfoMode\":\"saveAsDefault\"}}");
            var args = new StartStreamArgs { Channel = props.Channel };
            Assert.True(props.StreamAuth.GetRtmp(args));
            Assert.Equal(ev.rtmp_link, args.RtmpUrl);
            Assert.Equal(ev.stream_key, args.StreamName);
        });

        [Fact]
        public void Start_OwnerWithoutLiveSubscription_IsRefused() => Ui.Run(() =>
        {
            // This team choice is expected to lack a live subscription, and GetRtmp is expected to
            // refuse it with the localized message in args.Exception.
            var props = SignedIn(Host(), "Corner Shop (contributor)");
            var args = new StartStreamArgs { Channel = props.Channel };
            Assert.False(props.StreamAuth.GetRtmp(args));
            Assert.Equal(props.GetLocalizedText("UserHasNoLiveSubscriptionAndRoleCantCreateLive"), args.Exception.Message);
        });

        [Fact]
        public void Stop_EndsTheEventOnlyWhenAutoEndIsSet() => Ui.Run(() =>
        {
            // A private static field holds the auto-end choice. The loop sets it to false and then
            // to true, and the end of the test sets it to null so later tests read it unset.
            var autoEnd = typeof(Auth).GetField("_autoEndLiveEventOnStop", BindingFlags.NonPublic | BindingFlags.Static);
            var props = SignedIn(Host());
            var ownerId = props.Auth.LoadOwnerId();
            foreach (var end in new[] { false, true })
            {
                autoEnd.SetValue(null, end);
                var title = "Stop " + Guid.NewGuid().ToString("N");
                WhenPopupShows(p => Fill(p, title, "rtmps"));
                var args = new StartStreamArgs { Channel = props.Channel };
                Assert.True(props.StreamAuth.GetRtmp(args));
                props.StreamAuth.OnBeforeStreamStop(args);
                // Without auto-end the event stays ready after OnBeforeStreamStop; with auto-end
                // it becomes done.
                Assert.Equal(end ? "done" : "ready", Api.GetAllEvents(ownerId).data.First(e => e.title == title).status);
            }
            autoEnd.SetValue(null, null);
        });

        [Fact]
        public void BandwidthTest_CreatesThrowawayEvent_DeletedAfterwards() => Ui.Run(() =>
        {
            var props = SignedIn(Host());
            var ownerId = props.Auth.LoadOwnerId();
            // A bandwidth-test start creates a throwaway event whose stream key is the returned
            // stream name, and disposing the Props deletes that event.
            var args = new StartStreamArgs { Channel = props.Channel, xsplitbwtest = true };
            Assert.True(props.StreamAuth.GetRtmp(args));
            var ev = Api.GetAllEvents(ownerId).data.First(e => e.stream_key == args.StreamName);
            Assert.StartsWith("XSplit bandwidth test - ", ev.title);
            props.Dispose();
            Assert.DoesNotContain(Api.GetAllEvents(ownerId).data, e => e.Id == ev.Id);
        });

        [Fact]
        public void PrestreamParams_SavedEventShowsTheServiceTitles() => Ui.Run(() =>
        {
            var props = SignedIn(Host());
            var ownerId = props.Auth.LoadOwnerId();
            var ev = Api.CreateEvent(ownerId, "s", "Before", "anybody", true, true, "rtmps", false);
            Assert.True(props.StreamAuth.SetPrestreamParams($"{{\"eventId\":\"{ev.Id}\",\"eventTitle\":\"Before\",\"streamTitle\":\"s\",\"ingestType\":\"rtmps\",\"streamInfoMode\":\"saveAsDefault\"}}"));
            Api.UpdateEvent(ownerId, ev.Id, "s2", "After", true, "rtmps", false);
            // GetPrestreamParams reports the titles the service now holds (After and s2), not the
            // saved ones, together with the saved mode and requiredFields.
            var json = Utils.FromJson<System.Collections.Generic.Dictionary<string, object>>(props.StreamAuth.GetPrestreamParams());
            Assert.Equal("After", json["eventTitle"]);
            Assert.Equal("s2", json["streamTitle"]);
            Assert.Equal("saveAsDefault", json["streamInfoMode"]);
            Assert.Equal("eventTitle,ingestType", json["requiredFields"]);
        });
    }
}
