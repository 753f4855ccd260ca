/*
 * Integration tests for the YouTube Live output and its pre-stream dialog, run against the
 * accounts and API services whose base URLs come from YOUTUBE_ACCOUNTS and YOUTUBE_API. Helpers
 * sign in once, cache the tokens in static fields, seed broadcasts and streams through the API,
 * and then let frmYouTubeLive and StreamPopup2 run against a TestHost that answers host calls.
 * Each test then reads the broadcast, stream and video back from the API, or reads the dialog's
 * JSLog, to check what the add-in sent. The static constructor sets LISTLIVEAGEDAYS before any
 * test builds a dialog, which the list-filter tests depend on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using BriviRa.Xsplit.AddinFramework;
using XSplit.ControlLibrary;
using Xunit;
using YouTubeLive;

namespace Tests
{
    public class YouTubeLiveTests
    {
        static YouTubeLiveTests()
        {
            // Broadcasts older than 30 days are left out of the dialog's list.
            Environment.SetEnvironmentVariable("LISTLIVEAGEDAYS", "30");
        }

        /// <summary>
        /// Base URL for the authorization and token endpoints; a null variable makes every sign-in
        /// URL relative and fail.
        /// </summary>
        static readonly string Accounts = Environment.GetEnvironmentVariable("YOUTUBE_ACCOUNTS");
        static readonly string Api = Environment.GetEnvironmentVariable("YOUTUBE_API");
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// Cached for the whole test run, so tests share one sign-in; accessToken is written only
        /// by NewSignIn.
        /// </summary>
        static string refreshToken, accessToken;

        /// <summary>
        /// Signs in to the stand-in as a browser would and keeps the tokens.
        /// </summary>
        static string SignInDirect() => refreshToken ?? (refreshToken = NewSignIn());

        /// <summary>
        /// Runs the authorization-code flow: it reads the code from the redirect, trades it for
        /// tokens, stores the access token and returns a refresh token that is not cached.
        /// </summary>
        static string NewSignIn()
        {
            // The redirect target is never contacted, because redirects are turned off below and
            // only its Location header is read.
            var request = (HttpWebRequest)WebRequest.Create(Accounts + "/auth?redirect_uri=http://127.0.0.1:9/");
            request.AllowAutoRedirect = false;
            string code;
            using (var response = request.GetResponse())
                code = Regex.Match(response.Headers["Location"], "code=(\\w+)").Groups[1].Value;
            using (var web = new WebClient())
            {
                web.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                var token = Json.Deserialize<Dictionary<string, object>>(web.UploadString(Accounts + "/token", "grant_type=authorization_code&code=" + code));
                accessToken = (string)token["access_token"];
                return (string)token["refresh_token"];
            }
        }

        /// <summary>
        /// Sends an authorized request to the API and returns the parsed JSON object; SignInDirect
        /// runs first so accessToken is set.
        /// </summary>
        static Dictionary<string, object> Call(string method, string path, object body)
        {
            SignInDirect();
            using (var web = new WebClient())
            {
                web.Headers["Authorization"] = "Bearer " + accessToken;
                // A null body means a GET, whatever method is passed; otherwise the body is
                // serialized to JSON and uploaded with the given method.
                return Json.Deserialize<Dictionary<string, object>>(body == null ? web.DownloadString(Api + path) : web.UploadString(Api + path, method, Json.Serialize(body)));
            }
        }

        /// <summary>
        /// The first item that the stand-in lists at the path.
        /// </summary>
        static object Item(string path) => ((ArrayList)Call("GET", path, null)["items"])[0];

        /// <summary>
        /// The value at a dotted path of deserialized JSON.
        /// </summary>
        static object At(object json, string path) => path.Split('.').Aggregate(json, (o, key) => ((Dictionary<string, object>)o)[key]);

        /// <summary>
        /// Formats a UTC time offset by whole or fractional days as ISO 8601 with a Z suffix; for
        /// example, -1 gives the same UTC time yesterday.
        /// </summary>
        static string Iso(double daysFromNow) => DateTime.UtcNow.AddDays(daysFromNow).ToString("yyyy-MM-ddTHH:mm:ssZ");

        /// <summary>
        /// A broadcast on the stand-in; bound to a new stream published streamDays from now when given.
        /// </summary>
        static string Broadcast(string title, double publishedDays, double? scheduledDays = null, double? streamDays = null, Action<string> withKey = null)
        {
            // scheduledStartTime is sent as null when no scheduled offset is given, which the list
            // tests use to make unscheduled broadcasts.
            var id = (string)Call("POST", "/liveBroadcasts?part=snippet", new
            {
                snippet = new { title, publishedAt = Iso(publishedDays), scheduledStartTime = scheduledDays.HasValue ? Iso(scheduledDays.Value) : null },
            })["id"];
            if (streamDays.HasValue)
            {
                // The stream's publishedAt is set separately from the broadcast's, so a broadcast
                // can be old while its stream is recent.
                var stream = Call("POST", "/liveStreams?part=snippet,cdn", new { snippet = new { title, publishedAt = Iso(streamDays.Value) } });
                Call("POST", "/liveBroadcasts/bind?id=" + id + "&streamId=" + stream["id"], new { });
                // Passes the new stream's cdn.ingestionInfo.streamName to the caller, so tests can
                // compare or push to that key.
                withKey?.Invoke((string)((Dictionary<string, object>)((Dictionary<string, object>)stream["cdn"])["ingestionInfo"])["streamName"]);
            }
            return id;
        }

        /// <summary>
        /// The host's side of the dialog: the mixer area, an empty language file, the file picker's
        /// answer and a main form.
        /// </summary>
        static TestHost Host(string pickedFile = null)
        {
            // One form per host, handed out for every getmainform call.
            var main = new Form { Text = "Host" };
            // Any function not matched below gets null, and a null pickedFile makes getfile answer
            // null as well.
            return new TestHost
            {
                Answer = (function, args) =>
                    function == "GetMixerRect" ? new Rectangle(0, 0, 1280, 720)
                    : function == "getlanguage" ? "{}"
                    : function == "getfile" ? pickedFile
                    : function == "getmainform" ? (object)main : null,
            };
        }

        /// <summary>
        /// The refresh token goes in Channel.Password when signedIn is true; false leaves it null,
        /// which the add-in treats as signed out.
        /// </summary>
        static frmYouTubeLive Output(TestHost host = null, bool signedIn = true) => new frmYouTubeLive(new ChannelPropsArgs
        {
            AddinHost = host ?? Host(),
            Channel = new Channel { ServiceName = "YouTubeLive", RtmpUrl = "rtmp://127.0.0.1/live2", StreamName = "key-1", Password = signedIn ? SignInDirect() : null },
        });

        /// <summary>
        /// The dialog as the page sees it after its first load; disposed when the action ends.
        /// </summary>
        static void Popup(frmYouTubeLive output, Action<StreamPopup2, StartStreamArgs> action)
        {
            // The first argument is a fresh temp file path from Path.GetTempFileName.
            using (var popup = new StreamPopup2(Path.GetTempFileName(), output))
            {
                var args = new StartStreamArgs { Channel = output.Channel };
                // After Init, the loop pumps Windows messages until popup.firstLoadEnd turns
                // false, and only then runs the action.
                popup.Init(args);
                while (popup.firstLoadEnd) Application.DoEvents();
                action(popup, args);
            }
        }

        /// <summary>
        /// Finds the first log line with the show-prestream-dialog prefix and returns its
        /// liveEvents array; First throws if the dialog never logged it.
        /// </summary>
        static Dictionary<string, object>[] Events(string log)
        {
            var line = log.Split('\n').First(l => l.StartsWith("show-prestream-dialog: "));
            // 23 is the length of "show-prestream-dialog: ", so only the JSON payload is parsed.
            var p = Json.Deserialize<Dictionary<string, object>>(line.Substring(23));
            return ((System.Collections.ArrayList)p["liveEvents"]).Cast<Dictionary<string, object>>().ToArray();
        }

        [Fact]
        public void SignIn_ThroughBrowserStandIn_ThenSignOut()
        {
            var output = Output(signedIn: false);
            // Starts with no refresh token, so SignIn must obtain one itself.
            Assert.True(output.oauth.SignIn());
            Assert.True(output.oauth.IsSignedIn);
            Assert.Contains("Gaming", output.oauth.YTCategories.Keys);
            output.oauth.SignOut();
            Assert.False(output.oauth.IsSignedIn);
        }

        [Fact]
        public void Start_NewEvent_CreatesABroadcastBoundToANewStream_AndStreamsToIt()
        {
            var thumbnail = Path.GetTempFileName();
            File.WriteAllBytes(thumbnail, new byte[] { 1, 2, 3 });
            var output = Output();
            // The page's answer asks for a new event, with tags "a,b" (comma escaped as %2C),
            // category 17, low latency, SRT ingestion and the thumbnail path escaped.
            Ui.WhenShown<StreamPopup2>(p => p.SendJSCall("start-broadcast id=new&title=Launch&tags=a%2Cb&category=17&privacy=unlisted"
                + "&latencyPreference=low&ingestionType=srt&thumbnailFilePath=" + Uri.EscapeDataString(thumbnail)));
            var args = new StartStreamArgs { Channel = output.Channel };

            Assert.True(output.oauth.GetRtmp(args));

            // After a successful start, Channel.StreamInfo holds JSON whose Id is the created
            // broadcast's id.
            var id = (string)Json.Deserialize<Dictionary<string, object>>(output.Channel.StreamInfo)["Id"];
            var broadcast = Item("/liveBroadcasts?part=snippet,status,contentDetails&id=" + id);
            Assert.Equal("Launch", At(broadcast, "snippet.title"));
            Assert.Equal("unlisted", At(broadcast, "status.privacyStatus"));
            Assert.Equal("low", At(broadcast, "contentDetails.latencyPreference"));
            var stream = Item("/liveStreams?part=cdn&id=" + At(broadcast, "contentDetails.boundStreamId"));
            Assert.Equal("srt", At(stream, "cdn.ingestionType"));
            // The output's address and key must be exactly the bound stream's ingestion address
            // and stream name.
            Assert.Equal(At(stream, "cdn.ingestionInfo.ingestionAddress"), args.RtmpUrl);
            Assert.Equal(At(stream, "cdn.ingestionInfo.streamName"), args.StreamName);
            Assert.Equal("https://www.youtube.com/watch?v=" + id, args.ShareLink);
            var video = Item("/videos?part=snippet&id=" + id);
            Assert.Equal(new[] { "a", "b" }, ((ArrayList)At(video, "snippet.tags")).Cast<string>());
            Assert.Equal("17", At(video, "snippet.categoryId"));
            // The uploaded thumbnail is fetched from the video's default thumbnail URL and must
            // match the three bytes written.
            using (var web = new WebClient())
                Assert.Equal(new byte[] { 1, 2, 3 }, web.DownloadData((string)At(video, "snippet.thumbnails.default.url")));
        }

        [Fact]
        public void Start_ExistingBroadcast_IsUpdatedAndItsStreamUsed()
        {
            var output = Output();
            string key = null;
            // Published yesterday, scheduled two days ahead, with a stream bound and its key
            // captured for the check on StreamName.
            var upcoming = Broadcast("Upcoming show", -1, scheduledDays: 2, streamDays: -1, withKey: k => key = k);
            string log = null;
            Ui.WhenShown<StreamPopup2>(p =>
            {
                log = p.JSLog;
                // useBackupServer=true is why the expected RtmpUrl below is
                // backupIngestionAddress, and saveAsDefault is expected to persist in StreamInfo.
                p.SendJSCall("start-broadcast id=" + upcoming + "&title=My%20show&category=20&privacy=unlisted&useBackupServer=true&streamInfoMode=saveAsDefault");
            });
            var args = new StartStreamArgs { Channel = output.Channel };

            Assert.True(output.oauth.GetRtmp(args));

            // The log must list the "new" entry, the seeded broadcast, and category 20 titled
            // Gaming.
            Assert.Contains("\"id\":\"new\"", log);
            Assert.Contains("\"id\":\"" + upcoming + "\"", log);
            Assert.Contains("{\"id\":20,\"title\":\"Gaming\"}", log);
            var broadcast = Item("/liveBroadcasts?part=snippet,status,contentDetails&id=" + upcoming);
            Assert.Equal("My show", At(broadcast, "snippet.title"));
            Assert.Equal("unlisted", At(broadcast, "status.privacyStatus"));
            var stream = Item("/liveStreams?part=cdn&id=" + At(broadcast, "contentDetails.boundStreamId"));
            Assert.Equal(key, args.StreamName);
            Assert.Equal(At(stream, "cdn.ingestionInfo.backupIngestionAddress"), args.RtmpUrl);
            var info = Json.Deserialize<Dictionary<string, object>>(output.Channel.StreamInfo);
            Assert.Equal(upcoming, info["Id"]);
            Assert.Equal("saveAsDefault", info["streamInfoMode"]);
        }

        [Fact]
        public void SetStreamInfo_EditsTheSavedAnswer_WithoutChangingYouTube()
        {
            var saved = Broadcast("Show A", -1, scheduledDays: 1);
            var output = Output();
            // A saved answer for an existing broadcast; its Title differs from the broadcast's so
            // the test can see which one the dialog shows.
            output.Channel.StreamInfo = Json.Serialize(new { Id = saved, Title = "Saved title", streamInfoMode = "saveAsDefault" });
            string log = null;
            Ui.WhenShown<StreamPopup2>(p =>
            {
                log = p.JSLog;
                p.SendJSCall("start-broadcast id=new&title=Next&streamInfoMode=askEveryTime");
            });

            // Clicking Set Stream Info opens the dialog in editchannel mode; the answer replaces
            // StreamInfo but must not touch the broadcast on YouTube.
            Ui.Click(Ui.Find<Button>(output, "btnSetStreamInfo"));

            Assert.Contains("\"mode\":\"editchannel\"", log);
            // Titles in liveEvents are URL-escaped; the saved title, not the broadcast's "Show A",
            // must be shown for that id.
            Assert.Equal("Saved title", Uri.UnescapeDataString((string)Events(log).Single(e => (string)e["id"] == saved)["title"]));
            var info = Json.Deserialize<Dictionary<string, object>>(output.Channel.StreamInfo);
            Assert.Equal("new", info["Id"]);
            Assert.Equal("askEveryTime", info["streamInfoMode"]);
            Assert.Equal("Show A", At(Item("/liveBroadcasts?part=snippet&id=" + saved), "snippet.title"));
        }

        [Fact]
        public void Start_SavedAnswerWithMissingThumbnail_RefusedBeforeYouTubeChanges()
        {
            var saved = Broadcast("Show B", -1, scheduledDays: 1);
            var output = Output();
            // A random GUID file name in the temp folder, so the thumbnail path points to no
            // existing file.
            output.Channel.StreamInfo = Json.Serialize(new { Id = saved, Title = "Changed", ThumbnailFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png"), streamInfoMode = "saveAsDefault" });
            var args = new StartStreamArgs { Channel = output.Channel };

            // With saveAsDefault, no dialog is expected; the start fails on the missing file
            // before any update is sent, so the title stays "Show B".
            Assert.False(output.oauth.GetRtmp(args));

            Assert.Equal("The file does not exist.", args.Exception.Message);
            Assert.Equal("Show B", At(Item("/liveBroadcasts?part=snippet&id=" + saved), "snippet.title"));
        }

        [Fact]
        public void Start_CloseDialog_CancelsTheStart()
        {
            var output = Output();
            // Closing the dialog must set Cancel and leave both the address and the saved
            // StreamInfo unset.
            Ui.WhenShown<StreamPopup2>(p => p.SendJSCall("close-dialog"));
            var args = new StartStreamArgs { Channel = output.Channel };

            Assert.False(output.oauth.GetRtmp(args));
            Assert.True(args.Cancel);
            Assert.Null(args.RtmpUrl);
            Assert.Null(output.Channel.StreamInfo);
        }

        [Fact]
        public void Start_NotSignedIn_RefusedWithMessage()
        {
            var output = Output(signedIn: false);
            var args = new StartStreamArgs { Channel = output.Channel };

            Assert.False(output.oauth.GetRtmp(args));
            // Being signed out is reported as a ShowMessageException, not a silent failure.
            Assert.IsType<BriviRa.StreamingSdk.ShowMessageException>(args.Exception);
            Assert.Null(args.RtmpUrl);
        }

        [Fact]
        public void Start_RevokedSignIn_RefusedWithMessageBeforeTheDialog()
        {
            var host = Host();
            var output = Output(host, signedIn: false);
            // A separate sign-in, so revoking it leaves the cached refreshToken used by other
            // tests untouched.
            output.Channel.Password = NewSignIn();
            using (var web = new WebClient())
                web.UploadValues(Accounts + "/revoke?token=" + output.Channel.Password, new NameValueCollection());
            var args = new StartStreamArgs { Channel = output.Channel };

            Assert.False(output.oauth.GetRtmp(args));
            Assert.Equal("The sign-in has expired or is no longer valid. Please sign in again.", args.Exception.Message);
            // No GetMixerRect call on the host means the refusal came before the dialog was built.
            Assert.DoesNotContain("GetMixerRect", host.Calls);
        }

        [Fact]
        public void Thumbnail_UpTo2MB_IsTakenAndSentToThePage()
        {
            var file = Path.GetTempFileName();
            // 2097152 bytes is exactly 2 × 1024 × 1024, the largest size still accepted.
            File.WriteAllBytes(file, new byte[2097152]);
            Popup(Output(Host(file)), (popup, args) =>
            {
                // The host's getfile answer supplies the picked file, which the dialog must keep
                // and send to the page, escaped.
                popup.SendJSCall("browse-button-clicked");
                Assert.Equal(file, popup.ThumbnailFile);
                Assert.Contains("set-thumbnail-filepath: " + Uri.EscapeDataString(file), popup.JSLog);
            });
        }

        [Fact]
        public void Thumbnail_Over2MB_IsRefusedWithMessage()
        {
            var file = Path.GetTempFileName();
            // One byte over the 2 MB limit.
            File.WriteAllBytes(file, new byte[2097153]);
            string message = null;
            // Records the message box text and closes the box, so the browse call can return.
            Ui.WhenShown<frmMessageBox>(box => { message = box.Controls.Find("message", true)[0].Text; box.Close(); });
            Popup(Output(Host(file)), (popup, args) =>
            {
                popup.SendJSCall("browse-button-clicked");
                Assert.Null(popup.ThumbnailFile);
                Assert.DoesNotContain("set-thumbnail-filepath", popup.JSLog);
            });
            Assert.Equal("The file is bigger than 2 MB.", message);
        }

        [Fact]
        public void BroadcastList_LeavesOutWhatIsOlderThanListLiveAgeDays()
        {
            // With LISTLIVEAGEDAYS at 30, this one is excluded: it was published 50 days ago and
            // scheduled 40 days ago.
            var oldScheduled = Broadcast("old scheduled", -50, scheduledDays: -40);
            // Published 50 days ago but scheduled 20 days ago, so it stays in the list.
            var recentScheduled = Broadcast("recent scheduled", -50, scheduledDays: -20);
            // An old broadcast kept in the list because its stream was published 5 days ago.
            var oldWithNewStream = Broadcast("old, new stream", -40, streamDays: -5);
            // Excluded, because both the broadcast and its stream are 40 days old.
            var oldWithOldStream = Broadcast("old, old stream", -40, streamDays: -40);
            var recentUnscheduled = Broadcast("recent unscheduled", -3);

            Popup(Output(), (popup, args) =>
            {
                var ids = Events(popup.JSLog).Select(e => (string)e["id"]).ToList();
                // The "new" entry always comes first.
                Assert.Equal("new", ids[0]);
                Assert.DoesNotContain(oldScheduled, ids);
                Assert.DoesNotContain(oldWithOldStream, ids);
                Assert.Contains(recentScheduled, ids);
                Assert.Contains(oldWithNewStream, ids);
                Assert.Contains(recentUnscheduled, ids);
                var scheduled = Events(popup.JSLog).Single(e => (string)e["id"] == recentScheduled);
                Assert.True((bool)scheduled["scheduled"]);
                // dateStart begins with the scheduled time converted to local time as yyyy/MM/dd;
                // for -20 days, that is the local date 20 days ago.
                Assert.Equal(DateTime.UtcNow.AddDays(-20).ToLocalTime().ToString("yyyy/MM/dd"), ((string)scheduled["dateStart"]).Substring(0, 10));
            });
        }

        [Fact]
        public void BroadcastList_AddsDefaultWhenSetAndActiveUnscheduled()
        {
            string key = null;
            // Published 400 days ago, far past the 30-day cut, so only its live state can put it
            // in the list.
            var active = Broadcast("on air", -400, streamDays: -400, withKey: k => key = k);
            // Reads the ingestion address of the first listed stream and uses its host and port
            // for the TCP push.
            var ingest = new Uri((string)((Dictionary<string, object>)((Dictionary<string, object>)
                ((System.Collections.ArrayList)Call("GET", "/liveStreams?part=cdn", null)["items"]).Cast<Dictionary<string, object>>().First()["cdn"])["ingestionInfo"])["ingestionAddress"]);
            // A static flag shared by all dialogs; the finally block resets it so other tests see
            // the default.
            frmYouTubeLive.YoutubeListDefaultStream = true;
            try
            {
                // Connects to the ingestion address and writes the stream key as a line, then
                // waits 300 ms before the dialog loads its list.
                using (var push = new TcpClient(ingest.Host, ingest.Port))
                {
                    var w = new StreamWriter(push.GetStream());
                    w.WriteLine(key);
                    w.Flush();
                    System.Threading.Thread.Sleep(300);
                    Popup(Output(), (popup, args) =>
                    {
                        var events = Events(popup.JSLog);
                        // With the flag set, a "Default broadcast" entry comes right after "new".
                        Assert.Equal("Default broadcast", Uri.UnescapeDataString((string)events[1]["title"]));
                        var live = events.Single(e => (string)e["id"] == active);
                        // The live broadcast is listed as unscheduled, with a null dateStart.
                        Assert.False((bool)live["scheduled"]);
                        Assert.Null(live["dateStart"]);
                    });
                }
            }
            finally { frmYouTubeLive.YoutubeListDefaultStream = false; }
        }
    }
}
