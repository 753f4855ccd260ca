using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace BriviRa.Xsplit.AddinFramework
{
    /// <summary>
    /// The video encoding dialog of the output settings form: max bitrate, buffer, key interval,
    /// preset and extra encoder options. Reset puts back the defaults and calls AfterInitFields(true),
    /// which sets the buffer.
    /// </summary>
    public class VideoEncodingConfig : Form
    {
        /// <summary>
        /// The key interval, in seconds, for an output without one and after Reset.
        /// </summary>
        public string d_keyint = "2";

        const string d_preset = "veryfast";

        /// <summary>
        /// Called once the fields are filled: with false when the dialog opens, true after Reset.
        /// </summary>
        public Action<bool> AfterInitFields;

        /// <summary>
        /// numBuffer2 shows the recommended buffer: max bitrate × this.
        /// </summary>
        public decimal BufferMultiplier = 1;

        public NumericUpDown numMaxBitrate, numBuffer, numBuffer2, numKeyint;
        public ComboBox cboPreset;
        public TextBox txtExtra;
        public Button btnReset, btnOK, btnCancel;

        public VideoEncodingConfig()
        {
            Text = "Video encoding";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(330, 210);

            int y = AddRow(10, "Max bitrate (kbps):", numMaxBitrate = new NumericUpDown { Minimum = 100, Increment = 100 });
            y = AddRow(y, "Buffer (kbit):", numBuffer = new NumericUpDown { Maximum = 1000000, Increment = 100 });
            y = AddRow(y, "Recommended buffer:", numBuffer2 = new NumericUpDown { Maximum = 1000000, Enabled = false });
            y = AddRow(y, "Key interval (s):", numKeyint = new NumericUpDown { Maximum = 20, DecimalPlaces = 1, Increment = 0.5m });
            // "display,value|…" in the channel's list of x264 presets.
            y = AddRow(y, "Preset:", cboPreset = new ComboBox());
            cboPreset.Items.AddRange(Channel.InternalX264Presets2.Trim('(', ')').Split('|').Select(p => (object)p.Split(',')[1]).ToArray());
            y = AddRow(y, "Extra options:", txtExtra = new TextBox());

            btnReset = new Button { Text = "Reset", Location = new Point(10, y + 8) };
            btnOK = new Button { Text = "OK", Location = new Point(165, y + 8), DialogResult = DialogResult.OK };
            btnCancel = new Button { Text = "Cancel", Location = new Point(246, y + 8), DialogResult = DialogResult.Cancel };
            Controls.AddRange(new Control[] { btnReset, btnOK, btnCancel });
            AcceptButton = btnOK;
            CancelButton = btnCancel;
            btnReset.Click += (s, e) => Reset();
            numMaxBitrate.ValueChanged += (s, e) => ShowRecommendedBuffer();
        }

        int AddRow(int top, string text, Control input)
        {
            Controls.Add(new Label { Text = text, Bounds = new Rectangle(10, top + 3, 130, 18) });
            input.SetBounds(145, top, 175, input.Height);
            Controls.Add(input);
            return top + 28;
        }

        void ShowRecommendedBuffer() => ChannelPropsForm1.SetValue(numBuffer2, numMaxBitrate.Value * BufferMultiplier);

        protected override void OnLoad(EventArgs e)
        {
            ShowRecommendedBuffer();
            AfterInitFields?.Invoke(false);
            base.OnLoad(e);
        }

        void Reset()
        {
            ChannelPropsForm1.SetValue(numKeyint, decimal.Parse(d_keyint, CultureInfo.InvariantCulture));
            cboPreset.Text = d_preset;
            txtExtra.Text = "";
            AfterInitFields?.Invoke(true);
        }

        /// <summary>
        /// Fills the fields from the channel; the max bitrate is the one the form shows.
        /// </summary>
        internal void InitFields(Channel channel, decimal maxBitrate)
        {
            ChannelPropsForm1.SetValue(numMaxBitrate, maxBitrate);
            ChannelPropsForm1.SetValue(numBuffer, ChannelPropsForm1.ParseKbit(channel.BufferSize));
            ChannelPropsForm1.SetValue(numKeyint, decimal.Parse(string.IsNullOrEmpty(channel.KeyInt) ? d_keyint : channel.KeyInt, CultureInfo.InvariantCulture));
            cboPreset.Text = string.IsNullOrEmpty(channel.Preset) ? d_preset : channel.Preset;
            txtExtra.Text = channel.CodecCommands;
        }

        internal void SaveFields(Channel channel)
        {
            channel.MaxBitrate = ChannelPropsForm1.FormatKbit(numMaxBitrate.Value);
            channel.BufferSize = ChannelPropsForm1.FormatKbit(numBuffer.Value);
            channel.KeyInt = numKeyint.Value.ToString("0.#", CultureInfo.InvariantCulture);
            channel.Preset = cboPreset.Text.Trim();
            // A preset list, when the output has one, follows the preset.
            if (channel.X264Presets?.Length > 0)
                channel.X264Presets = new[] { channel.Preset };
            channel.CodecCommands = txtExtra.Text.Trim();
        }
    }
}
