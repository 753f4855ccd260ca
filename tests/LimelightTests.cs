/*
 * Tests the plug-in's properties form and its Auth against a TestHost. One test saves a form and
 * reopens it on the saved Channel, then checks the push address, stream name and share message
 * that StreamAuth returns. The other tests build an Auth on a Channel that carries the push
 * address in its extra props, and check the challenge sign-in with a right password, a wrong
 * password and a newer media library. TestHost records the name of each CallFunction2 call in
 * Calls, so the tests can read the sign-in's round trips from that list.
 */
using BriviRa.Xsplit.AddinFramework;
using LimelightNetworks;
using Xunit;

namespace Tests
{
    [Collection("Forms")]
    public class LimelightTests
    {
        /// <summary>
        /// Gives the five text boxes in a fixed order (name, RTMP URL, stream name, username,
        /// password), so a test can set and compare them as one array. The setter reads indexes 0
        /// to 4, so it throws on a shorter array.
        /// </summary>
        class TestProps : Props
        {
            public TestProps(ChannelPropsArgs args) : base(args) { }
            public string[] Fields
            {
                get => new[] { txtName.Text, txtRtmpUrl.Text, txtStreamName.Text, txtUsername.Text, txtPassword.Text };
                set { txtName.Text = value[0]; txtRtmpUrl.Text = value[1]; txtStreamName.Text = value[2]; txtUsername.Text = value[3]; txtPassword.Text = value[4]; }
            }
        }

        [Fact]
        public void Form_SavesPushAddressWhereAuthReadsIt_AndStarts()
        {
            var host = new TestHost();
            var fields = new[] { "Lime", "rtmp://127.0.0.1:1935/live", "stream1", "llnwuser", "llnwpass" };
            Channel channel;
            // The first form's args carry no Channel, and saving the form yields the Channel that
            // the second form is opened on. This shows that the saved values load back into the
            // same boxes.
            using (var form = new TestProps(new ChannelPropsArgs { AddinHost = host }))
            {
                form.Show();
                form.Fields = fields;
                Assert.True(form.ValidateAndSave(false));
                channel = form.Channel;
            }
            Assert.Equal(Props.ServiceName, channel.ServiceName);
            using (var form = new TestProps(new ChannelPropsArgs { AddinHost = host, Channel = channel }))
            {
                form.Show();
                Assert.Equal(fields, form.Fields);
                var args = new StartStreamArgs { Channel = channel, formToBeDisposed = form };
                Assert.True(form.StreamAuth.GetRtmp(args));
                Assert.Equal(("rtmp://127.0.0.1:1935/live", "stream1", form.GetLocalizedText("label1BroadcastShare")), (args.RtmpUrl, args.StreamName, args.ShareLinkNotificationMessage));
            }
        }

        /// <summary>
        /// The push address sits only in the pushFmsUrl attribute of ExtraPropsXml, so a passing
        /// GetRtmp shows that Auth reads it from there. Only the password differs between the
        /// tests.
        /// </summary>
        static (Auth auth, TestHost host) Signed(string password)
        {
            var host = new TestHost();
            var auth = new Auth(host)
            {
                Channel = new Channel
                {
                    ExtraPropsXml = "<extra><params pushFmsUrl=\"rtmp://127.0.0.1:1935/live\"/></extra>",
                    StreamName = "stream1", Username = "llnwuser", Password = password, MaxBitrate = "2500k", BufferSize = "3000k"
                }
            };
            return (auth, host);
        }

        [Fact]
        public void GetRtmp_RightPassword_PassesTheChallengeAndGivesPushAddress()
        {
            var (auth, host) = Signed("llnwpass");
            Assert.True(auth.GetRtmp(out var url, out var key));
            Assert.Equal(("rtmp://127.0.0.1:1935/live", "stream1"), (url, key));
            Assert.Equal(("inline", "1.2"), (auth.Channel.GetRtmpConfig("rtmp_args"), auth.Channel.BufferTime));
            Assert.Equal("rtmp://127.0.0.1:1935/live+stream1", auth.ShareLink);
            // need auth, then the nonce, then the signed connect
            Assert.Equal(new[] { "startbwtest", "stopbwtest", "startbwtest", "stopbwtest", "startbwtest", "stopbwtest" }, host.Calls);
            Assert.Contains("&nonce=", auth.Channel.PreferredRtmpUrl);
            Assert.Contains("?authmod=llnw&user=llnwuser", auth.Channel.PreferredRtmpUrl);
        }

        [Fact]
        public void GetRtmp_WrongPassword_IsRejected()
        {
            var (auth, _) = Signed("wrong");
            Assert.False(auth.GetRtmp(out _, out _));
            // A refused sign-in leaves rtmp_args empty; the passing case sets it to inline.
            Assert.Equal("", auth.Channel.GetRtmpConfig("rtmp_args"));
        }

        [Fact]
        public void CheckRtmp_NewerMediaLibrary_SignsInItself()
        {
            var (auth, host) = Signed("any");
            host.Properties["medialibversion"] = "2.0.2104.1202";
            Assert.True(auth.CheckRtmp());
            Assert.Empty(host.Calls);
            Assert.Equal(("llnwuser", "any"), (auth.Channel.GetRtmpConfig("rtmp_user"), auth.Channel.GetRtmpConfig("rtmp_pwd")));
        }
    }
}
