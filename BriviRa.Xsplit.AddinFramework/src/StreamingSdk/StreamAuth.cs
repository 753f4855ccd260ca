using System.Collections.Generic;
using BriviRa.Xsplit.AddinFramework;

namespace BriviRa.StreamingSdk
{
    /// <summary>
    /// A plug-in's sign-in and stream-address logic, which the host drives: the plug-ins override
    /// what their service needs and call back into this base behaviour.
    /// </summary>
    public abstract class StreamAuth
    {
        public Channel Channel { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string ShareLink { get; set; }
        public int RequestTimeout { get; set; } = 30000;

        /// <summary>
        /// The service's API host, for the port-443 check; null when the plug-in has none.
        /// </summary>
        public virtual string ApiDomain => null;

        public virtual bool CheckRtmp() => true;

        public virtual bool GetRtmp(out string rtmpUrl, out string streamName)
        {
            rtmpUrl = Channel?.RtmpUrl;
            streamName = Channel?.StreamName;
            return !string.IsNullOrEmpty(rtmpUrl);
        }

        /// <summary>
        /// The host's call at start: the address and key go into the arguments.
        /// </summary>
        public virtual bool GetRtmp(StartStreamArgs streamArgs)
        {
            if (!GetRtmp(out var rtmpUrl, out var streamName))
                return false;
            streamArgs.RtmpUrl = rtmpUrl;
            streamArgs.StreamName = streamName;
            return true;
        }

        public virtual Dictionary<string, string> GetChannels() => new Dictionary<string, string>();

        public virtual Dictionary<string, string> GetRtmpTargets() => new Dictionary<string, string>();

        public virtual bool IsAutoSelectLocation(StartStreamArgs streamArgs) => false;

        public virtual void OnBeforeGetBestLocationAsync(StartStreamArgs streamArgs) { }

        public virtual void OnBeforeStreamStop(StartStreamArgs streamArgs) { }

        public virtual void OnAfterStreamStop(StartStreamArgs streamArgs) { }

        public virtual string GetPrestreamParams() => null;

        public virtual bool SetPrestreamParams(string json) => false;

        public virtual string ExchangeOAuthCodeToToken(string code) => null;

        public virtual string GetTokenDetails3(string storageId) => null;

        public virtual bool ShowAds(Channel channel, ref ushort length, IStreamStat streamStat) => false;

        /// <summary>
        /// A value from the plug-in's configuration; no plug-in ships a configuration file, so
        /// every value is its default.
        /// </summary>
        public string GetConfig(string xpath, string attribute, string def) => def;
    }
}
