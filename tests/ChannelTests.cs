/*
 * Tests Channel, the output description, with no form involved. Channels are built in code and
 * rendered with ToXml, and EngineXml parses that XML so the tests can read the channel element and
 * the encoder strings derived from the fields. Other tests cover the settings helpers, which store
 * and read extra RTMP settings and Speex parameters and map codec names to keys. The rest cover
 * copying between channels, building a channel from a query string and writing the extra
 * per-stream video list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using BriviRa.Xsplit.AddinFramework;
using Xunit;

namespace Tests
{
    public class ChannelTests
    {
        /// <summary>
        /// The base x264 output used by most tests. The frame time 333333 is what the query test
        /// below maps vfps=30 to, so the encoder strings further down are derived at 30 frames per
        /// second.
        /// </summary>
        static Channel X264Channel() => new Channel
        {
            Name = "Out 1", ServiceName = "Custom", RtmpUrl = "rtmp://127.0.0.1/live", StreamName = "key1",
            VCodec = Channel.X264EncoderKey, MaxBitrate = "3000k", BufferSize = "3000k", Framerate = "333333",
            KeyInt = "2", Preset = "veryfast", ACodec = "aac", ABitRate = "128000", AudioFormat = "44100/2"
        };

        /// <summary>
        /// Parses the text from ToXml and returns its root element when that element is named
        /// channel, else null.
        /// </summary>
        static XmlNode EngineXml(Channel c)
        {
            var xd = new XmlDocument();
            xd.LoadXml(c.ToXml());
            return xd.SelectSingleNode("channel");
        }

        [Fact]
        public void ToXml_X264_WritesChannelAndCodecString()
        {
            var xn = EngineXml(X264Channel());
            Assert.Equal("rtmp://127.0.0.1/live", xn.Attributes["rtmpUrl"].Value);
            Assert.Equal("key1", xn.Attributes["streamName"].Value);
            Assert.Equal("Out 1", xn.Attributes["displayName"].Value);
            // Preset, buffer and max rate are passed in kbps without the k, 3000k giving 3000. The
            // key interval is turned into frames: KeyInt 2 at 30 frames per second gives
            // keyint:60.
            Assert.Equal("libx264ext&pre:veryfast&ex:vbv-bufsize:3000&ex:vbv-maxrate:3000&ex:keyint:60",
                xn.SelectSingleNode("configuration/video").Attributes["codec"].Value);
            // Audio is the codec name followed by its bitrate as b:128000.
            Assert.Equal("aac&b:128000", xn.SelectSingleNode("configuration/audio").Attributes["codec"].Value);
        }

        [Fact]
        public void ToXml_Nvenc_WritesBitsPerSecondAndDefaultProfile()
        {
            var c = X264Channel();
            // An ex:profile parameter appended to VCodec with & must survive into the written
            // codec string and override the default profile.
            c.VCodec = Channel.NVENCExtEncoderKey + "&ex:profile:77";
            var codec = EngineXml(c).SelectSingleNode("configuration/video").Attributes["codec"].Value;
            // ParseEncoderParams splits the codec string into the encoder name and a parameter
            // map. NVENC gets its bitrate in bits per second, so 3000k becomes 3000000, and its
            // GOP length is 60 as for x264.
            var parameters = Utils.ParseEncoderParams(codec, out var name);
            Assert.Equal(Channel.NVENCExtEncoderKey, name);
            Assert.Equal("3000000", parameters["ex:averageBitRate"]);
            Assert.Equal("60", parameters["ex:gopLength"]);
            Assert.Equal("77", parameters["ex:profile"]);
        }

        [Fact]
        public void ExtraConfig_RoundTripsAndMasksPassword()
        {
            var c = new Channel();
            c.SetRtmpConfig("rtmp_user", "me");
            c.SetRtmpConfig("rtmp_pwd", "secret");
            c.SetRtmpConfig("rtmp_nic", "a:b");
            // Extra settings are written as backslash-prefixed name:value pairs in the order set.
            // With true the password value shows as six asterisks, and a value holding a colon
            // (a:b) is written as given.
            Assert.Equal(@"\rtmp_user:me\rtmp_pwd:******\rtmp_nic:a:b", c.GetExtraConfig(true));

            var copy = new Channel();
            // The unmasked text (false) round-trips, including the colon in a:b. A name never set
            // reads as an empty string, not null.
            copy.SetExtraConfig(c.GetExtraConfig(false));
            Assert.Equal("secret", copy.GetRtmpConfig("rtmp_pwd"));
            Assert.Equal("a:b", copy.GetRtmpConfig("rtmp_nic"));
            Assert.Equal("", copy.GetRtmpConfig("missing"));
        }

        [Fact]
        public void SpeexParams_SetThenGet()
        {
            var c = new Channel();
            // The seven values must come back unchanged in the same positions as the out
            // parameters q, vbr, bitrate, complexity, vad, dtx and hp.
            c.SetSpeexParams(8.5m, true, "32000", 6, true, false, false);
            c.GetSpeexParams(out var q, out var vbr, out var bitrate, out var complexity, out var vad, out var dtx, out var hp);
            Assert.Equal((8.5m, true, "32000", 6, true, false, false), (q, vbr, bitrate, complexity, vad, dtx, hp));
        }

        [Fact]
        public void CodecNamesAndKeys_MapBothWays()
        {
            // The lookups work in both directions, and GetVideoCodecKey also accepts "nvh264" for
            // the NVENC key. GetHwcodecName gives the value in NVENCExtEncoderKey_HwCodec for that
            // key.
            Assert.Equal(Channel.NVENCExtEncoderName, Channel.GetVideoCodecName(Channel.NVENCExtEncoderKey));
            Assert.Equal(Channel.X264EncoderName, Channel.GetVideoCodecName(Channel.X264EncoderKey));
            Assert.Equal(Channel.NVENCExtEncoderKey, Channel.GetVideoCodecKey("nvh264"));
            Assert.Equal(Channel.NVENCExtEncoderKey_HwCodec, Channel.GetHwcodecName(Channel.NVENCExtEncoderKey));
        }

        [Fact]
        public void DefaultHotkeyXml_UsesNameAndDisplayName()
        {
            // The hotkey name is built from Name and the description from DisplayName.
            var c = new Channel { Name = "out1", DisplayName = "My Output" };
            Assert.Equal("<HotKey name=\"Broadcaster_ToggleBroadcast_out1\" desc=\"Start/stop My Output broadcast\" />", c.GetDefaultHotkeyXml());
        }

        [Fact]
        public void Clone_IsIndependentOfItsSource()
        {
            // The clone's RTMP settings, Videos list, Audios list and CodecCaps are all changed
            // after cloning. The source must keep every one of its values, so Clone has to give
            // the clone its own copies of these. Fields left alone on the clone, such as
            // StreamName, still carry over.
            var c = X264Channel();
            c.SetRtmpConfig("rtmp_user", "me");
            c.Videos = new List<Channel.Video> { new Channel.Video { MaxBitrate = "1000k" } };
            c.Audios = new List<Channel.Audio> { new Channel.Audio { Codec = "aac" } };
            c.CodecCaps.MaxBFrames = 2;

            var clone = c.Clone();
            clone.SetRtmpConfig("rtmp_user", "other");
            clone.Videos[0].MaxBitrate = "2000k";
            clone.Audios[0].Codec = "opus";
            clone.CodecCaps.MaxBFrames = 4;

            Assert.Equal(("me", "1000k", "aac", 2), (c.GetRtmpConfig("rtmp_user"), c.Videos[0].MaxBitrate, c.Audios[0].Codec, c.CodecCaps.MaxBFrames));
            Assert.Equal(("other", "key1"), (clone.GetRtmpConfig("rtmp_user"), clone.StreamName));
        }

        [Fact]
        public void CopyFrom2_EmptySourceStringsKeepSetOnes()
        {
            // CopyFrom2 merges into the target. An empty StreamName in the source keeps the
            // target's value, while a non-empty RtmpUrl replaces it. RTMP settings from both
            // channels end up on the target.
            var target = new Channel { StreamName = "kept", RtmpUrl = "rtmp://old" };
            target.SetRtmpConfig("only_here", "1");
            var source = new Channel { StreamName = "", RtmpUrl = "rtmp://new" };
            source.SetRtmpConfig("rtmp_user", "me");
            target.CopyFrom2(source);
            Assert.Equal(("kept", "rtmp://new", "1", "me"), (target.StreamName, target.RtmpUrl, target.GetRtmpConfig("only_here"), target.GetRtmpConfig("rtmp_user")));
        }

        [Fact]
        public void CreateFromQuery_MapsShortKeysAndConvertsValues()
        {
            // Short query names are mapped to fields: vbitrate=6000 becomes "6000k", and vfps=30
            // becomes the frame time 333333 with the mixer FPS override turned on. quality=23 is
            // expected to become "12", and rec=1 turns recording on. The unknown key must not stop
            // the parse, and the channel is marked with IsCreatedFromQuery "1".
            var c = Channel.CreateFromQuery("host=rtmp://h/app&key=k&vbitrate=6000&vwidth=1280&vheight=720&vfps=30&rec=1&cbr=0&quality=23&unknown=x");
            Assert.Equal(("rtmp://h/app", "k", "6000k", 1280, 720), (c.RtmpUrl, c.StreamName, c.MaxBitrate, c.VideoWidth, c.VideoHeight));
            Assert.Equal(("333333", true, "12", "1"), (c.Frametime, c.DontUseDefaultMixerFPS, c.Quality, c.GetRtmpConfig(Channel.RtmpConfig.IsCreatedFromQuery)));
            Assert.True(c.RecordStream);
        }

        [Fact]
        public void ExtraVideos_KeepTheirCodecsOnASecondWrite_AndReadBack()
        {
            // The main video plus these two extra videos give three video elements in the XML.
            var c = X264Channel();
            c.Videos = new List<Channel.Video>
            {
                new Channel.Video { VCodec = Channel.NVENCExtEncoderKey, MaxBitrate = "2500k", BufferSize = "2500k", Framerate = "333333", NVENCPresets = new[] { "P4" } },
                new Channel.Video { VCodec = Channel.NVENCExtEncoderKey, MaxBitrate = "1000k", BufferSize = "1000k", Framerate = "333333" },
            };
            // A local function, so each call renders the channel as it is at that moment.
            string[] Codecs() => EngineXml(c).SelectNodes("configuration/video").Cast<XmlNode>().Select(n => n.Attributes["codec"].Value).ToArray();
            var first = Codecs();
            Assert.Equal(3, first.Length);
            Assert.StartsWith(Channel.NVENCExtEncoderKey + "&", first[1]);
            // A second render must give identical codec strings, so writing the XML must leave the
            // Videos entries unchanged.
            Assert.Equal(first, Codecs());
            var back = Channel.Video.FromXmlNode(EngineXml(c).SelectNodes("configuration/video")[2]);
            Assert.Equal((Channel.NVENCExtEncoderKey, "1000k", "1000k", "333333"), (back.VCodec, back.MaxBitrate, back.BufferSize, back.Framerate));

            // A QuickSync extra video must keep its B-frame count of 3 through writing and reading
            // back.
            c.Videos = new List<Channel.Video> { new Channel.Video { VCodec = Channel.QuickSyncExtEncoderKey, MaxBitrate = "2500k", BufferSize = "2500k", Framerate = "333333", BFrames = 3 } };
            Assert.Equal(3, Channel.Video.FromXmlNode(EngineXml(c).SelectNodes("configuration/video")[1]).BFrames);
        }
    }
}
