/*
 * Exercises the shared properties form ChannelPropsForm1 through TestForm, a subclass that
 * collects error messages in a list instead of showing them. When the encoding dialog appears,
 * TestForm runs a test-supplied edit and then presses the dialog's OK. Each test builds a channel
 * with Output, binds it to a form and shows the form so that its controls exist. It then calls
 * ValidateAndSave and checks the result. One test expects load then save to leave the channel's
 * XML unchanged, one expects an empty name to be refused, and one expects values typed into the
 * encoding dialog to reach the channel.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using BriviRa.Xsplit.AddinFramework;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Tests that share the Forms collection name are run one after another by xUnit, not in
    /// parallel with each other.
    /// </summary>
    [Collection("Forms")]
    public class ChannelPropsFormTests
    {
        /// <summary>
        /// The common form as a plug-in uses it; messages are collected instead of shown, and the
        /// encoding dialog is edited by the test once it is on screen.
        /// </summary>
        class TestForm : ChannelPropsForm1
        {
            /// <summary>
            /// Every message passed to ShowError, in order; the empty-name test expects exactly one
            /// entry here.
            /// </summary>
            public readonly List<string> Messages = new List<string>();
            /// <summary>
            /// Must be set before the encoding dialog opens, because the Shown handler below calls
            /// it without a null check.
            /// </summary>
            public Action<VideoEncodingConfig> EditEncoding;

            /// <summary>
            /// Records the message and answers OK without opening any window, so validation never
            /// blocks the test on a modal box.
            /// </summary>
            public override DialogResult ShowError(IWin32Window owner, string message, string title, MessageBoxButtons buttons = MessageBoxButtons.OK,
                MessageBoxIcon icon = MessageBoxIcon.Exclamation, string extraData = null)
            {
                Messages.Add(message);
                return DialogResult.OK;
            }

            /// <summary>
            /// The base preparation runs before the handler is attached; on Shown the test's edit
            /// is applied and OK is pressed, so the modal dialog is answered with no user input.
            /// </summary>
            protected override void OnVideoEncodingConfigBeforeShowDialog(VideoEncodingConfig vec)
            {
                base.OnVideoEncodingConfigBeforeShowDialog(vec);
                vec.Shown += (s, e) => { EditEncoding(vec); vec.btnOK.PerformClick(); };
            }

            /// <summary>
            /// Clicks the form's configure button, which the tests expect to open the encoding
            /// dialog hooked above.
            /// </summary>
            public void ConfigureEncoding() => btnConfigure.PerformClick();
        }

        /// <summary>
        /// Most fields hold non-default values (NVENC key, fixed 1280x720 size, custom frame time,
        /// recording on, Delay 5), so a field lost on the way through the controls shows up in the
        /// XML comparison.
        /// </summary>
        static Channel Output() => new Channel
        {
            Name = "Out 1", ServiceName = "Custom", RtmpUrl = "rtmp://127.0.0.1/live", StreamName = "key1", Link = "", Description = "",
            VCodec = Channel.NVENCExtEncoderKey, MaxBitrate = "4500k", BufferSize = "9000k", CBR = "2", KeyInt = "2", Preset = "fast",
            VideoWidth = 1280, VideoHeight = 720, DontUseDefaultMixerResolution = true, Framerate = "333333", Frametime = "333333", DontUseDefaultMixerFPS = true,
            ACodec = "libw7aac", AudioFormat = "18", ABitRate = "160000", RecordStream = true, Delay = 5
        };

        [Fact]
        public void ChannelToUiAndBack_KeepsTheOutput()
        {
            var channel = Output();
            // The RTMP delay entry is set before cloning, so the expected copy carries it too.
            channel.SetRtmpConfig(Channel.RTMP_DelayName, "5000");
            var expected = channel.Clone();
            using (var form = new TestForm { Channel = channel })
            {
                // Show creates the controls and raises Load; the test relies on the form filling
                // them from Channel then, and ValidateAndSave writes them back into the same
                // channel object.
                form.Show();
                Assert.True(form.ValidateAndSave(false));
            }
            // PluginVersion is the one field allowed to differ: it is copied from the saved
            // channel before the two XML texts are compared.
            expected.PluginVersion = channel.PluginVersion;
            Assert.Equal(expected.ToXml(), channel.ToXml());
        }

        [Fact]
        public void ValidateAndSave_RefusesAnEmptyName()
        {
            var channel = Output();
            channel.Name = "";
            using (var form = new TestForm { Channel = channel })
            {
                form.Show();
                // Refusal must come with exactly one message and leave DialogResult at None, so
                // the form stays open.
                Assert.False(form.ValidateAndSave(false, true));
                Assert.Equal("Please enter a name for this output.", Assert.Single(form.Messages));
                Assert.Equal(DialogResult.None, form.DialogResult);
            }
        }

        [Fact]
        public void EncodingDialog_WritesItsValuesToTheChannel()
        {
            var channel = Output();
            using (var form = new TestForm { Channel = channel })
            {
                form.EditEncoding = vec =>
                {
                    // These controls are set inside Shown, before the OK press that
                    // OnVideoEncodingConfigBeforeShowDialog adds.
                    vec.numMaxBitrate.Value = 6000;
                    vec.numBuffer.Value = 12000;
                    vec.numKeyint.Value = 4;
                    vec.cboPreset.Text = "medium";
                    vec.txtExtra.Text = "ex:bf:2";
                };
                form.Show();
                // Opens the dialog modally; the call returns once the Shown handler has edited and
                // confirmed it.
                form.ConfigureEncoding();
                Assert.True(form.ValidateAndSave(false));
            }
            // The dialog's numbers come back as text on the channel: bitrate and buffer gain a k
            // suffix (6000 becomes "6000k"), the key interval stays plain, and the extra field
            // lands in CodecCommands.
            Assert.Equal(new[] { "6000k", "12000k", "4", "medium", "ex:bf:2" },
                new[] { channel.MaxBitrate, channel.BufferSize, channel.KeyInt, channel.Preset, channel.CodecCommands });
        }
    }
}
