namespace Kick
{
    /// <summary>
    /// The SDK stream monitor fed with the channel's live viewer count; the total counts only the
    /// rises between samples.
    /// </summary>
    class StreamMonitor : BriviRa.StreamingSdk.StreamMonitor
    {
        int _oldViewers;

        public void SetViewerCount(int viewers)
        {
            _viewers = viewers;
            if (_viewers > _maxViewers)
            {
                _maxViewers = _viewers;
            }
            if (_oldViewers < _viewers)
            {
                _totalViewers += _viewers - _oldViewers;
            }
            _oldViewers = _viewers;
        }
    }
}
