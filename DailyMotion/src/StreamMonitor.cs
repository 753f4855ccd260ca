/*
 * Extends the SDK stream monitor so a polled viewer count keeps the current, peak and cumulative
 * viewer figures up to date.
 */
using DailyMotion;
using BriviRa.Xsplit.AddinFramework;
using BriviRa.Xsplit.AddinFramework.Classes;
using System;
using System.Windows.Forms;

namespace DailyMotion
{
    class StreamMonitor : BriviRa.StreamingSdk.StreamMonitor
    {
        int _oldViewers = 0;

        public StreamMonitor() : base() { }
        public StreamMonitor(bool supportsAds)
            : this()
        {
            Properties.SetDataProperty("SupportsAds", BitConverter.GetBytes(supportsAds));
        }

        public void SetViewerCount(int viewers)
        {
            _viewers = viewers;
            if (_viewers > _maxViewers)
            {
                _maxViewers = _viewers;
            }
            // Only rises are added to the total. Counts of 5, 8, 6, 9 add 5, 3, 0 and 3, so 11 in
            // all: a drop adds nothing, and the next rise is measured from the lower value.
            if (_oldViewers < _viewers)
            {
                _totalViewers += _viewers - _oldViewers;
            }
            _oldViewers = _viewers;
        }
    }
}
