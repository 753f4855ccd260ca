using System.Windows.Forms;
using BriviRa.StreamingSdk;
using XSplit.Localization.Localize;

namespace BriviRa.Xsplit.AddinFramework
{
    /// <summary>
    /// An output's settings form as the host and the plug-in logic see it.
    /// </summary>
    public class ChannelProps : Form
    {
        StreamAuth streamAuth;
        Channel channel;

        public IAddinHost Host { get; set; }

        /// <summary>
        /// The output being edited; the plug-in's StreamAuth works on the same channel.
        /// </summary>
        public Channel Channel
        {
            get => channel;
            set { channel = value; if (streamAuth != null) streamAuth.Channel = value; }
        }

        public StreamAuth StreamAuth
        {
            get => streamAuth;
            set { streamAuth = value; if (value != null) value.Channel = channel; }
        }

        /// <summary>
        /// The service's default settings for a new output.
        /// </summary>
        public Channel ChannelDefaults2 { get; set; }

        public Channel ChannelDefaultsInt => ChannelDefaults2;

        public string GetLocalizedText(string key) => GetLocalizedText(key, null);

        public virtual string GetLocalizedText(string key, string defaultText) => Localizer.GetLocalizedText(key, defaultText);

        /// <summary>
        /// The monitor that the host polls while this output streams; the default one counts no
        /// viewers, so it hides the count.
        /// </summary>
        public virtual IStreamStat CreateStreamMonitor(string channelName) => new StreamMonitor { HideViewerCount = true };

        public virtual bool SupportsAds => false;
    }
}
