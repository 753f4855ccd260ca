/*
 * Tracks an output's viewer counts and a name-to-value property table that the host reads. Between
 * Start and Stop, a thread-pool timer runs a caller-supplied fetch handler. Subclasses write the
 * protected counters. The timer reads the handler field on every tick, so setting the handler
 * before or after Start both take effect on the next tick.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace BriviRa.StreamingSdk
{
    /// <summary>
    /// The base stream monitor: viewer counts, named properties for the host, and a timer that
    /// calls the fetch-metrics handler while the monitor is started.
    /// </summary>
    public class StreamMonitor : IStreamStat
    {
        protected int _viewers, _maxViewers, _totalViewers;
        /// <summary>
        /// Every access locks this dictionary, because the timer callback runs on a pool thread
        /// while the host reads properties.
        /// </summary>
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        Action fetchChannelMetrics;
        Timer timer;

        public StreamMonitor() { Properties = new PropertyBag(this); }

        /// <summary>
        /// How often the fetch-metrics handler runs while the monitor is started.
        /// </summary>
        public static TimeSpan MetricsInterval { get; set; } = TimeSpan.FromSeconds(10);

        public PropertyBag Properties { get; }

        /// <summary>
        /// The status text is whatever string is stored under PropAdsStatus; a missing or
        /// non-string value gives null.
        /// </summary>
        public virtual string BroadcastStatusText => GetProperty("PropAdsStatus") as string;
        public virtual bool SupportViewerCount => true;
        public bool HideViewerCount { get; set; }
        public bool IsAdsRunning { get; set; }
        public int Viewers => _viewers;
        public int MaxViewers => _maxViewers;
        public int TotalViewers => _totalViewers;

        public void SetFetchChannelMetricsHandler(Action handler) { fetchChannelMetrics = handler; }

        public void SetProperty(string name, object value) { lock (properties) properties[name] = value; }

        public object GetProperty(string name) { lock (properties) return properties.TryGetValue(name, out var v) ? v : null; }

        public virtual void Start()
        {
            // Stop comes first so that a repeated Start disposes the old timer instead of leaving
            // two timers running.
            Stop();
            // A zero due time runs the handler at once and then every MetricsInterval; a later
            // change to the interval applies only at the next Start.
            timer = new Timer(_ => fetchChannelMetrics?.Invoke(), null, TimeSpan.Zero, MetricsInterval);
        }

        public virtual void Stop()
        {
            timer?.Dispose();
            timer = null;
        }

        public virtual void CheckStreamStatus(out bool stopStream) { stopStream = false; }

        public class PropertyBag
        {
            readonly StreamMonitor owner;
            internal PropertyBag(StreamMonitor owner) { this.owner = owner; }
            /// <summary>
            /// Stores the raw bytes in the owner's locked property table under the given name.
            /// </summary>
            public void SetDataProperty(string name, byte[] data) { owner.SetProperty(name, data); }
        }
    }
}
