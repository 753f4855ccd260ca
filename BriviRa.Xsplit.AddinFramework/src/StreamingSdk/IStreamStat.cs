namespace BriviRa.StreamingSdk
{
    /// <summary>
    /// What the host polls while an output is streaming.
    /// </summary>
    public interface IStreamStat
    {
        void Start();
        void Stop();
        void CheckStreamStatus(out bool stopStream);
        string BroadcastStatusText { get; }
        bool SupportViewerCount { get; }
        bool HideViewerCount { get; }
        int Viewers { get; }
        int MaxViewers { get; }
        int TotalViewers { get; }
        object GetProperty(string name);
    }
}
