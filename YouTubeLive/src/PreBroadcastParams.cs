using System.Collections.Generic;

namespace YouTubeLive
{
    /// <summary>
    /// What the dialog page gets with "show-prestream-dialog", as JSON.
    /// </summary>
    public class PreBroadcastParams
    {
        public string service;
        public bool hasDelay;
        public List<Category> categories;
        public string mode;
        public string streamInfoMode;
        public bool enableClosedCaption;
        // The broadcast chosen last time.
        public string id;
        public List<LiveEvent> liveEvents;
    }

    /// <summary>
    /// A video category the page offers.
    /// </summary>
    public class Category
    {
        public int id;
        public string title;
    }

    /// <summary>
    /// A row of the page's broadcast list: the "new event" row or a broadcast on the channel.
    /// Dates are "yyyy/MM/dd HH:mm:ss".
    /// </summary>
    public class LiveEvent
    {
        public string id;
        public string title;
        public string description;
        public string tags;
        public string category;
        public string privacy;
        public string latencyPreference;
        public string ingestionType;
        public string dateStart;
        public string dateEnd;
        public bool enable360video;
        public bool enableDvr;
        public bool useBackupServer;
        public bool manualTransition;
        public bool endStreamEvent;
        public bool @default;
        public bool scheduled;
    }
}
