namespace Kick
{
    /// <summary>
    /// The SDK stream monitor fed with the channel's live viewer count.
    /// </summary>
    internal class StreamMonitor : BriviRa.StreamingSdk.StreamMonitor
    {
        public void SetViewerCount(int viewers)
        {
            _viewers = viewers;
        }
    }
}
