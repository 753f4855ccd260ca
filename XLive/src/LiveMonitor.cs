/*
 * Reports broadcast state to the host from the LiveRuntime that Auth assigned, or null status when
 * there is none. Start and Stop forward to that runtime, and any runtime error tells the host to
 * stop the stream.
 */
using BriviRa.StreamingSdk;
using BriviRa.Xsplit.AddinFramework;

namespace XLive {
public sealed class LiveMonitor : StreamMonitor, IStreamStat {
    internal LiveRuntime Runtime;
    public override string BroadcastStatusText { get { var rt = Runtime; return rt==null?null:rt.Error!=null?"Stream failed":rt.IsLive?"Live on X":"Connecting to live"; } }
    public override bool SupportViewerCount { get { return false; } }
    public override void Start() { if(Runtime!=null)Runtime.Start(); }
    void IStreamStat.Stop() { if(Runtime!=null)Runtime.Cancel(); base.Stop(); }
    public override void CheckStreamStatus(out bool stopStream) { stopStream=Runtime!=null&&Runtime.Error!=null; }
}
}
