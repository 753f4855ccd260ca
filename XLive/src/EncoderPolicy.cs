using System;
using System.Globalization;
using BriviRa.Xsplit.AddinFramework;

namespace XLive {
/// <summary>
/// What X accepts from an encoder: H.264 video up to 1920x1080 at 60 fps and 12000 Kbps, AAC audio
/// at 64, 96 or 128 Kbps. An output that follows the mixer is capped to fit; the follow intent is
/// kept in the channel so the capped output still follows the mixer later. The string results are
/// null or a message for the user.
/// </summary>
internal static class EncoderPolicy {
    private const int MaxLongSide=1920,MaxShortSide=1080,MaxKbps=12000;
    private const double MaxFps=60;
    private const string FollowResolutionKey="xlive_follow_resolution",FollowFrameRateKey="xlive_follow_framerate";
    private static readonly string[] H264={Channel.X264EncoderKey,Channel.QuickSyncExtEncoderKey,Channel.QuickSync2ExtEncoderKey,
        Channel.VideoCodecEngineExtEncoderKey,Channel.VideoCodecEngine2ExtEncoderKey,Channel.NVENCExtEncoderKey,Channel.AVerMediaHwEncoderKey};
    private static readonly string[] AudioBitrates={"64000","96000","128000"};
    internal static bool IsH264(string key){return Array.IndexOf(H264,key)>=0;}
    /// <summary>
    /// A channel with no explicit size follows the mixer; so does one whose explicit size is only
    /// the cap applied to a followed mixer.
    /// </summary>
    internal static bool FollowsResolution(Channel channel){return !channel.DontUseDefaultMixerResolution||channel.GetRtmpConfig(FollowResolutionKey)=="1";}
    internal static bool FollowsFrameRate(Channel channel){return !channel.DontUseDefaultMixerFPS||channel.GetRtmpConfig(FollowFrameRateKey)=="1";}
    internal static void SetFollowIntent(Channel channel,bool resolution,bool frameRate){
        channel.SetRtmpConfig(FollowResolutionKey,resolution?"1":"0");
        channel.SetRtmpConfig(FollowFrameRateKey,frameRate?"1":"0");
    }
    internal static string ApplyOutputCapForStart(Channel channel,int width,int height,double fps){
        return ApplyOutputCap(channel,width,height,fps,FollowsResolution(channel),FollowsFrameRate(channel));
    }
    /// <summary>
    /// A followed mixer size larger than the cap becomes an explicit size scaled down to fit, with
    /// the aspect kept and even sides; one that fits stays followed. A followed frame rate above
    /// 60 fps becomes the largest whole fraction of it that fits, so frames are dropped evenly.
    /// </summary>
    internal static string ApplyOutputCap(Channel channel,int width,int height,double fps,bool followResolution,bool followFrameRate){
        if(followResolution){
            if(width<=0||height<=0)return "X Live could not read the mixer resolution. Set an output resolution of up to 1920x1080.";
            double scale=Math.Min(1d,Math.Min((double)MaxLongSide/Math.Max(width,height),(double)MaxShortSide/Math.Min(width,height)));
            if(scale<1){channel.VideoWidth=(int)(width*scale)/2*2;channel.VideoHeight=(int)(height*scale)/2*2;channel.DontUseDefaultMixerResolution=true;}
            else{channel.VideoWidth=channel.VideoHeight=0;channel.DontUseDefaultMixerResolution=false;}
        }
        if(followFrameRate){
            if(fps<=0)return "X Live could not read the mixer frame rate. Set an output frame rate of up to 60 fps.";
            if(fps>MaxFps){
                double capped=fps/Math.Ceiling(fps/MaxFps);
                // Both hold the frame duration in 100 ns units, as the settings form saves them.
                channel.Framerate=channel.Frametime=((long)Math.Round(10000000d/capped)).ToString(CultureInfo.InvariantCulture);
                channel.DontUseDefaultMixerFPS=true;
            }
            else{channel.Framerate=channel.Frametime=null;channel.DontUseDefaultMixerFPS=false;}
        }
        return null;
    }
    /// <summary>
    /// Checks the encoder settings as they will stream; an unknown mixer size or rate (0) is not
    /// held against the output.
    /// </summary>
    internal static string Validate(Channel channel,int width,int height,double fps){
        if(!IsH264(channel.VCodec))return "X Live accepts H.264 video only. Choose an H.264 encoder.";
        if(channel.ACodec!="libw7aac"||Array.IndexOf(AudioBitrates,channel.ABitRate)<0)return "X Live accepts AAC audio at 64, 96 or 128 Kbps.";
        if(channel.DontUseDefaultMixerResolution){width=channel.VideoWidth;height=channel.VideoHeight;}
        if(width>0&&height>0&&(Math.Max(width,height)>MaxLongSide||Math.Min(width,height)>MaxShortSide))return "X Live accepts output resolutions up to 1920x1080. Choose a smaller output resolution.";
        if(channel.DontUseDefaultMixerFPS)fps=10000000d/int.Parse(channel.Frametime,CultureInfo.InvariantCulture);
        if(fps>MaxFps)return "X Live accepts frame rates up to 60 fps. Choose a lower frame rate.";
        int kbps;
        if(!int.TryParse((channel.MaxBitrate??"").TrimEnd('k','K'),NumberStyles.Integer,CultureInfo.InvariantCulture,out kbps)||kbps<=0||kbps>MaxKbps)return "X Live accepts video bitrates up to 12000 Kbps. Choose a lower bitrate.";
        return null;
    }
}
}
