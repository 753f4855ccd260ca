using System;
using BriviRa.Xsplit.AddinFramework;
using BriviRa.Xsplit.AddinFramework.Classes;

namespace YouTubeLive
{
    /// <summary>
    /// The dialog's state: what the caller sets before it opens, and what the page's answer leaves
    /// for the caller to read.
    /// </summary>
    public sealed partial class StreamPopup2
    {
        /// <summary>
        /// The id of the "new event" row, which stands for a broadcast not yet created.
        /// </summary>
        internal const string NewLiveEventId = "new";

        // True until 200 ms after the first page load; the caller waits on it before ShowDialog.
        internal bool firstLoadEnd;
        bool doScaling;

        string id;
        string title;
        string description;
        string tags;
        string category;
        string privacy;
        string latencyPreference;
        string dateStart;
        string dateEnd;
        DateTime dateEnd2;
        bool enableDvr;
        bool useBackupServer;
        bool enable360Video;
        bool manualTransition;
        double durationHour;
        double durationMin;

        frmYouTubeLive _parent;
        oAuthYouTubeLive _auth;
        IAddinHost _host;
        StartStreamArgs args;
        PreBroadcastParams _pbparams;
        System.Threading.Timer firstLoadDelayTimer;
        System.ComponentModel.IContainer components = null;

        static float? liveAgeDays;

        /// <summary>
        /// The output streams with a delay.
        /// </summary>
        public bool HasDelay { get; set; }

        /// <summary>
        /// Why the dialog opens: "prestream" at start, "editchannel" from the settings form.
        /// </summary>
        public string Mode { get; set; }

        public StreamInfoMode InfoMode { get; set; }

        public bool EnableClosedCaption { get; set; }

        public string ThumbnailFile { get; set; }

        /// <summary>
        /// "rtmp" or "srt".
        /// </summary>
        public string IngestionType { get; set; }

        /// <summary>
        /// End the broadcast when the stream stops.
        /// </summary>
        public bool AutoEndLive { get; set; }
    }
}
