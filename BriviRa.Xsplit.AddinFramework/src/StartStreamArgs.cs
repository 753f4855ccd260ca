using System;
using System.Collections.Generic;
using BriviRa.StreamingSdk;

namespace BriviRa.Xsplit.AddinFramework
{
    /// <summary>
    /// What the host and a plug-in exchange when a stream (or a bandwidth test) starts or stops.
    /// </summary>
    public class StartStreamArgs
    {
        public Channel Channel { get; set; }
        public bool Cancel { get; set; }
        public object formToBeDisposed { get; set; }
        public string RtmpUrl { get; set; }
        public string StreamName { get; set; }
        public string ShareLink { get; set; }
        public string ShareLinkNotificationMessage { get; set; }
        public Exception Exception { get; set; }
        public bool xsplitbwtest { get; set; }
        public bool SuppressPrestreamDialog { get; set; }
        public bool SaveChannelChanges { get; set; }
        public bool CopyToClipboard { get; set; }
        public bool EditBroadcastXml { get; set; }
        public IStreamStat StreamMonitor { get; set; }

        /// <summary>
        /// The ingest addresses, label to RTMP address, that the best-location test chooses from.
        /// </summary>
        public IDictionary<string, string> Ingests { get; } = new Dictionary<string, string>();

        public void IngestsRemove(string label) { Ingests.Remove(label); }
    }
}
