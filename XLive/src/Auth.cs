/*
 * Prepares and tears down X Live broadcasts for one output. GetRtmp(StartStreamArgs) checks the
 * start request, encoder limits and saved source, and may show the pre-stream dialog. It then
 * waits for any earlier stream on the same account to finish stopping, builds a LiveRuntime,
 * prepares it with a 60-second timeout and writes its URL and key into a cloned channel. The
 * runtime field and Monitor.Runtime are changed together under the ownership lock. The stop hooks
 * cancel the runtime, release it and show any recorded error on the main form.
 */
using System;
using BriviRa.StreamingSdk;
using BriviRa.Xsplit.AddinFramework;

namespace XLive {
public sealed class Auth : StreamAuth, IDisposable {
    internal readonly LiveMonitor Monitor=new LiveMonitor();
    private readonly ChannelProps parent;
    private readonly object ownership=new object();
    private LiveRuntime runtime;
    private volatile bool disposed;
    public Auth(ChannelProps parent){this.parent=parent;}
    /// <summary>
    /// Returns true only when a parent exists and the stored session does not need reauthorization;
    /// any exception counts as false.
    /// </summary>
    public override bool CheckRtmp(){try{return parent!=null&&!new CentralAccountSession(parent.Host,parent.Channel.GetRtmpConfig("xlive_user_id")).Read().NeedsReauth;}catch{return false;}}
    /// <summary>
    /// This overload never supplies a URL, so starts must go through the StartStreamArgs overload.
    /// </summary>
    public override bool GetRtmp(out string rtmpUrl,out string streamName){rtmpUrl=streamName=string.Empty;return false;}
    public override bool GetRtmp(StartStreamArgs args) {
        LiveRuntime preparedRuntime=null;
        if(args==null)return false;
        try {
            if(args.Cancel)return false;
            if(args.xsplitbwtest||args.CopyToClipboard||args.EditBroadcastXml)throw new InvalidOperationException("Start X Live normally to create a broadcast. Bandwidth tests and export operations cannot start X broadcasts.");
            if(args.Channel==null)throw new InvalidOperationException("No X Live output settings are available.");
            int width=0,height=0; double fps=0d;
            // Resolution is read as "width,height"; "1920,1080" gives 1920 and 1080, while any
            // other shape or an unparsable part leaves zero.
            string[]parts=((parent!=null&&parent.Host!=null?parent.Host.GetProperty("resolution"):null)??"").Split(',');
            if(parts.Length==2){int.TryParse(parts[0],out width);int.TryParse(parts[1],out height);}
            // Invariant culture makes "29.97" parse the same in every locale; a missing or bad
            // value leaves fps at 0.
            double.TryParse(parent!=null&&parent.Host!=null?parent.Host.GetProperty("framerate"):null,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out fps);
            // Validate runs only when the cap step returns null, and the first non-null message
            // aborts the start.
            string encoderError=EncoderPolicy.ApplyOutputCapForStart(args.Channel,width,height,fps)??EncoderPolicy.Validate(args.Channel,width,height,fps);
            if(encoderError!=null)throw new InvalidOperationException(encoderError);
            string selection=args.Channel.GetRtmpConfig("xlive_source_selection");
            if(SourceSelection.Decode(selection)==null)throw new InvalidOperationException("Open X Live properties and create or select a source before streaming.");
            var settings=BroadcastSettings.Load(args.Channel); settings.Validate();
            if(settings.ShouldPrompt(args.SuppressPrestreamDialog)){
                // The dialog polls this callback so a host cancel or Dispose closes it; declining
                // the dialog marks the start as cancelled.
                BroadcastSettings edited; if(!StreamInfoDialog.TryEdit(parent.Host,parent,settings,true,delegate{return args.Cancel||disposed;},out edited)){args.Cancel=true;return false;}
                settings=edited;
            }
            if(args.Cancel||disposed){args.Cancel=true;return false;}
            // Blocks until cleanup of an earlier runtime for this account ends, or throws after 35
            // seconds.
            LiveCleanup.WaitFor(args.Channel.GetRtmpConfig("xlive_account_ref")).GetAwaiter().GetResult();
            // Disposed is rechecked under the same lock Dispose takes, so a runtime is either
            // never published or always seen and released by Dispose.
            lock(ownership){if(disposed)throw new OperationCanceledException();preparedRuntime=new LiveRuntime(parent.Host,args.Channel.GetRtmpConfig("xlive_user_id"),args.Channel.GetRtmpConfig("xlive_account_ref"),settings,selection);runtime=preparedRuntime;}
            // Applied only when the channel delay is non-zero and rtmp_delay parses; "-500" clamps
            // to 0 ms and "2000" gives two seconds.
            int delay; if(args.Channel.Delay!=0&&int.TryParse(args.Channel.GetRtmpConfig("rtmp_delay"),System.Globalization.NumberStyles.Integer,System.Globalization.CultureInfo.InvariantCulture,out delay))preparedRuntime.IngestDelay=TimeSpan.FromMilliseconds(Math.Max(0,delay));
            var outputHost=parent==null?null:parent.Host;
            // Notification failures are swallowed so host errors cannot affect the runtime.
            preparedRuntime.Notice=delegate(string message){try{if(outputHost!=null)outputHost.ShowGrowlNotification(message,"X Live","");}catch{}};
            using(var timeout=new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(60))){
                // Prepare runs on the thread pool while this thread blocks on it; the token
                // cancels it after 60 seconds.
                System.Threading.Tasks.Task.Run(delegate{return preparedRuntime.Prepare(timeout.Token);}).GetAwaiter().GetResult();
            }
            // Throwing here routes to the catch, which marks the start as cancelled and releases
            // the prepared runtime.
            if(args.Cancel||disposed)throw new OperationCanceledException();
            Monitor.Runtime=preparedRuntime;
            preparedRuntime.Failed=delegate(){try{Utils.WriteToDebugView("[XLive] "+preparedRuntime.Error);}catch{}};
            args.StreamMonitor=Monitor;
            args.ShareLinkNotificationMessage="Connecting to live";
            args.RtmpUrl=preparedRuntime.Url;args.StreamName=preparedRuntime.Key;
            // A clone carries the stream info, URL and key, and SaveChannelChanges persists it;
            // the preferred URL is cleared and ping and auth are turned off.
            var clone=args.Channel.Clone();clone.StreamInfo=settings.Serialize();clone.RtmpUrl=preparedRuntime.Url;clone.PreferredRtmpUrl=string.Empty;clone.StreamName=preparedRuntime.Key;clone.SetRtmpConfig("rtmp_ping","0");clone.SetRtmpConfig("rtmp_auth","none");args.Channel=clone;args.SaveChannelChanges=true;return true;
        } catch(Exception error) {
            // Cancellation or disposal ends quietly with Cancel set and no message.
            if(args.Cancel||disposed){args.Cancel=true;ReleaseRuntime();return false;}
            args.Cancel=false;
            // Only InvalidOperationException messages are shown as written; anything else gets the
            // generic text.
            args.Exception=new ShowMessageException(error is InvalidOperationException?error.Message:"X Live could not prepare the broadcast. Check account access and connection.");
            ReleaseRuntime();return false;
        }
    }
    public override void OnBeforeStreamStop(StartStreamArgs args){runtime?.Cancel();}
    public override void OnAfterStreamStop(StartStreamArgs args) {
        string error;
        // The error is read and the runtime released in one locked step, so a concurrent start
        // cannot swap the runtime in between.
        lock(ownership){error=runtime==null?null:runtime.Error;ReleaseRuntime();}
        if(!string.IsNullOrEmpty(error)){
            // The title is the channel name or "X Live" plus the output number. The box opens on
            // the main form's thread through BeginInvoke, only if that form has a handle and is
            // not disposed.
            try{var host=parent==null?null:parent.Host;string title=parent!=null&&parent.Channel!=null?parent.Channel.DisplayName:null;if(title==null){title="X Live";}if(args!=null&&args.Channel!=null)title+=" (Output "+args.Channel.OutputIdDispNum+")";var owner=host==null?null:host.CallFunction2("getmainform",new object[]{"keephidden"}) as System.Windows.Forms.Form;if(owner!=null&&!owner.IsDisposed&&owner.IsHandleCreated)owner.BeginInvoke(new Action(delegate(){try{if(owner.IsDisposed||owner.Disposing)return;host.CallFunction2("getmainform",Array.Empty<object>());XSplit.ControlLibrary.frmMessageBox.Show(owner,error,title,System.Windows.Forms.MessageBoxButtons.OK,System.Windows.Forms.MessageBoxIcon.Error);}catch(InvalidOperationException){}}));}catch(InvalidOperationException){}
        }
    }
    private void ReleaseRuntime(){
        // C# locks are re-entrant, so this can be called while the caller already holds ownership.
        lock(ownership){var current=runtime;runtime=null;Monitor.Runtime=null;if(current!=null)current.BeginCleanup();}
    }
    public void Dispose(){
        lock(ownership){disposed=true;ReleaseRuntime();}
    }
}
}
