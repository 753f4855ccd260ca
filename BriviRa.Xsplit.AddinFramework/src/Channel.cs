/*
 * Holds the settings of one stream or recording output and turns them into an XML document whose
 * video "codec" attribute is a full encoder command line: a codec name followed by "&key:value"
 * pairs. ToXmlDocument picks one branch per encoder family by matching VCodec, writes channel,
 * video, audio and extra elements, and appends one extra video element per entry in Videos through
 * Video.ToXmlNode. Free-form settings live in the ExtraConfig dictionary behind GetRtmpConfig and
 * SetRtmpConfig, and travel as a backslash-separated string through GetExtraConfig and
 * SetExtraConfig. Speex audio options are kept as attributes inside ExtraPropsXml. Static helpers
 * map encoder keys to display names, hardware codec ids, profile and preset values, and
 * CreateFromQuery builds a Channel from a URL query string by reflection.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Collections.Specialized;
using System.Web;
using System.Reflection;
using System.Linq;
using System.Globalization;
using XSplit.CommonUtils;
using System.Text.RegularExpressions;
using XSplit.ControlLibrary.Extensions;
using System.IO;
using System.Management;
using XSplit.Localization.Localize;
using BriviRa.Xsplit.AddinFramework.Classes;

namespace BriviRa.Xsplit.AddinFramework
{
    /// <summary>
    /// Nearly every setting is a string in the form the XML uses, such as bitrates like "6000k" and
    /// CBR as "0", "1" or "2". ToXmlDocument also writes back to the instance: it can change CBR,
    /// CodecCommands, RecordingFileType, File, ResizeEx, AudioFormat, ExtraPropsXml and ExtraConfig
    /// entries, so calling it changes state.
    /// </summary>
    [Serializable]
    public class Channel
    {
        /// <summary>
        /// Same "label,value" alternation as InternalX264Presets, but without the ^ and $ anchors,
        /// so it also matches inside a longer string.
        /// </summary>
        public const string InternalX264Presets2 = @"(ultrafast,ultrafast|superfast,superfast|veryfast,veryfast|faster,faster|fast,fast|medium,medium|slow,slow|slower,slower|veryslow,veryslow|placebo,placebo)";

        /// <summary>
        /// Anchored, so a string matches only when it is one whole "name,name" pair, for example
        /// "veryfast,veryfast".
        /// </summary>
        public const string InternalX264Presets = @"^(ultrafast,ultrafast|superfast,superfast|veryfast,veryfast|faster,faster|fast,fast|medium,medium|slow,slow|slower,slower|veryslow,veryslow|placebo,placebo)$";

        /// <summary>
        /// Each alternative is a "label,value" pair: the left side is the text to show and the
        /// right side is the preset token, for example "Low Latency,LOW_LATENCY_DEFAULT".
        /// </summary>
        public const string InternalNVENCPresets = "(Default,DEFAULT|High Performance,HP|High Quality,HQ|Low Latency,LOW_LATENCY_DEFAULT|Low Latency High Performance,LOW_LATENCY_HP|Low Latency High Quality,LOW_LATENCY_HQ|Bluray,BD)";

        /// <summary>
        /// Three "label,value" pairs in the same form. "Quality" maps to DEFAULT and "Max Quality"
        /// maps to HQ.
        /// </summary>
        public const string InternalNVENCStreamPresets = "(Performance,HP|Quality,DEFAULT|Max Quality,HQ)";

        /// <summary>
        /// Pairs where the label and the value are both one of the seven P1 to P7 tokens.
        /// </summary>
        public const string InternalNVENCStreamPresetsV12 = "(P1,P1|P2,P2|P3,P3|P4,P4|P5,P5|P6,P6|P7,P7)";

        /// <summary>
        /// Removes every "ex:{paramKey}:value" entry from CodecCommands, ignoring case, unless the
        /// current VCodec matches codecKey. ToXmlDocument uses it to drop encoder-specific
        /// parameters left over after the encoder changes. Both arguments are used as regex text,
        /// so codecKey can be an alternation of several keys.
        /// </summary>
        void cleanupCodecCommands(string paramKey, string codecKey)
        {
            // VCodec is never null because its getter swaps null for "". An empty CodecCommands
            // means there is nothing to strip.
            if (!Regex.IsMatch(VCodec, codecKey) && !string.IsNullOrEmpty(CodecCommands))
            {
                // Only an "&" in front of the entry is consumed, not the one after it. For
                // example, paramKey "name" turns "ex:name:C985&b:6000" into "&b:6000", which keeps
                // its leading "&".
                Regex regex = new Regex(string.Format("(&?ex:{0}:[^&]+)", paramKey), RegexOptions.IgnoreCase);
                CodecCommands = regex.Replace(CodecCommands, "");
            }
        }

        /// <summary>
        /// Empties the inner content of the extra/speex element and stores the result back in
        /// ExtraPropsXml. ToXmlDocument calls it for every audio codec other than Speex.
        /// ExtraPropsXml is left untouched when it is empty, when no speex element can be found, or
        /// when parsing fails.
        /// </summary>
        void ClearSpeexParams()
        {
            if (string.IsNullOrEmpty(ExtraPropsXml))
                return;
            // With no resolver, the parser does not load external DTDs or entities named in the
            // stored XML.
            XmlDocument doc = new XmlDocument { XmlResolver = null };
            try
            {
                doc.LoadXml(ExtraPropsXml);
                XmlNode spxNode = doc.SelectSingleNode("extra/speex");
                // ExtraPropsXml may hold a bare fragment such as "<speex .../>" without the
                // <extra> root, so the text is parsed again inside an <extra> wrapper. A fragment
                // with several top-level elements already throws on the first LoadXml and ends up
                // in the catch.
                if (spxNode == null)
                    doc.LoadXml(string.Format("<extra>{0}</extra>", ExtraPropsXml));
                spxNode = doc.SelectSingleNode("extra/speex");
                if (spxNode != null)
                {
                    spxNode.InnerXml = "";
                    // FirstChild is the root element when the text has no XML declaration, so its
                    // OuterXml is the whole stored document.
                    ExtraPropsXml = doc.FirstChild.OuterXml;
                }
            }
            catch (System.Exception ex)
            {
                // Errors are only logged, and ExtraPropsXml keeps its earlier value.
                Utils.WriteToDebugView($"Failed writing extra properties: {ex}");
            }
        }

        /// <summary>
        /// Reads the Speex options stored as attributes of extra/speex in ExtraPropsXml. Every out
        /// value first gets a default, so a missing attribute or missing element still gives usable
        /// values. When ExtraPropsXml is empty, the method also stores
        /// "&lt;extra&gt;&lt;speex/&gt;&lt;/extra&gt;" in it, so this getter can change state.
        /// ToXmlDocument uses the result to build the Speex codec string.
        /// </summary>
        public void GetSpeexParams(out decimal quality, out bool vbr, out string bitrate, out int complexity, out bool vad, out bool dtx, out bool hp)
        {
            quality = 10m;
            vbr = false;
            bitrate = "42200";
            complexity = 4;
            vad = false;
            dtx = false;
            hp = true;
            XmlDocument doc = new XmlDocument { XmlResolver = null };
            try
            {
                XmlNode spxNode;
                // An empty ExtraPropsXml is filled with a minimal document, so later reads and
                // SetSpeexParams find the element.
                if (string.IsNullOrEmpty(ExtraPropsXml))
                {
                    ExtraPropsXml = "<extra><speex/></extra>";
                    doc.LoadXml(ExtraPropsXml);
                    spxNode = doc.SelectSingleNode("extra/speex");
                }
                else
                {
                    doc.LoadXml(ExtraPropsXml);
                    spxNode = doc.SelectSingleNode("extra/speex");
                    // The wrapped retry covers text that holds speex without an <extra> root.
                    if (spxNode == null)
                    {
                        doc.LoadXml(string.Format("<extra>{0}</extra>", ExtraPropsXml));
                        spxNode = doc.SelectSingleNode("extra/speex");
                    }
                }
                if (spxNode != null)
                {
                    // vbr is read first because it decides which attribute holds the quality
                    // value.
                    vbr = Convert.ToInt32(Utils.GetXmlValueDef(spxNode, "vbr", "0")) != 0;

                    // With vbr="1" and vmrq="7.5", quality is 7.5. With vbr="0" and q="8", quality
                    // is 8. Convert.ToDecimal uses the current culture, and so does the
                    // Convert.ToString that SetSpeexParams uses to write vmrq.
                    quality = Convert.ToDecimal(Utils.GetXmlValueDef(spxNode, vbr ? "vmrq" : "q", "10"));
                    // When there is no abr attribute, the current default "42200" is kept.
                    bitrate = Utils.GetXmlValueDef(spxNode, "abr", bitrate);
                    complexity = Convert.ToInt32(Utils.GetXmlValueDef(spxNode, "complexity", "4"));
                    vad = Convert.ToInt32(Utils.GetXmlValueDef(spxNode, "vad", "0")) != 0;
                    dtx = Convert.ToInt32(Utils.GetXmlValueDef(spxNode, "dtx", "0")) != 0;
                    hp = Convert.ToInt32(Utils.GetXmlValueDef(spxNode, "hp", "1")) != 0;
                }
            }
            catch (System.Exception ex)
            {
                // Values read before the failing step keep what was read. For example, if the
                // complexity attribute is not a number, vbr, quality and bitrate are already set
                // and the rest keep their defaults.
                Utils.WriteToDebugView($"Failed reading extra properties: {ex}");
            }
        }

        /// <summary>
        /// Writes the Speex options as attributes of extra/speex. The element and the document are
        /// created when missing, and ExtraPropsXml is replaced with the serialized root.
        /// GetSpeexParams reads back the same attribute names.
        /// </summary>
        public void SetSpeexParams(decimal quality, bool vbr, string bitrate, int complexity, bool vad, bool dtx, bool hp)
        {
            XmlDocument doc = new XmlDocument { XmlResolver = null };
            try
            {
                XmlNode spxNode;
                if (string.IsNullOrEmpty(ExtraPropsXml))
                {
                    ExtraPropsXml = "<extra><speex/></extra>";
                    doc.LoadXml(ExtraPropsXml);
                    spxNode = doc.SelectSingleNode("extra/speex");
                }
                else
                {
                    doc.LoadXml(ExtraPropsXml);
                    spxNode = doc.SelectSingleNode("extra/speex");
                    if (spxNode == null)
                    {
                        doc.LoadXml(string.Format("<extra>{0}</extra>", ExtraPropsXml));
                        spxNode = doc.SelectSingleNode("extra/speex");
                    }
                    if (spxNode == null)
                    {
                        // The new element goes under the document's first child, whatever that
                        // root is named.
                        spxNode = doc.CreateNode(XmlNodeType.Element, "speex", null);
                        doc.FirstChild.AppendChild(spxNode);
                    }
                }
                if (spxNode != null)
                {
                    Utils.SetAttribute(doc, spxNode, "vbr", vbr ? "1" : "0");
                    // q holds the quality truncated to an integer and vmrq holds it in full. For
                    // example, 7.9 becomes q="7" and vmrq="7.9". GetSpeexParams picks one of them
                    // depending on vbr.
                    Utils.SetAttribute(doc, spxNode, "q", Convert.ToString((int)quality));
                    Utils.SetAttribute(doc, spxNode, "vmrq", Convert.ToString(quality));
                    // The same bitrate string goes into both vbrmax and abr.
                    Utils.SetAttribute(doc, spxNode, "vbrmax", bitrate);
                    Utils.SetAttribute(doc, spxNode, "abr", bitrate);
                    Utils.SetAttribute(doc, spxNode, "complexity", Convert.ToString(complexity));
                    Utils.SetAttribute(doc, spxNode, "vad", vad ? "1" : "0");
                    Utils.SetAttribute(doc, spxNode, "dtx", dtx ? "1" : "0");
                    Utils.SetAttribute(doc, spxNode, "hp", hp ? "1" : "0");
                }
                // The document is written back even when every attribute already had the same
                // value.
                ExtraPropsXml = doc.FirstChild.OuterXml;
            }
            catch (System.Exception ex)
            {
                // On failure ExtraPropsXml may already hold the minimal document set in the empty
                // case, without the new attributes.
                Utils.WriteToDebugView($"Failed writing extra properties: {ex}");
            }
        }

        /// <summary>
        /// Shared by every Channel. ToXmlDocument copies it into the rtmp_h264opt config entry for
        /// CBR output. A negative value stores null instead, and GetExtraConfig leaves null entries
        /// out.
        /// </summary>
        public static sbyte rtmp_h264opt = 1;

        /// <summary>
        /// Stored in ExtraConfig under the rtmp_flashver key, so it is serialized with the rest of
        /// extraConfig.
        /// </summary>
        public string FlashUserAgent
        {
            get { return GetRtmpConfig(RtmpConfig.RtmpConfig_FlashVer); }
            internal set { SetRtmpConfig(RtmpConfig.RtmpConfig_FlashVer, value); }
        }

        /// <summary>
        /// All ExtraConfig writes go through here. When StaticClass.UseBMSDKEnumForPlayout is on,
        /// the RenderDevId key is stored as RenderDevId2 with an escaped value, and GetRtmpConfig
        /// reverses both steps. A null value stays in the dictionary as a null entry, and
        /// GetExtraConfig skips it. An existing key is overwritten.
        /// </summary>
        public void SetRtmpConfig(string configKey, string configValue)
        {
            if (StaticClass.UseBMSDKEnumForPlayout)
                if (RtmpConfig.RenderDevId.Equals(configKey))
                {
                    configKey = RtmpConfig.RenderDevId2;
                    configValue = Utils.SafeEscapeDataString(configValue);
                }
            ExtraConfig[configKey] = configValue;
        }

        /// <summary>
        /// A missing key returns "", never null. Callers such as IsPreInstalled compare the result
        /// directly against "1".
        /// </summary>
        public string GetRtmpConfig(string configKey)
        {
            if (StaticClass.UseBMSDKEnumForPlayout && RtmpConfig.RenderDevId.Equals(configKey))
                configKey = RtmpConfig.RenderDevId2;
            string s = ExtraConfig.ContainsKey(configKey) ? ExtraConfig[configKey] : "";
            // Unescaping applies to any RenderDevId2 lookup, even when the key was asked for by
            // that name directly rather than redirected.
            if (!string.IsNullOrEmpty(s) && RtmpConfig.RenderDevId2.Equals(configKey))
                s = Utils.SafeUnescapeDataString(s);
            return s;
        }

        public string PluginVersion { get; set; }
        /// <summary>
        /// "&amp;"-joined "key:value" encoder parameters that the user supplied. Most ToXmlDocument
        /// branches append them after the generated pairs, and the Quick Sync branch merges them
        /// through ApplyQSTargetUsageToCodecCommands.
        /// </summary>
        public string CodecCommands { get; set; }
        /// <summary>
        /// When not empty, ToXmlDocument skips all generated encoder parameters and uses this text
        /// as it is after the codec name.
        /// </summary>
        public string CodecCommandsCustom { get; set; }
        /// <summary>
        /// Each entry is appended as an "ex:preset" pair in the x264 branch and also saved in the
        /// x264Presets attribute.
        /// </summary>
        public string[] X264Presets { get; set; }

        /// <summary>
        /// In the NVENC branch every entry is written to the same "ex:preset" key, so the last one
        /// is the one sent. The Quick Sync code reads the first entry when Preset is empty.
        /// </summary>
        public string[] NVENCPresets { get; set; }

        public string ServiceName { get; set; }

        public string Name { get; set; }

        public string DisplayName { get; set; }

        public string Description { get; set; }

        public string RtmpUrl { get; set; }
        public string PreferredRtmpUrl { get; set; }
        public string StreamName { get; set; }

        public string ServiceType { get; set; }

        public string ServerUrl { get; set; }

        /// <summary>
        /// Builds the path LocalApplicationData\XSplit\&lt;product&gt;\&lt;user mail&gt;\bwtestlogs
        /// [&lt;name&gt;].txt. The name part is Name with characters that are invalid in paths
        /// replaced by "_", or ServiceName as it is when Name is empty, or the hex hash code of the
        /// instance. The path is not created here.
        /// </summary>
        public string BandwidthTestLogfile
        {
            get
            {
                string dirName = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), $"XSplit\\{StaticClass.ProductNameShort}", ChannelList.UserMail);
                string channelName = string.IsNullOrEmpty(Name) ? ServiceName ?? GetHashCode().ToString("X") : XSplit.CommonUtils.Utils.ReplaceInvalidPathFileCharacters(Name, "_");
                string filename = $"bwtestlogs [{channelName}].txt";
                string resultPath = System.IO.Path.Combine(dirName, filename);
                // A path longer than MAX_PATH keeps its first 254 characters and gets ".txt"
                // added, so a 300-character path becomes 258 characters.
                if (resultPath.Length > MAX_PATH)
                {
                    resultPath = resultPath.Substring(0, MAX_PATH - 6) + ".txt";
                }
                return resultPath;
            }
        }

        internal string Directory { get; set; }

        public string Link { get; set; }

        public string Preset { get; set; }

        public string Framerate { get; set; }

        public string Frametime { get; set; }

        public string FrametimeMode { get; set; }

        public string VBitRate { get; set; }

        public string ABitRate { get; set; }

        string _quality;

        /// <summary>
        /// Returns the stored value only while CBR is exactly "0". A null or non-zero CBR reads as
        /// "", which turns off every Quality-based option in ToXmlDocument.
        /// </summary>
        public string Quality { get { return CBR == "0" ? _quality : ""; } set { _quality = value; } }
        
        string _vCodec;
        public string VCodec
        {
            // Null is replaced with "" on first read, so VCodec can be passed to Regex.IsMatch and
            // Contains without a null check.
            get { return _vCodec ?? (_vCodec = ""); }
            set => _vCodec = value;
        }

        public string Username { get; set; }

        public string Password { get; set; }

        public string StreamChannel { get; set; }

        public string AudioFormat { get; set; }

        public string AudioFormat2 { get; set; }

        public int VideoWidth { get; set; }

        public int VideoHeight { get; set; }

        public string AspectMode { get; set; }

        public bool RecordStream { get; set; }

        public string RecordingFileType { get; set; }

        /// <summary>
        /// A kbps value usually ending in "k", such as "6000k". The encoder branches remove the "k"
        /// for kbps fields, or replace it with "000" for bits per second.
        /// </summary>
        public string MaxBitrate { get; set; }
        /// <summary>
        /// Also a "k"-suffixed value. It becomes kilobytes (divided by 8) for Quick Sync and bits
        /// ("000" appended) for AMD and NVENC.
        /// </summary>
        public string BufferSize { get; set; }
        public string BufferTime { get; set; }
        /// <summary>
        /// Optional XML holding an extra/speex element. ToXmlDocument copies its contents into a
        /// single &lt;extra&gt; child of the channel.
        /// </summary>
        public string ExtraPropsXml { get; set; }

        Dictionary<string, string> _extraConfig;
        /// <summary>
        /// Created on first use. It holds every key written by SetRtmpConfig, including null values
        /// that serialization leaves out.
        /// </summary>
        protected Dictionary<string, string> ExtraConfig
        {
            get { return _extraConfig ?? (_extraConfig = new Dictionary<string, string>()); }
        }

        /// <summary>
        /// The classic Windows path length limit, used to shorten BandwidthTestLogfile.
        /// </summary>
        const int MAX_PATH = 260;
        /// <summary>
        /// The ExtraConfig key behind IsPreInstalled.
        /// </summary>
        const string PreInstalled = "preinst";

        bool _dontUseDefaultMixerResolution;
        /// <summary>
        /// True only when both dimensions are positive and either the global SaveVideoSize switch
        /// or the stored flag is on. Setting it to true with a width of 0 still reads back false.
        /// </summary>
        public bool DontUseDefaultMixerResolution
        {
            get { return (SaveVideoSize || _dontUseDefaultMixerResolution) && VideoHeight > 0 && VideoWidth > 0; }
            set { _dontUseDefaultMixerResolution = value; }
        }

        /// <summary>
        /// Cached once per process on first read and shared with Video, so later changes to the
        /// configuration are not seen.
        /// </summary>
        static bool? saveVideoSize;
        internal static bool SaveVideoSize
        {
            get
            {
                if (!saveVideoSize.HasValue)
                    saveVideoSize = StaticClass.CheckConfig("SAVEVIDEOSIZE", "savevideosize", true);
                return saveVideoSize.Value;
            }
        }

        bool _dontUseDefaultMixerFPS;

        /// <summary>
        /// The getter also updates the stored flag. When SaveVideoFps or the flag is on, it becomes
        /// true only when Frametime is a positive integer: "333333" gives true, and "" or "0" gives
        /// false. Once it has been stored as false with SaveVideoFps off, it stays false until the
        /// setter runs again.
        /// </summary>
        public bool DontUseDefaultMixerFPS
        {
            get
            {
                if (SaveVideoFps || _dontUseDefaultMixerFPS)
                {
                    _dontUseDefaultMixerFPS = !string.IsNullOrEmpty(Frametime);
                    if (_dontUseDefaultMixerFPS)
                    {
                        _dontUseDefaultMixerFPS = int.TryParse(Frametime, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out int ft) && ft > 0;
                    }
                }
                return _dontUseDefaultMixerFPS;
            }
            set { _dontUseDefaultMixerFPS = value; }
        }

        /// <summary>
        /// Cached the same way as saveVideoSize and also used by Video.
        /// </summary>
        static bool? saveVideoFps;
        internal static bool SaveVideoFps
        {
            get
            {
                if (!saveVideoFps.HasValue)
                    saveVideoFps = StaticClass.CheckConfig("SAVEVIDEOFPS", "savevideofps", true);
                return saveVideoFps.Value;
            }
        }

        string _aCodec;
        public string ACodec
        {
            // Like VCodec, a null is replaced with "" on first read. GetAudioCodecStrWithBitrate
            // still turns an empty value into the default AAC codec.
            get { return _aCodec ?? (_aCodec = ""); }
            set => _aCodec = value;
        }

        internal string[] CommandsFiles { get; set; }

        /// <summary>
        /// A positive value writes the delay attribute, and any non-zero value lets
        /// CalculateDelayTime read rtmp_delay.
        /// </summary>
        public int Delay { get; set; }

        public short RunState { get; set; }

        public DateTime StoppedWithDelayTime { get; set; }
        /// <summary>
        /// Filled by CalculateDelayTime from the rtmp_delay config entry.
        /// </summary>
        public int DelayTime { get; set; }

        internal string Token { get; set; }

        string _rebroadcastChannels;

        /// <summary>
        /// Never null; ToXmlDocument writes it only when non-empty.
        /// </summary>
        internal string RebroadcastChannels
        {
            get { return _rebroadcastChannels ?? (_rebroadcastChannels = ""); }
            set => _rebroadcastChannels = value;
        }

        /// <summary>
        /// Inner XML placed inside a &lt;hotkey&gt; child of the channel element when not empty.
        /// </summary>
        public string HotkeyXml { get; set; }
        public string AdsHotkeysXml { get; set; }

        public int ResizeEx { get; set; }
        /// <summary>
        /// "0" selects the quality or variable-rate paths that use Quality. "1" and "2" select
        /// constant bitrate, and "2" also turns on filler data where the encoder supports it.
        /// ToXmlDocument replaces null or "" with "0".
        /// </summary>
        public string CBR { get; set; }
        public bool AdaptiveBR { get; set; }
        public bool TwoPass { get; set; }
        public bool LookAhead { get; set; }
        public bool SpatialAQ { get; set; }
        public bool TemporalAQ { get; set; }
        public string KeyInt { get; set; }
        /// <summary>
        /// Cast to int wherever an encoder needs a whole number, so 2.7 is used as 2.
        /// </summary>
        public decimal BFrames { get; set; }

        /// <summary>
        /// Capability flags that the encoder branches compare with 1, so both null and 0 mean "not
        /// supported". A null MaxBFrames means B-frames are not capped.
        /// </summary>
        public CodecCapProps CodecCaps { get; private set; }

        /// <summary>
        /// Stored as "1" or "". The empty value is left out by GetExtraConfig, so false leaves no
        /// trace in extraConfig.
        /// </summary>
        public bool IsPreInstalled
        {
            get { return GetRtmpConfig(PreInstalled) == "1"; }
            set { SetRtmpConfig(PreInstalled, value ? "1" : ""); }
        }

        public string File { get; set; }

        /// <summary>
        /// Builds a single &lt;HotKey&gt; element. Its name is "Broadcaster_ToggleBroadcast_" plus
        /// Name, so Name "Twitch" gives "Broadcaster_ToggleBroadcast_Twitch". Its localized
        /// description uses DisplayName, or Name when DisplayName is blank.
        /// </summary>
        public static string GetDefaultHotkeyXml(Channel channel)
        {
            string name = channel.Name;
            string displayName = string.IsNullOrWhiteSpace(channel.DisplayName) ? name : channel.DisplayName;
            var xd = new XmlDocument();
            xd.LoadXml("<HotKey/>");
            Xml.SetAttribute(xd, xd.FirstChild, "name", Xml.XmlEscape("Broadcaster_ToggleBroadcast_" + name));
            Xml.SetAttribute(xd, xd.FirstChild, "desc", Xml.XmlEscape(string.Format(Localizer.GetLocalizedText("BroadcasterToggleBroadcast", "Start/stop {0} broadcast"), displayName)));
            return xd.OuterXml;
        }

        public string GetDefaultHotkeyXml()
        {
            return GetDefaultHotkeyXml(this);
        }

        #region Static

        /// <summary>
        /// Key names used with GetRtmpConfig and SetRtmpConfig. These are the keys that appear in
        /// the serialized extraConfig string.
        /// </summary>
        public class RtmpConfig
        {
            public const string SkipStreamChannelCheck = "SkipStreamChannelCheck";
            public const string RenderDevId = "RenderDevId";
            public const string RenderDevId2 = "RenderDevId2";
            public const string RenderDevFormat = "RenderDevFormat";
            public const string RenderClsId = "RenderClsId";
            public const string SaveAnnounceCreds = "SaveAnnounceCreds";
            public const string UseFtl = "useFtl";
            public const string RtmpConfig_OptimizeYT = "optimizeYT";
            public const string RtmpConfig_Opt_SegConv = "opt_segconv";
            public const string RtmpConfig_FlashVer = "rtmp_flashver";
            public const string RtmpConfig_Username = "rtmp_user";
            public const string RtmpConfig_Password = "rtmp_pwd";
            public const string RtmpConfig_NIC = "rtmp_nic";
            public const string RtmpConfig_ForceNIC = "rtmp_forcenic";
            public const string RtmpConfig_DefaultMaxBitrate = "DefaultMaxBitrate";
            public const string RtmpConfig_BwMsgSize = "rtmp_bwmsgsize";
            public const string IsRecordingFilePathSet = "IsRecordingFilePathSet";
            public const string SkipStreamMonitor = "SkipStreamMonitor";
            public const string SkipCheckStreamVsStageResolutionFps = "SkipCheckStreamVsStageResolutionFps";
            public const string IsCpuTestRecordingFile = "IsCpuTestRecordingFile";
            public const string SkipUpdateCaption = "SkipUpdateCaption";
            public const string IsCreatedFromQuery = "IsCreatedFromQuery";
            public const string TargetSceneId = "TargetSceneId";
            public const string EnhancedBroadcasting = "enhbroadcast";
            public const string EnhancedBroadcasting_MaximumBitrateAuto = "enhbroadcast_maxbitrate_auto";
            public const string EnhancedBroadcasting_MaximumBitrate = "enhbroadcast_maxbitrate";
            public const string EnhancedBroadcasting_ReservedEncoderSessionsAuto = "enhbroadcast_resencsessions_auto";
            public const string EnhancedBroadcasting_ReservedEncoderSessions = "enhbroadcast_resencsessions";
            public const string EnhancedBroadcasting_Multicanvas = "enhbroadcast_multicanvas";
            public const string MultitrackVideo = "multitrack_video";
            public const string MultitrackVideo_MaximumBitrateAuto = "multitrack_video_maxbitrate_auto";
            public const string MultitrackVideo_MaximumBitrate = "multitrack_video_maxbitrate";
            public const string MultitrackVideo_ReservedEncoderSessionsAuto = "multitrack_video_resencsessions_auto";
            public const string MultitrackVideo_ReservedEncoderSessions = "multitrack_video_resencsessions";
            public const string RtmpConfig_OptBpmVideo = "opt_bpmvideo";
            public const string RtmpConfig_UseRtmpsUrl = "use_rtmps_url";
            public const string YouTubeDualFormatVerticalStreamKey = "verticalStreamKey";
        }

        /// <summary>
        /// Values stored in RecordingFileType and written to the channel's filetype attribute.
        /// RenderDev and RenderClsId also make ToXmlDocument fill File from the matching config
        /// entry.
        /// </summary>
        public class RecordingFileTypes
        {
            public const string Flv = "flv";
            public const string Mp4 = "mp4";
            public const string Mov = "mov";
            public const string Avi = "avi";
            public const string RenderDev = "renderdev";
            public const string RenderClsId = "renderclsid";
            public const string Ftl = "ftl";
            public const string RtpMpegTs = "rtp_mpegts";
            public const string MpegTs = "mpegts";
            public const string Rtsp = "rtsp";
        }

        /// <summary>
        /// Values for ServiceType. IsWhipServiceType compares against WHIP with exact case.
        /// </summary>
        public class ServiceTypes
        {
            public const string RTMP = "rtmp";
            public const string WHIP = "whip";
            public const string SRT = "srt";
            public const string Default = RTMP;
            public const string RTSP = "rtsp";
        }

        /// <summary>
        /// ExtraConfig key read by CalculateDelayTime.
        /// </summary>
        public const string RTMP_DelayName = "rtmp_delay";
        public const string RTMP_2chName = "rtmp_2ch";

        /// <summary>
        /// Each encoder has a display Name, a Key that appears at the start of VCodec and is
        /// matched as a regex, and for most hardware encoders a short HwCodec id.
        /// GetVideoCodecName, GetHwcodecName and GetVideoCodecKey convert between these.
        /// </summary>
        public const string X264EncoderName = "x264";
        public const string X264EncoderKey = "libx264ext";

        public const string QuickSyncExtEncoderName = "Quick Sync H.264";
        public const string QuickSyncExtEncoderKey = "libh264qsext";
        public const string QuickSync2ExtEncoderKey = "libh264qs2ext";
        public const string QuickSync2ExtEncoderKey_HwCodec = "qsv";

        public const string QuickSyncHevcEncoderName = "Quick Sync H.265";
        public const string QuickSyncHevcEncoderKey = "libhevcqs2ext";
        public const string QuickSyncHevcEncoderKey_HwCodec = "qshevc";

        public const string AV1QuickSyncExtEncoderName = "Quick Sync AV1";
        public const string AV1QuickSync2ExtEncoderKey = "libav1qs2ext";
        public const string AV1QuickSync2ExtEncoderKey_HwCodec = "qsav1";

        public const string VideoCodecEngineExtEncoderName = "AMD VCE H.264";
        public const string VideoCodecEngineExtEncoderKey = "libh264vceext";
        public const string VideoCodecEngine2ExtEncoderKey = "libh264vce2ext";
        public const string VideoCodecEngine2ExtEncoderKey_HwCodec = "vce2";

        public const string VCEHevcEncoderName = "AMD VCE H.265";
        public const string VCEHevcEncoderKey = "libhevcvce2ext";
        public const string VCEHevcEncoderKey_HwCodec = "vcehevc";

        public const string NVENCExtEncoderName = "NVENC H.264";
        public const string NVENCExtEncoderKey = "libh264nvext";
        public const string NVENCExtEncoderKey_HwCodec = "nvenc";
        /// <summary>
        /// A second id that GetVideoCodecKey also maps to the NVENC H.264 key. GetHwcodecName
        /// always returns the first id.
        /// </summary>
        public const string NVENCExtEncoderKey_HwCodec2 = "nvh264";

        public const string NVENCHevcEncoderName = "NVENC H.265";
        public const string NVENCHevcEncoderKey = "libhevcnvext";
        public const string NVENCHevcEncoderKey_HwCodec = "nvhevc";

        public const string AV1NVencExtEncoderName = "NVENC AV1";
        public const string AV1NVencExtEncoderKey = "libav1nvext";
        public const string AV1NVencExtEncoderKey_HwCodec = "nvav1";

        public const string AV1AMDExtEncoderName = "AMD VCE AV1";
        public const string AV1AMDExtEncoderKey = "libav1vce2ext";
        public const string AV1AMDExtEncoderKey_HwCodec = "vceav1";

        public const string AVerMediaHwCaptureFilterName = "AVerMedia HD Capture C985";
        public const string AVerMediaHwCaptureFilterNameP = "AVerMedia C875 Capture";
        public const string AVerMediaHwEncoderName = "AVerMedia H.264 Encoder";
        public const string AVerMediaHwEncoderNameP = "AVerMedia C875 H264 Encoder";
        public const string AVerMediaHwEncoderKey = "libh264aver";

        /// <summary>
        /// Bitrate bounds for the AVerMedia encoder.
        /// </summary>
        public const int AverMediaHwEncoderMaxBitrate = 20000;
        public const int AverMediaHwEncoderMinBitrate = 300;

        /// <summary>
        /// Rate control parameter key shared by the Channel NVENC branch and Video.ToXmlNode.
        /// </summary>
        const string exRateControlMode = "ex:rateControlMode";

        /// <summary>
        /// GetNVProfileFromName maps "main" to 77 and "high" to 100, and these defaults reuse those
        /// values.
        /// </summary>
        public const string VideoCodecEngineExProfileDefault = "77";
        public const string QuickSyncExProfileDefault = "100";
        public const string NVENCExProfileDefault = "100";

        /// <summary>
        /// Name2 returns this channel name without the output suffix.
        /// </summary>
        public const string NdiChannelName = "XBC_NDIStream";

        /// <summary>
        /// Exact keys are checked first. Any other key is then checked with Contains, so a key that
        /// carries parameters still resolves: "libx264ext&amp;ex:preset:veryfast" gives "x264". An
        /// unknown key is returned as it is. A null key matches no case, and the first Contains
        /// call then throws NullReferenceException.
        /// </summary>
        public static string GetVideoCodecName(string key)
        {
            switch (key)
            {
                case QuickSyncExtEncoderKey:
                case QuickSync2ExtEncoderKey:
                    return QuickSyncExtEncoderName;
                case QuickSyncHevcEncoderKey:
                    return QuickSyncHevcEncoderName; 
                case AV1QuickSync2ExtEncoderKey:
                    return AV1QuickSyncExtEncoderName;

                case VideoCodecEngineExtEncoderKey:
                case VideoCodecEngine2ExtEncoderKey:
                    return VideoCodecEngineExtEncoderName;
                case VCEHevcEncoderKey:
                    return VCEHevcEncoderName;
                case AV1AMDExtEncoderKey:
                    return AV1AMDExtEncoderName;

                case NVENCExtEncoderKey:
                    return NVENCExtEncoderName;
                case NVENCHevcEncoderKey:
                    return NVENCHevcEncoderName;
                case AV1NVencExtEncoderKey:
                    return AV1NVencExtEncoderName;

                case AVerMediaHwEncoderKey:
                    return AVerMediaHwEncoderName;
            }

            if (key.Contains(X264EncoderKey))
                return X264EncoderName;
            else if (key.Contains(AV1NVencExtEncoderKey))
                return AV1NVencExtEncoderName;
            else if (key.Contains(AV1QuickSync2ExtEncoderKey))
                return AV1QuickSyncExtEncoderName;
            else if (key.Contains(AV1AMDExtEncoderKey))
                return AV1AMDExtEncoderName;
            else if (key.Contains(QuickSyncExtEncoderKey) || key.Contains(QuickSync2ExtEncoderKey))
                return QuickSyncExtEncoderName;
            else if (key.Contains(QuickSyncHevcEncoderKey))
                return QuickSyncHevcEncoderName;
            else if (key.Contains(NVENCExtEncoderKey))
                return NVENCExtEncoderName;
            else if (key.Contains(NVENCHevcEncoderKey))
                return NVENCHevcEncoderName;
            else if (key.Contains(VideoCodecEngineExtEncoderKey) || key.Contains(VideoCodecEngine2ExtEncoderKey))
                return VideoCodecEngineExtEncoderName;
            else if (key.Contains(VCEHevcEncoderKey))
                return VCEHevcEncoderName;
            else
                return key;
        }

        /// <summary>
        /// Only exact keys of the second-generation encoders have an id. The first-generation Quick
        /// Sync and AMD H.264 keys, x264 and AVerMedia all return null.
        /// </summary>
        public static string GetHwcodecName(string key)
        {
            if (VideoCodecEngine2ExtEncoderKey.Equals(key))
                return VideoCodecEngine2ExtEncoderKey_HwCodec;
            else if (VCEHevcEncoderKey.Equals(key))
                return VCEHevcEncoderKey_HwCodec;
            else if (AV1AMDExtEncoderKey.Equals(key))
                return AV1AMDExtEncoderKey_HwCodec;
            else if (NVENCExtEncoderKey.Equals(key))
                return NVENCExtEncoderKey_HwCodec;
            else if (NVENCHevcEncoderKey.Equals(key))
                return NVENCHevcEncoderKey_HwCodec;
            else if (AV1NVencExtEncoderKey.Equals(key))
                return AV1NVencExtEncoderKey_HwCodec;
            else if (AV1QuickSync2ExtEncoderKey.Equals(key))
                return AV1QuickSync2ExtEncoderKey_HwCodec;
            else if (QuickSync2ExtEncoderKey.Equals(key))
                return QuickSync2ExtEncoderKey_HwCodec;
            else if (QuickSyncHevcEncoderKey.Equals(key))
                return QuickSyncHevcEncoderKey_HwCodec;
            else
                return null;
        }

        /// <summary>
        /// The reverse of GetHwcodecName, plus the alternate NVENC id. An unknown id, or null,
        /// returns null.
        /// </summary>
        public static string GetVideoCodecKey(string hwcodec)
        {
            if (VideoCodecEngine2ExtEncoderKey_HwCodec.Equals(hwcodec))
                return VideoCodecEngine2ExtEncoderKey;
            else if (VCEHevcEncoderKey_HwCodec.Equals(hwcodec))
                return VCEHevcEncoderKey;
            else if (AV1AMDExtEncoderKey_HwCodec.Equals(hwcodec))
                return AV1AMDExtEncoderKey;
            else if (NVENCExtEncoderKey_HwCodec.Equals(hwcodec) || NVENCExtEncoderKey_HwCodec2.Equals(hwcodec))
                return NVENCExtEncoderKey;
            else if (NVENCHevcEncoderKey_HwCodec.Equals(hwcodec))
                return NVENCHevcEncoderKey;
            else if (AV1NVencExtEncoderKey_HwCodec.Equals(hwcodec))
                return AV1NVencExtEncoderKey;
            else if (AV1QuickSync2ExtEncoderKey_HwCodec.Equals(hwcodec))
                return AV1QuickSync2ExtEncoderKey;
            else if (QuickSync2ExtEncoderKey_HwCodec.Equals(hwcodec))
                return QuickSync2ExtEncoderKey;
            else if (QuickSyncHevcEncoderKey_HwCodec.Equals(hwcodec))
                return QuickSyncHevcEncoderKey;
            else
                return null;
        }
        #endregion

        /// <summary>
        /// Serializes the channel. It fills a fixed skeleton with channel attributes, then builds
        /// the video codec command line either from CodecCommandsCustom or from one encoder branch
        /// chosen by matching VCodec in this order: AVerMedia, Quick Sync AV1, Quick Sync
        /// H.264/HEVC, AMD, NVENC, and finally x264 or any other codec. It then adds the Videos,
        /// audio, recording, extra, Speex and hotkey data. Name and ServiceName must not be null,
        /// because both are dereferenced.
        /// </summary>
        public XmlDocument ToXmlDocument()
        {
            var xd = new XmlDocument { XmlResolver = null };
            // The skeleton has exactly one video and one audio element. Their empty attributes are
            // placeholders that are overwritten later.
            xd.LoadXml("<channel><configuration><video codec=\"\" framerate=\"\" /><audio bitrate=\"\" /></configuration></channel>");
            var xnChannel = xd.SelectSingleNode("channel");
            Utils.SetAttribute(xd, xnChannel, "pluginVersion", PluginVersion);
            Utils.SetAttribute(xd, xnChannel, "serviceName", ServiceName);

            // Name.Trim() throws when Name is null. DisplayName falls back to the trimmed Name.
            Utils.SetAttribute(xd, xnChannel, "name", Name.Trim());
            Utils.SetAttribute(xd, xnChannel, "displayName", string.IsNullOrEmpty(DisplayName) ? Name.Trim() : DisplayName.Trim());
            Utils.SetAttribute(xd, xnChannel, "description", Description);

            Utils.SetAttribute(xd, xnChannel, "rtmpUrl", RtmpUrl);
            Utils.SetAttribute(xd, xnChannel, "serviceType", ServiceType);
            Utils.SetAttribute(xd, xnChannel, "serverUrl", ServerUrl);
            if (!string.IsNullOrEmpty(PreferredRtmpUrl))
                Utils.SetAttribute(xd, xnChannel, "preferredRtmpUrl", PreferredRtmpUrl);
            Utils.SetAttribute(xd, xnChannel, "streamName", StreamName);
            Utils.SetAttribute(xd, xnChannel, "link", Link);
            Utils.SetAttribute(xd, xnChannel, "username", Username);
            Utils.SetAttribute(xd, xnChannel, "password", Password);
            Utils.SetAttribute(xd, xnChannel, "channel", string.IsNullOrEmpty(StreamChannel) ? "" : StreamChannel.Trim());
            
            // The default is written to the instance itself, so every later CBR.Equals call here
            // has a non-null value.
            if (CBR == null || CBR == "") CBR = "0";

            // && binds tighter than ||, so this runs when CBR is "2", or when CodecCommands
            // contains "nal-hrd:cbr" in any case.
            if (CBR == "2" || !string.IsNullOrEmpty(CodecCommands) && Regex.IsMatch(CodecCommands, "nal-hrd:cbr", RegexOptions.IgnoreCase))
            {
                // These entries must be set before GetExtraConfig runs below so that they appear
                // in the extraConfig attribute.
                SetRtmpConfig("rtmp_maxlat", "0");
                SetRtmpConfig("rtmp_h264opt", rtmp_h264opt >= 0 ? rtmp_h264opt.ToString() : null);
            }
            else
            {
                // Null values stay in ExtraConfig but are left out of the serialized string.
                SetRtmpConfig("rtmp_maxlat", null);
                SetRtmpConfig("rtmp_h264opt", null);
            }
            // A dictionary that holds only null or empty values still passes this test and writes
            // an empty attribute.
            if (ExtraConfig.Count > 0)
                Utils.SetAttribute(xd, xnChannel, "extraConfig", GetExtraConfig(false));
            if (!string.IsNullOrEmpty(Directory))
                Utils.SetAttribute(xd, xnChannel, "directory", Directory);
            XmlNodeList nodeList = xnChannel.SelectNodes("configuration/video");
            // The first video node receives all channel-level video attributes. nodeList is used
            // again when Videos is empty.
            XmlNode xnV = nodeList.Item(0);
            // Collects the encoder command line: the codec name, then "&key:value" pairs. It ends
            // up in the codec attribute.
            var extras = new StringBuilder();
            float fFrameTime;
            // The parse uses NumberStyles.Integer, so a value with a decimal point leaves
            // fFrameTime at 0. Every later "10000000 / fFrameTime" then yields float infinity, and
            // those steps are skipped by their IsInfinity checks. Here Framerate holds a frame
            // duration in 100 ns units: "333333" gives 10000000 / 333333 ≈ 30 frames per second.
            float.TryParse(Framerate, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out fFrameTime);


            #region Video
            float fKeyInt;
            // Case-insensitive, and it throws when ServiceName is null. Local recordings get their
            // own rules in the Quick Sync AV1 and NVENC branches.
            bool isLocalRec = ServiceName.Equals("LocalRecording", StringComparison.InvariantCultureIgnoreCase);

            var isNVENCAv1 = Regex.IsMatch(VCodec, AV1NVencExtEncoderKey);

            // Generated parameters are used only when no custom command string is set.
            if (string.IsNullOrEmpty(CodecCommandsCustom))
            {
                // Drops a leftover ex:name unless the AVerMedia encoder is selected, and drops
                // ex:ADAPTERID unless one of the ten listed hardware encoder keys matches VCodec.
                cleanupCodecCommands("name", AVerMediaHwEncoderKey);
                cleanupCodecCommands("ADAPTERID", string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}",
                    NVENCExtEncoderKey,
                    NVENCHevcEncoderKey,
                    QuickSyncExtEncoderKey,
                    QuickSync2ExtEncoderKey,
                    QuickSyncHevcEncoderKey,
                    AV1QuickSync2ExtEncoderKey,
                    AV1NVencExtEncoderKey,
                    VideoCodecEngine2ExtEncoderKey,
                    VCEHevcEncoderKey,
                    AV1AMDExtEncoderKey));

                // In the AVerMedia branch the codec name is the bare key. Only the device name
                // entry is copied from CodecCommands.
                if (Regex.IsMatch(VCodec, AVerMediaHwEncoderKey))
                {
                    extras.Append(AVerMediaHwEncoderKey);
                    // The pattern needs a leading "&", so an ex:name entry at the very start of
                    // CodecCommands is not copied.
                    var rx = new Regex(@"(&ex:name:[^&]+)", RegexOptions.IgnoreCase);
                    var sm = rx.Match(CodecCommands).Value;
                    if (!string.IsNullOrEmpty(sm))
                        extras.Append(sm);
                    // Framerate here is a frame duration in 100 ns units, so the rate is given as
                    // a fraction: "333333" gives "10000000/333333".
                    if (!string.IsNullOrEmpty(Framerate))
                        extras.Append("&ex:fps:10000000/" + Framerate);
                    if (Utils.IsGopSupported)
                    {
                        // gopsec comes from ExtraConfig. A missing or non-numeric value counts as
                        // 0, which selects the fixed "g:300" below. For example, gopsec "2" with
                        // Framerate "333333" gives about 30 fps and "g:60".
                        if (!float.TryParse(GetRtmpConfig("gopsec"), NumberStyles.Float, NumberFormatInfo.InvariantInfo, out fKeyInt))
                            fKeyInt = 0;
                        if (fKeyInt > 0)
                        {
                            float fps = 10000000 / fFrameTime;
                            if (!float.IsInfinity(fps))
                                extras.AppendFormat("&g:{0}", Math.Round(fps * fKeyInt));
                        }
                        else
                            extras.AppendFormat("&g:{0}", 300);
                    }
                    // The bitrate is sent in bits per second, so "6000k" becomes "6000000".
                    // MaxBitrate must not be null here, because Regex.Replace throws on a null
                    // input.
                    Utils.SetAttribute(xd, xnV, "bitrate", Regex.Replace(MaxBitrate, "k", "000", RegexOptions.IgnoreCase));
                }
                else if (Regex.IsMatch(VCodec, AV1QuickSync2ExtEncoderKey))
                {
                    // Local recordings with Quick Sync AV1 are forced into an MP4 file on the
                    // instance.
                    if (isLocalRec)
                        RecordingFileType = RecordingFileTypes.Mp4;
                    // The whole VCodec string starts the command line, including any parameters it
                    // carries.
                    extras.Append(VCodec);
                    string szMaxBitrate = null;
                    if (!string.IsNullOrEmpty(MaxBitrate))
                        szMaxBitrate = Regex.Replace(MaxBitrate, "k", "", RegexOptions.IgnoreCase);
                    // GOP length in frames is fps times KeyInt seconds. For example, KeyInt "2" at
                    // 30 fps gives 60.
                    if (!string.IsNullOrEmpty(KeyInt) && float.TryParse(KeyInt, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out fKeyInt))
                    {
                        float fps = 10000000 / fFrameTime;
                        if (!float.IsInfinity(fps))
                            extras.AppendFormat("&ex:GopPicSize:{0}", Math.Round(fps * fKeyInt));
                    }
                    if (!string.IsNullOrEmpty(Framerate))
                        extras.Append("&ex:fps:10000000/" + Framerate);
                    // Always added in this branch, for streaming and for local recording alike.
                    extras.Append("&ex:inmemory:1");
                    if (isLocalRec == false)
                    {
                        if (!string.IsNullOrEmpty(szMaxBitrate))
                            extras.Append("&ex:bitrate:" + szMaxBitrate);
                        // The kilobit buffer is divided by 8 to get kilobytes. "12000k" gives
                        // BufferSizeInKB:1500, and an unparseable value still writes 0.
                        if (!string.IsNullOrEmpty(BufferSize))
                        {
                            var szBufSize = Regex.Replace(BufferSize, "k", "", RegexOptions.IgnoreCase);
                            int iBufSize = 0;
                            if (decimal.TryParse(szBufSize, NumberStyles.AllowDecimalPoint, NumberFormatInfo.InvariantInfo, out decimal dBufSize))
                                iBufSize = (int)(dBufSize / 8);
                            extras.Append("&ex:BufferSizeInKB:" + iBufSize.ToString());
                        }
                        // One second of data at the maximum bitrate, in kilobytes. "6000k" gives
                        // 750. A null or unparseable MaxBitrate writes 0.
                        int iInitialDelay = 0;
                        if (decimal.TryParse(szMaxBitrate, NumberStyles.AllowDecimalPoint, NumberFormatInfo.InvariantInfo, out decimal dKbps))
                            iInitialDelay = (int)(dKbps / 8);
                        extras.Append("&ex:InitialDelayInKB:" + iInitialDelay.ToString());
                    }
                    else
                    { //Local Recording
                        // Local recording sends MBBRC:16 whenever a KeyInt is set, instead of the
                        // GOP-based values used for streaming.
                        if (!string.IsNullOrEmpty(KeyInt))
                            extras.Append("&ex:MBBRC:16");
                        if (!CBR.Equals("0"))
                        {
                            extras.Append("&ex:rc_method:14"); //QVBR
                            if (!string.IsNullOrEmpty(szMaxBitrate))
                            {
                                int iInitialDelay = 0;
                                if (decimal.TryParse(szMaxBitrate, NumberStyles.AllowDecimalPoint, NumberFormatInfo.InvariantInfo, out decimal dKbps))
                                    iInitialDelay = (int)(dKbps / 10 * 9);
                                extras.Append("&ex:InitialDelayInKB:" + iInitialDelay.ToString());
                                extras.Append("&ex:TargetKbps:" + szMaxBitrate);
                                extras.Append("&ex:MaxKbps:" + szMaxBitrate);
                                extras.Append("&ex:BufferSizeInKB:" + szMaxBitrate);
                            }
                            if (!string.IsNullOrEmpty(Quality))
                                extras.Append("&ex:QVBRQuality:" + Quality);
                        }
                    }
                    // User commands follow the generated pairs, so the same key can appear twice
                    // in the command line.
                    if (!string.IsNullOrEmpty(CodecCommands))
                        extras.Append("&" + CodecCommands);
                    // The attribute keeps only the user's commands, not the generated ones, so a
                    // later load does not duplicate them.
                    Utils.SetAttribute(xd, xnV, "codecCommands", CodecCommands);
                }
                else if (Regex.IsMatch(VCodec, string.Format(@"{0}|{1}|{2}", QuickSyncExtEncoderKey, QuickSync2ExtEncoderKey, QuickSyncHevcEncoderKey)))
                {
                    // This branch covers the two Quick Sync H.264 keys and Quick Sync HEVC.
                    extras.Append(VCodec);                        
                    var isHevc = Regex.IsMatch(VCodec, QuickSyncHevcEncoderKey);

                    string szMaxBitrate = null;
                    if (!string.IsNullOrEmpty(MaxBitrate))
                        szMaxBitrate = Regex.Replace(MaxBitrate, "k", "", RegexOptions.IgnoreCase);
                    // In quality mode, the maximum goes to ex:maxkbps and Quality goes to
                    // ex:bitrate. With CBR, "6000k" gives ex:bitrate:6000 in kbps and b:6000000 in
                    // bits per second.
                    if (CBR.Equals("0"))
                    {
                        if (!string.IsNullOrEmpty(szMaxBitrate))
                            extras.Append("&ex:maxkbps:" + szMaxBitrate);
                        if (!string.IsNullOrEmpty(Quality))
                            extras.Append("&ex:bitrate:" + Quality);
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(szMaxBitrate))
                            extras.Append("&ex:bitrate:" + szMaxBitrate);
                        if (!string.IsNullOrEmpty(szMaxBitrate))
                            extras.Append("&b:" + szMaxBitrate + "000");
                    }
                    if (!string.IsNullOrEmpty(KeyInt) && float.TryParse(KeyInt, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out fKeyInt))
                    {
                        float fps = 10000000 / fFrameTime;
                        if (!float.IsInfinity(fps))
                            extras.AppendFormat("&ex:GopPicSize:{0}", Math.Round(fps * fKeyInt));
                    }
                    if (!string.IsNullOrEmpty(BufferSize))
                    {
                        var szBufSize = Regex.Replace(BufferSize, "k", "", RegexOptions.IgnoreCase);
                        int iBufSize = 0;
                        if (decimal.TryParse(szBufSize, NumberStyles.AllowDecimalPoint, NumberFormatInfo.InvariantInfo, out decimal dBufSize))
                            iBufSize = (int)(dBufSize / 8);
                        extras.Append("&ex:BufferSizeInKB:" + iBufSize.ToString());
                    }

                    // HEVC uses profile "1". H.264 uses the default 100.
                    extras.AppendFormat("&ex:profile:{0}", isHevc ? "1" : QuickSyncExProfileDefault);

                    // WHIP streams use 1, others use 4. With enhanced broadcasting on, and no
                    // WHIP, the value is BFrames + 1, so 2 B-frames give 3.
                    int gopRefDist = IsWhipServiceTypeNow ? 1 : 4;
                    if (!IsWhipServiceTypeNow && GetRtmpConfig(RtmpConfig.EnhancedBroadcasting) == "1")
                        gopRefDist = (int)BFrames + 1;
                    extras.Append(string.Format("&ex:GopRefDist:{0}", gopRefDist));
                    extras.Append("&ex:BRefType:2");
                    extras.Append("&ex:MBBRC:32");

                    int iInitialDelay = 0;
                    if (decimal.TryParse(szMaxBitrate, NumberStyles.AllowDecimalPoint, NumberFormatInfo.InvariantInfo, out decimal dKbps))
                        iInitialDelay = (int)(dKbps / 8);
                    extras.Append("&ex:InitialDelayInKB:" + iInitialDelay.ToString());

                    // Returns CodecCommands rebuilt with a normalized or added ex:TargetUsage.
                    // When it is not empty it already includes the user's commands, which is why
                    // this branch never appends CodecCommands on its own. It is empty only when
                    // CodecCommands is empty and neither Preset nor the first NVENC preset gives a
                    // value.
                    var preset = ApplyQSTargetUsageToCodecCommands(CodecCommands, Preset, NVENCPresets);
                    if (string.IsNullOrEmpty(preset))
                    {
                        // The same lookup as inside ApplyQSTargetUsageToCodecCommands: Preset
                        // first, then the first NVENC preset when Preset is null or empty.
                        string targetUsage = GetQSTargetUsageValueFromName(Preset);
                        if (string.IsNullOrEmpty(targetUsage) && NVENCPresets != null && NVENCPresets.Length > 0)
                            targetUsage = GetQSTargetUsageValueFromName(NVENCPresets[0]);
                        if (!string.IsNullOrEmpty(targetUsage))
                            extras.Append("&ex:TargetUsage:" + targetUsage);
                    }
                    else
                        extras.Append("&" + preset);

                    Utils.SetAttribute(xd, xnV, "codecCommands", CodecCommands);
                }
                else if (Regex.IsMatch(VCodec, $"{VideoCodecEngineExtEncoderKey}|{VideoCodecEngine2ExtEncoderKey}|{VCEHevcEncoderKey}|{AV1AMDExtEncoderKey}"))
                {
                    // Parameter names depend on the AMD variant. The first-generation H.264 key
                    // uses "encRateControl..." and "enc..." names, VCE2 uses names without a
                    // prefix, and HEVC and AV1 add "Hevc" or "Av1" in front.
                    extras.Append(VCodec);
                    var isVce2 = Regex.IsMatch(VCodec, VideoCodecEngine2ExtEncoderKey);
                    var isHevc = Regex.IsMatch(VCodec, VCEHevcEncoderKey);
                    var isAv1 = Regex.IsMatch(VCodec, AV1AMDExtEncoderKey);
                    var prefix = isAv1 ? "Av1" : isHevc ? "Hevc" : "";

                    // The rate is rounded to whole frames per second and written as "fps,1".
                    // Framerate "333333" gives "&ex:FrameRate:30,1" for VCE2 and
                    // "&ex:HevcFrameRate:30,1" for HEVC. A zero frame time skips it.
                    if (fFrameTime > 0.0f)
                    {
                        extras.AppendFormat($"&ex:{(isAv1 || isVce2 || isHevc ? $"{prefix}FrameRate" : "encRateControlFrameRateNumerator")}:{Convert.ToInt32(Math.Round(10000000 / fFrameTime, 0))},1");
                    }

                    string szMaxBitrate = null;
                    if (!string.IsNullOrEmpty(MaxBitrate))
                        szMaxBitrate = Regex.Replace(MaxBitrate, "k", "", RegexOptions.IgnoreCase);
                    // In quality mode the target bitrate comes from Quality with "000" appended.
                    // In CBR mode it comes from MaxBitrate, so "6000k" gives TargetBitrate:6000000
                    // and b:6000000.
                    if (CBR.Equals("0"))
                    {
                        if (!string.IsNullOrEmpty(szMaxBitrate))
                            extras.AppendFormat($"&ex:{(isAv1 || isVce2 || isHevc ? $"{prefix}PeakBitrate" : "encRateControlPeakBitRate")}:{szMaxBitrate}");
                        if (!string.IsNullOrEmpty(Quality))
                            extras.AppendFormat($"&ex:{(isAv1 || isVce2 || isHevc ? $"{prefix}TargetBitrate" : "encRateControlTargetBitRate")}:{Quality + "000"}");
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(szMaxBitrate))
                            extras.AppendFormat($"&ex:{(isAv1 || isVce2 || isHevc ? $"{prefix}TargetBitrate" : "encRateControlTargetBitRate")}:{szMaxBitrate + "000"}");
                        if (!string.IsNullOrEmpty(szMaxBitrate))
                            extras.Append("&b:" + szMaxBitrate + "000");
                        // Each variant gets its own rate control value and filler data key. The
                        // Video class labels these values as CBR.
                        if (isAv1)
                            extras.Append($"&ex:{prefix}RateControlMethod:3&ex:{prefix}FillerData:1");
                        else if (isHevc)
                            extras.Append($"&ex:{prefix}RateControlMethod:3&ex:{prefix}FillerDataEnable:1");
                        else if (isVce2)
                            extras.Append($"&ex:{prefix}RateControlMethod:1&ex:{prefix}FillerDataEnable:1");
                        else
                            extras.Append("&ex:encRateControlMethod:3");
                    }
                    // GOP length in frames goes to GOPSize for AV1 and HEVC, IDRPeriod for VCE2,
                    // or encIDRPeriod and encIPicPeriod for the first-generation key. Without a
                    // usable KeyInt, the same key gets a fixed 30.
                    if (!string.IsNullOrEmpty(KeyInt) && float.TryParse(KeyInt, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out fKeyInt))
                    {
                        float fps = 10000000 / fFrameTime;
                        if (!float.IsInfinity(fps))
                        {
                            var framesCount = Math.Round(fps * fKeyInt);
                            if (isAv1 || isHevc)
                                extras.AppendFormat($"&ex:{prefix}GOPSize:{framesCount}");
                            else if (isVce2)
                                extras.AppendFormat("&ex:{0}:{1}", "IDRPeriod", framesCount);
                            else
                            {
                                extras.AppendFormat("&ex:{0}:{1}", "encIDRPeriod", framesCount);
                                // The format text refers only to {1}, so encIPicPeriod receives
                                // framesCount and the first argument is not used.
                                extras.AppendFormat("&ex:encIPicPeriod:{1}", isAv1 || isHevc ? prefix + "GOPSize" : isVce2 ? "IDRPeriod" : "encIDRPeriod", framesCount);
                            }
                        }
                    }
                    else
                        extras.AppendFormat($"&ex:{(isAv1 || isHevc ? $"{prefix}GOPSize" : isVce2 ? "IDRPeriod" : "encIDRPeriod")}:30");
                    // Buffer size in bits: "12000k" gives VBVBufferSize:12000000.
                    if (!string.IsNullOrEmpty(BufferSize))
                        extras.AppendFormat($"&ex:{(isAv1 || isVce2 || isHevc ? $"{prefix}VBVBufferSize" : "encVBVBufferSize")}:{Regex.Replace(BufferSize, "k", "", RegexOptions.IgnoreCase) + "000"}");

                    // HEVC and AV1 use "1". VCE2 and the first-generation key use 77.
                    extras.AppendFormat($"&ex:{(isVce2 || isHevc || isAv1 ? $"{prefix}Profile" : "profile")}:{(isHevc || isAv1 ? "1" : VideoCodecEngineExProfileDefault)}");
                    // AV1's key has no "Enable" suffix. The value comes from the global
                    // StaticClass.VceHmqBoostEnable switch.
                    extras.AppendFormat($"&ex:{prefix}HighMotionQualityBoost{(!isAv1 ? "Enable":"")}:{(StaticClass.VceHmqBoostEnable ? '1' : '0')}");

                    // B-frame options are sent only for VCE2, and only when the capabilities
                    // report 1. BFrames 2 sets both counts to 2 and turns on AdaptiveMiniGOP.
                    if (isVce2 && CodecCaps.SupportBFrames == 1)
                    {
                        extras.AppendFormat("&ex:MaxConsecutiveBPictures:{0}&ex:BPicturesPattern:{0}", (int)BFrames);
                        if (BFrames > 0.0m) extras.AppendFormat("&ex:AdaptiveMiniGOP:1");
                    }

                    if (!string.IsNullOrEmpty(CodecCommands))
                        extras.Append("&" + CodecCommands);
                    Utils.SetAttribute(xd, xnV, "codecCommands", CodecCommands);
                }
                else if (Regex.IsMatch(VCodec, $"{NVENCExtEncoderKey}|{AV1NVencExtEncoderKey}|{NVENCHevcEncoderKey}"))
                {
                    // VCodec is split into the codec name and a dictionary of the parameters that
                    // follow it. The dictionary is updated below and joined back into the command
                    // line.
                    var nvencParams = Utils.ParseEncoderParams(VCodec, out string codecName);

                    extras.Append(codecName);
                    if (isNVENCAv1 && isLocalRec)
                        RecordingFileType = RecordingFileTypes.Mp4;

                    // Every NVENC preset overwrites the same ex:preset entry, so ["p5","p7"] sends
                    // p7 and stores "&p5&p7" in the nvencPresets attribute.
                    if (!isLocalRec)
                    {
                        var sbPresets = new StringBuilder();
                        if (NVENCPresets != null && NVENCPresets.Length > 0)
                        {
                            foreach (var p in NVENCPresets)
                            {
                                nvencParams["ex:preset"] = p;
                                sbPresets.Append("&" + p);
                            }
                        }
                        Utils.SetAttribute(xd, xnV, "nvencPresets", sbPresets.ToString());
                    }
                    
                    string szMaxBitrate = null;
                    if (!string.IsNullOrEmpty(MaxBitrate))
                        szMaxBitrate = Regex.Replace(MaxBitrate, "k", "", RegexOptions.IgnoreCase);

                    // Only a positive whole number is converted to bits per second: "6000k" gives
                    // 6000000. A value such as "6000.5k" sets no average.
                    if (
                        int.TryParse(
                        szMaxBitrate, 
                        NumberStyles.Integer, 
                        NumberFormatInfo.InvariantInfo, 
                        out int maxBitrate) 
                        && maxBitrate > 0)
                    {
                         nvencParams["ex:averageBitRate"] = (maxBitrate * 1000).ToString(NumberFormatInfo.InvariantInfo);
                    }

                    // In quality mode ex:maxBitRate gets the kbps number as it is. For streaming,
                    // the rate control mode becomes 32 when TwoPass is on and 1 otherwise. For
                    // local recordings the mode already in VCodec's parameters is left alone.
                    if (CBR.Equals("0"))
                    {
                        if (!string.IsNullOrEmpty(szMaxBitrate))
                            nvencParams["ex:maxBitRate"] = szMaxBitrate;
                        
                        if (!isLocalRec)
                            nvencParams[exRateControlMode] = TwoPass ? "32" : "1";
                        else if (!isLocalRec)
                            nvencParams[exRateControlMode] = "1";
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(szMaxBitrate))
                        {
                            // b, ex:maxBitRate and ex:averageBitRate all get the bits-per-second
                            // value. Video.FromXmlNode later reads three equal values as CBR "1".
                            nvencParams["b"] = nvencParams["ex:maxBitRate"] = nvencParams["ex:averageBitRate"];
                        }
                        nvencParams[exRateControlMode] = TwoPass ? "16" : "2";

                        // CBR "2" is the only case that asks for filler data.
                        if (CBR == "2")
                            nvencParams["ex:enableFillerDataInsertion"] = "1";


                    }

                    // With the newer preset set or AV1, the combined modes are split into a base
                    // mode plus ex:multiPass:1. For example, two-pass CBR's 16 becomes mode 2 with
                    // multiPass 1.
                    if (!isLocalRec && (StaticClass.IsNVENCSDK12PresetAvail || isNVENCAv1))
                    {
                        if (nvencParams.TryGetValue(exRateControlMode, out string twopass))
                        {
                            bool multipass;
                            if (multipass = "32".Equals(twopass)) //enhanced vbr
                                nvencParams[exRateControlMode] = "1";
                            else if (multipass = "16".Equals(twopass))
                                nvencParams[exRateControlMode] = "2";
                            if (multipass)
                                nvencParams["ex:multiPass"] = "1";
                        }
                    }
                    
                    Utils.SetAttribute(xd, xnV, "twoPass", TwoPass ? "1" : "0");

                    if (!isLocalRec)
                    {
                        // B-frames are capped at the reported maximum and sent as the P-frame
                        // interval, which is B-frames + 1. BFrames 3 with MaxBFrames 2 gives
                        // frameIntervalP 3.
                        if (CodecCaps.MaxBFrames.HasValue)
                            nvencParams["ex:frameIntervalP"] = (Math.Min(CodecCaps.MaxBFrames.Value, BFrames) + 1).ToString();
                        else
                            nvencParams["ex:frameIntervalP"] = (BFrames + 1).ToString();
                        Utils.SetAttribute(xd, xnV, "bFrames", BFrames.ToString());
                        // Lookahead needs both the user option and capability 1. Otherwise both
                        // keys are removed, so values carried in VCodec do not survive.
                        if (LookAhead && CodecCaps.SupportLookahead == 1)
                        {
                            nvencParams["ex:enableLookahead"] = "1";
                            nvencParams["ex:lookaheadDepth"] = StaticClass.NvencParamLookaheadDepth;
                        }
                        else
                        {
                            nvencParams.Remove("ex:enableLookahead");
                            nvencParams.Remove("ex:lookaheadDepth");
                        }
                        Utils.SetAttribute(xd, xnV, "lookAhead", LookAhead && CodecCaps.SupportLookahead == 1 ? "1" : "0");

                        if (SpatialAQ)
                        {
                            nvencParams["ex:enableAQ"] = "1";
                        }
                        // The attribute records the user option even though the parameter is only
                        // added when SpatialAQ is on.
                        Utils.SetAttribute(xd, xnV, "spatialAQ", SpatialAQ ? "1" : "0");

                        //TemporalAQ
                        if (TemporalAQ && CodecCaps.SupportTemporalAQ == 1)
                        {
                            nvencParams["ex:enableTemporalAQ"] = "1";
                        }
                        Utils.SetAttribute(xd, xnV, "temporalAQ", TemporalAQ && CodecCaps.SupportTemporalAQ == 1 ? "1" : "0");
                    }
                    else
                    { //Local Recording; modify current value if necessary
                        // For local recordings the existing P-frame interval is only capped, both
                        // in the parsed parameters and in the CodecCommands text, so both places
                        // agree with MaxBFrames.
                        if (CodecCaps.MaxBFrames.HasValue)
                        {
                            if (nvencParams.ContainsKey("ex:frameIntervalP")
                                && int.TryParse(nvencParams["ex:frameIntervalP"], NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out int ifip)
                                && ifip > CodecCaps.MaxBFrames.Value + 1)
                            {
                                nvencParams["ex:frameIntervalP"] = (CodecCaps.MaxBFrames.Value + 1).ToString();
                            }
                            if (!string.IsNullOrEmpty(CodecCommands))
                            {
                                // Group 1 holds the optional "&" and the key, and group 2 holds
                                // the value. Replace keeps group 1 and swaps the value. For
                                // example, with MaxBFrames 2, "ex:frameIntervalP:5" becomes
                                // "ex:frameIntervalP:3".
                                var rx = new Regex(string.Format(@"(&?ex:{0}):([^&]+)", "frameIntervalP"), RegexOptions.IgnoreCase);
                                var m = rx.Match(CodecCommands ?? "");
                                if (m.Groups.Count >= 3
                                    && !string.IsNullOrEmpty(m.Groups[1].Value)
                                    && !string.IsNullOrEmpty(m.Groups[2].Value)
                                    )
                                {
                                    if (int.TryParse(m.Groups[2].Value, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out int value)
                                        && value > CodecCaps.MaxBFrames.Value + 1
                                        )
                                    {
                                        // After string.Format the replacement text is "${1}:N".
                                        // The doubled braces keep the group reference from being
                                        // read as a format item.
                                        CodecCommands = rx.Replace(CodecCommands, string.Format(@"${{1}}:{0}", CodecCaps.MaxBFrames.Value + 1));
                                    }
                                }
                            }
                        }

                    }


                    if (!string.IsNullOrEmpty(KeyInt) && float.TryParse(KeyInt, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out fKeyInt))
                    {
                        float fps = 10000000 / fFrameTime;
                        if (!float.IsInfinity(fps))
                        {
                            // Local recordings always use 250 frames. Streaming uses fps times
                            // KeyInt, so 30 fps and 2 s give 60 for both gopLength and idrPeriod.
                            var framesCount = isLocalRec ? 250 : Math.Round(fps * fKeyInt);
                            nvencParams["ex:gopLength"] = framesCount.ToString(NumberFormatInfo.InvariantInfo);
                            nvencParams["ex:idrPeriod"] = framesCount.ToString(NumberFormatInfo.InvariantInfo);
                        }
                    }
                    else if (isLocalRec)
                    {
                        nvencParams["ex:gopLength"] = "250";
                        nvencParams["ex:idrPeriod"] = "250";
                    }
                    if (!string.IsNullOrEmpty(BufferSize))
                    {
                        // Buffer size in bits: "12000k" gives "12000000".
                        var vbvbufsize = Regex.Replace(BufferSize, "k", "", RegexOptions.IgnoreCase) + "000";                        
                        nvencParams["ex:vbvBufferSize"] = vbvbufsize;
                    }

                    // The default profile is added only when VCodec did not already carry one.
                    if (!nvencParams.ContainsKey("ex:profile"))
                        nvencParams["ex:profile"] = NVENCExProfileDefault;

                    // The merged parameters come first and the user's CodecCommands follow, so a
                    // user value can repeat a key.
                    extras.Append("&" + nvencParams.ToString("&", ":"));

                    if (!string.IsNullOrEmpty(CodecCommands))
                        extras.Append("&" + CodecCommands);

                    Utils.SetAttribute(xd, xnV, "codecCommands", CodecCommands);
                }
                else
                {
                    // The fallback covers x264 and any VCodec that no branch above recognized.
                    extras.Append(VCodec);
                    if (!string.IsNullOrEmpty(Preset))
                    {
                        // Preset can hold several names joined by '+' or '&'.
                        // "veryfast+zerolatency" gives "&pre:veryfast&pre:zerolatency".
                        string[] presets = Preset.Split(new char[] { '+', '&' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string p in presets)
                        {
                            extras.Append("&pre:" + p);
                        }
                    }

                    var xp = new StringBuilder();
                    if (X264Presets != null && X264Presets.Length > 0)
                    {
                        foreach (var p in X264Presets)
                        {
                            extras.Append("&ex:preset:" + p);
                            xp.Append("&" + p);
                        }
                    }
                    Utils.SetAttribute(xd, xnV, "x264Presets", xp.ToString());

                    // Quality is non-empty only when CBR is "0", so crf is sent only in quality
                    // mode.
                    if (!string.IsNullOrEmpty(Quality))
                        extras.Append("&ex:crf:" + Quality);
                    Utils.SetAttribute(xd, xnV, "quality", Quality);
                    // The VBV values are in kbps. MaxBitrate must not be null when BufferSize is
                    // set, because Regex.Replace throws on a null input.
                    if (!string.IsNullOrEmpty(BufferSize))
                    {
                        extras.Append("&ex:vbv-bufsize:" + Regex.Replace(BufferSize, "k", "", RegexOptions.IgnoreCase));
                        extras.Append("&ex:vbv-maxrate:" + Regex.Replace(MaxBitrate, "k", "", RegexOptions.IgnoreCase));
                    }
                    // CBR sends the bitrate as kbps and as bits per second, and sets scenecut to
                    // 0. CBR "2" also asks for filler data.
                    if (CBR == "1" || CBR == "2")
                    {
                        extras.Append("&ex:bitrate:" + Regex.Replace(MaxBitrate, "k", "", RegexOptions.IgnoreCase));
                        extras.Append("&b:" + Regex.Replace(MaxBitrate, "k", "000", RegexOptions.IgnoreCase));
                        extras.Append("&ex:scenecut:0");
                    }
                    if (CBR == "2")
                    {
                        extras.Append("&ex:filler:1");
                    }
                    if (!string.IsNullOrEmpty(KeyInt))
                    {
                        if (float.TryParse(KeyInt, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out fKeyInt))
                        {
                            float fps = 10000000 / fFrameTime;
                            if (!float.IsInfinity(fps))
                                extras.AppendFormat("&ex:{0}:{1}", "keyint", Math.Round(fps * fKeyInt));
                        }
                    }

                    // WHIP output always disables B-frames for x264.
                    if (IsWhipServiceTypeNow)
                    {
                        extras.Append("&ex:bframes:0");
                    }

                    if (!string.IsNullOrEmpty(CodecCommands))
                        extras.Append("&" + CodecCommands);
                    Utils.SetAttribute(xd, xnV, "codecCommands", CodecCommands);
                }
            }
            else
            {
                // With custom commands, only the codec name is taken from VCodec. Any parameters
                // it carried are replaced by the custom text.
                string codecName;
                Utils.ParseEncoderParams(VCodec, out codecName);
                extras.Append(codecName);
                // CodecCommandsCustom is non-empty here, so index 0 exists. An "&" is added only
                // when the text does not start with one: "ex:crf:20" becomes
                // "libx264ext&ex:crf:20".
                if (CodecCommandsCustom[0] != '&')
                    extras.Append("&");
                extras.Append(CodecCommandsCustom);
                Utils.SetAttribute(xd, xnV, "codecCommandsCustom", CodecCommandsCustom);
            }
            if (!string.IsNullOrEmpty(Frametime)) Utils.SetAttribute(xd, xnV, "frametime", Frametime);
            if (!string.IsNullOrEmpty(FrametimeMode)) Utils.SetAttribute(xd, xnV, "frametimemode", FrametimeMode);
            Utils.SetAttribute(xd, xnV, "cbr", CBR);
            Utils.SetAttribute(xd, xnV, "adaptivebr", AdaptiveBR ? "1" : "0");
            if (!string.IsNullOrEmpty(KeyInt)) Utils.SetAttribute(xd, xnV, "keyint", KeyInt);
            Utils.SetAttribute(xd, xnV, "bufferSize", BufferSize);
            Utils.SetAttribute(xd, xnV, "maxBitrate", MaxBitrate);

            if (!string.IsNullOrEmpty(BufferTime))
            {
                Utils.SetAttribute(xd, xnV, "bufferTime", BufferTime);
            }

            Utils.SetAttribute(xd, xnV, "framerate", Framerate);
            // The codec attribute receives the full command line built above.
            Utils.SetAttribute(xd, xnV, "codec", extras.ToString());
            // Explicit dimensions are written only while the override is active. Otherwise
            // ResizeEx is reset to 0 on the instance as well.
            if (DontUseDefaultMixerResolution)
            {
                Utils.SetAttribute(xd, xnV, "width", VideoWidth.ToString());
                Utils.SetAttribute(xd, xnV, "height", VideoHeight.ToString());
            }
            else
                ResizeEx = 0;
            Utils.SetAttribute(xd, xnV, "resizeex", Convert.ToString(ResizeEx));
            if (!string.IsNullOrEmpty(AspectMode)) Utils.SetAttribute(xd, xnV, "aspectmode", AspectMode);
            Utils.SetAttribute(xd, xnV, "dontUseDefaultMixerResolution", DontUseDefaultMixerResolution ? "1" : "0");
            Utils.SetAttribute(xd, xnV, "dontUseDefaultMixerFPS", DontUseDefaultMixerFPS ? "1" : "0");
            if (VideoNoise) Utils.SetAttribute(xd, xnV, "noise", "1");
            // Makes these five attributes match the channel's own property values on every encoder
            // path. A branch may have written a capability-limited value first: LookAhead true
            // with SupportLookahead 0 writes "0" above, and this loop then replaces it with "1".
            // BFrames is converted with the current culture.
            foreach (var a in new Dictionary<string, string> { { "LookAhead", "lookAhead" }, { "SpatialAQ", "spatialAQ" }, { "TemporalAQ", "temporalAQ" }, { "TwoPass", "twoPass" }, { "BFrames", "bFrames" } })
            {
                var s = Utils.GetXmlValueDef(xnV, a.Value, "");
                string value;
                var prop = this.GetType().GetProperty(a.Key);
                var propType = prop.PropertyType;
                if (propType == typeof(bool))
                {
                    value = (bool)prop.GetValue(this) ? "1" : "0";
                }
                else
                {
                    value = Convert.ToString(prop.GetValue(this));
                }

                if (s != value)
                    Utils.SetAttribute(xd, xnV, a.Value, value);
            }
            if (Videos == null || Videos.Count == 0)
            {
                for (var i = 1; i < nodeList.Count; i++)
                {
                    nodeList.Item(i).Value = null;
                }
            }
            else
            {
                // Each extra video becomes a sibling element. It receives the main video node, so
                // it starts from the main codec's parameters, plus whether enhanced broadcasting
                // is on.
                var xnParent = xnV.ParentNode;
                foreach (var v in Videos)
                {
                    xnParent.AppendChild(v.ToXmlNode(xnV, isLocalRec,GetRtmpConfig(RtmpConfig.EnhancedBroadcasting)=="1"));
                }
            }
            #endregion

            #region Audio
            var xnA = xnChannel.SelectSingleNode("configuration/audio");
            // Turns an empty codec into the default AAC codec and adds the bitrate where that
            // codec type supports it.
            var aCodec = GetAudioCodecStrWithBitrate(ACodec, ABitRate);
            Utils.SetAttribute(xd, xnA, "codec", aCodec);
            Utils.SetAttribute(xd, xnA, "bitrate", ABitRate);

            if (Multitrack != null)
            {
                // A null Multitrack writes nothing. False writes "0". True writes "2" when
                // StaticClass.MultitrackCopy is on and AudioMode is 1, and "1" otherwise.
                Utils.SetAttribute(xd, xnA, "multitrack", Multitrack.Value == false ? "0" :
                    StaticClass.MultitrackCopy && StaticClass.AudioMode == 1 ? "2" : "1");
                if (Multitrack.Value && StaticClass.AudioMode == 1)
                    Utils.SetAttribute(xd, xnA, "track1name", "Mixed Audio");
            }
            Utils.SetAttribute(xd, xnA, "addTracks", AddAudioTracks);
            #endregion

            #region MISC
            if (RecordStream)
                Utils.SetAttribute(xd, xnChannel, "recordBroadcast", "1");
            if (!string.IsNullOrEmpty(RecordingFileType))
            {
                Utils.SetAttribute(xd, xnChannel, "filetype", RecordingFileType);
                // For render-device outputs with no File, the device id or class id from
                // ExtraConfig is used and stored on the instance.
                if (string.IsNullOrEmpty(File))
                {
                    if (RecordingFileType == RecordingFileTypes.RenderDev)
                        File = GetRtmpConfig(RtmpConfig.RenderDevId);
                    else if (RecordingFileType == RecordingFileTypes.RenderClsId)
                        File = GetRtmpConfig(RtmpConfig.RenderClsId);
                }
            }
            if (!string.IsNullOrEmpty(File))
                Xml.SetAttribute(xd, xnChannel, "file", File);
            if (!string.IsNullOrEmpty(RebroadcastChannels))
                Utils.SetAttribute(xd, xnChannel, "rebroadcastChannels", RebroadcastChannels);
            if (Delay > 0)
                Utils.SetAttribute(xd, xnChannel, "delay", Delay.ToString());
            if (!string.IsNullOrEmpty(Token))
                Utils.SetAttribute(xd, xnChannel, "token", Token);
            // ExtraPropsXml may be a full document, a fragment inside <extra>, a bare fragment, or
            // text that does not parse. The first two parse attempts decide which, and unparseable
            // text becomes an empty <extra/>. Only the inner content of an <extra> element is
            // kept, so the output always has exactly one <extra> wrapper.
            if (!string.IsNullOrEmpty(ExtraPropsXml))
            {
                XmlNode xnExtra = xd.CreateNode(XmlNodeType.Element, "extra", "");
                string xml = string.Empty;

                var tempDoc = new XmlDocument { XmlResolver = null };
                try
                {
                    tempDoc.LoadXml(ExtraPropsXml);
                }
                catch
                {
                    try
                    {
                        tempDoc.LoadXml($"<extra>{ExtraPropsXml}</extra>");
                    }
                    catch
                    {
                        tempDoc.LoadXml("<extra/>");
                    }
                }
                // Checks the root and then the root's first child for an element named extra,
                // ignoring case. For example, "<speex q=\"8\"/>" has no extra element, so the
                // whole text is copied inside the new <extra>.
                if (tempDoc.FirstChild == null)
                    xml = tempDoc.InnerXml;
                else if (tempDoc.FirstChild.Name.Equals("extra", StringComparison.OrdinalIgnoreCase))
                    xml = tempDoc.FirstChild.InnerXml;
                else if (tempDoc.FirstChild.FirstChild == null)
                    xml = tempDoc.InnerXml;
                else if (tempDoc.FirstChild.FirstChild.Name.Equals("extra", StringComparison.OrdinalIgnoreCase))
                    xml = tempDoc.FirstChild.FirstChild.InnerXml;
                else
                    xml = tempDoc.InnerXml;

                xnExtra.InnerXml = xml;
                xnChannel.AppendChild(xnExtra);
            }

            // Speex always forces 16 kHz mono formats, on the instance and in the XML. The codec
            // string is then rebuilt with the stored Speex options. The extra element has already
            // been written above, so if GetSpeexParams has to create ExtraPropsXml here, that
            // change reaches the XML only on the next call.
            if (aCodec.Contains("libspeexext"))
            {
                AudioFormat = "16000/1";
                Utils.SetAttribute(xd, xnA, "format", "16000/1");
                AudioFormat2 = "16000/1";
                Utils.SetAttribute(xd, xnA, "format2", "16000/1");
                var sb = new StringBuilder(Utils.GetXmlValueDef(xnA, "codec", aCodec));
                GetSpeexParams(out decimal q, out bool vbr, out string abr, out int cmp, out bool vad, out bool dtx, out bool hp);
                sb.AppendFormat($"&vbr:{(vbr ? "1" : "0")}");
                // VBR sends the decimal quality and uses ABitRate as both maximum and average.
                // Otherwise the quality is truncated to an integer, so 7.9 sends "q:7".
                if (vbr)
                {
                    sb.AppendFormat("&vmrq:{0}", q);
                    sb.AppendFormat("&vbrmax:{0}", ABitRate);
                    sb.AppendFormat("&abr:{0}", ABitRate);
                }
                else
                {
                    sb.AppendFormat("&q:{0}", (int)q);
                }
                sb.AppendFormat("&complexity:{0}", cmp);
                sb.AppendFormat($"&vad:{(vad ? "1" : "0")}");
                sb.AppendFormat($"&dtx:{(dtx ? "1" : "0")}");
                sb.AppendFormat("&hp:{0}", (hp ? "1" : "0"));
                Utils.SetAttribute(xd, xnA, "codec", sb.ToString());
            }
            else
            {
                // This also runs after the extra element was written, so the cleared Speex content
                // appears in the XML only on the next serialization.
                ClearSpeexParams();
                if (!string.IsNullOrEmpty(AudioFormat))
                {
                    Utils.SetAttribute(xd, xnA, "format", AudioFormat);
                    // format2 is written together with format, even when AudioFormat2 is empty.
                    Utils.SetAttribute(xd, xnA, "format2", AudioFormat2);
                }
            }
            if (!string.IsNullOrEmpty(HotkeyXml))
            {
                var xfHk = xd.CreateNode(XmlNodeType.Element, "hotkey", "");
                xfHk.InnerXml = HotkeyXml;
                xnChannel.AppendChild(xfHk);
            }
           
            Utils.SetAttribute(xd, xnChannel, "streamInfo", StreamInfo);
            #endregion

            return xd;
        }

        /// <summary>
        /// An empty codec becomes "libw7aac". Other codec strings are lowercased. For any codec
        /// containing "aac" or "libopus", empty "&amp;b:" entries are removed and "&amp;b:" plus
        /// the bitrate is appended. For example, "libopus&amp;b:" with "160000" gives
        /// "libopus&amp;b:160000". An existing non-empty "&amp;b:" entry stays, so a second one can
        /// follow it.
        /// </summary>
        public static string GetAudioCodecStrWithBitrate(string codec, string bitrate)
        {
            codec = string.IsNullOrEmpty(codec) ? "libw7aac" : codec.ToLower();
            if (Regex.IsMatch(codec, string.Format("{0}|{1}", "aac", "libopus"), RegexOptions.IgnoreCase))
            {
                var regex = new Regex(@"&b:(?=[&])|&b:$");
                codec = regex.Replace(codec, "");
                if (!string.IsNullOrEmpty(bitrate))
                    codec += "&b:" + bitrate;
            }
            return codec;
        }

        public string ToXml()
        {
            return ToXmlDocument().OuterXml;
        }

        /// <summary>
        /// Before serializing, RtmpUrl is changed on the instance. The text before the first '?',
        /// '&amp;' or '+' is kept, the base64 of the UTF-8 URL-encoded rebroadcastChannels becomes
        /// its query, and the rest of the original URL follows after "&amp;". The split keeps at
        /// most two parts, so the loop runs at most once.
        /// </summary>
        internal string ToXml(string rebroadcastChannels)
        {
            if (!string.IsNullOrEmpty(rebroadcastChannels) && !string.IsNullOrEmpty(RtmpUrl))
            {
                var rtmpUrlParts = RtmpUrl.Split(new char[] { '?', '&','+' }, 2, StringSplitOptions.RemoveEmptyEntries);
                var sb = new StringBuilder();
                sb.AppendFormat("{0}?{1}", rtmpUrlParts[0], Convert.ToBase64String(HttpUtility.UrlEncodeToBytes(rebroadcastChannels, Encoding.UTF8)));
                if (rtmpUrlParts.Length > 1)
                {
                    for (int i = 1; i < rtmpUrlParts.Length; i++)
                    {
                        sb.Append("&").Append(rtmpUrlParts[1]);
                    }
                }
                RtmpUrl = sb.ToString();
            }
            return ToXml();
        }

        /// <summary>
        /// A call that passes only the flag resolves to this overload, which excludes no keys.
        /// </summary>
        internal string GetExtraConfig(bool obfuscatePassword = false) { return GetExtraConfig(obfuscatePassword, null); }

        /// <summary>
        /// Writes each entry as "\key:value", in dictionary order. Entries with null or empty
        /// values are left out, as are any keys in excludeKeys. When the flag is true, the password
        /// value is replaced by asterisks of the same length: {rtmp_user:"u1", rtmp_pwd:"abc"}
        /// gives "\rtmp_user:u1\rtmp_pwd:***".
        /// </summary>
        internal string GetExtraConfig(bool obfuscatePassword = false, params string[] excludeKeys)
        {
            if (ExtraConfig.Count == 0) return "";
            var sb = new StringBuilder();
            foreach (var kvp in ExtraConfig)
            {
                if ((excludeKeys == null || excludeKeys.Length == 0 || !excludeKeys.Contains(kvp.Key)) && !string.IsNullOrEmpty(kvp.Value))
                {
                    if (kvp.Key == RtmpConfig.RtmpConfig_Password && obfuscatePassword)
                    {
                        sb.AppendFormat(@"\{0}:{1}", kvp.Key, new string('*', kvp.Value.Length));
                    }
                    else
                        sb.AppendFormat(@"\{0}:{1}", kvp.Key, kvp.Value);
                }
            }
            return sb.ToString();
        }

        internal void SetExtraConfig(string extraConfig) { SetExtraConfig(extraConfig, true); }

        internal void SetExtraConfig(string extraConfig, bool skipEncName)
        {
            if (string.IsNullOrEmpty(extraConfig))
                return;
            // The leading backslash produces an empty first part. It is stored as an empty key
            // with an empty value, which GetExtraConfig then leaves out.
            var ss = Regex.Split(extraConfig, @"\\(?!{)");
            if (ss.Length == 0)
                return;

            foreach (var s in ss)
            {
                // With skipEncName, entries whose text starts with the AVerMedia encoder name are
                // dropped.
                if (skipEncName && s.StartsWith(AVerMediaHwEncoderName, StringComparison.InvariantCultureIgnoreCase))
                {
                    continue;
                }

                var i = s.IndexOf(':');
                // A part with no colon, or one that ends in the colon, is stored with an empty
                // value.
                if (i < 0 || (s.Length - i) == 1)
                    SetRtmpConfig(s, "");
                else
                    SetRtmpConfig(s.Substring(0, i), s.Substring(i + 1));
            }
        }

        public Channel Clone()
        {
            return this.Copy();
        }

        /// <summary>
        /// Copies every instance field whose source value is not null, including the backing fields
        /// of auto-properties. Value-type fields are always copied. Reference fields such as
        /// arrays, lists and the config dictionary are shared between the two channels, not
        /// duplicated.
        /// </summary>
        [Obsolete("Use CopyFrom2 if you don't want to overwrite non-empty properties with empty properties from the specified Channel.")]
        public void CopyFrom(Channel channel)
        {
            var fi = typeof(Channel).GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            foreach (var fiItem in fi)
            {
                var v = fiItem.GetValue(channel);
                if (v == null)
                    continue;
                fiItem.SetValue(this, v);
            }
        }

        /// <summary>
        /// Like CopyFrom, except that string fields are skipped when they are equal or when the
        /// source is empty and the target is not. ExtraConfig is merged through SetExtraConfig
        /// instead of being shared. That merge only adds or overwrites keys, leaves out empty
        /// values, and drops AVerMedia-prefixed entries.
        /// </summary>
        public void CopyFrom2(Channel channel)
        {
            var fi = typeof(Channel).GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            foreach (var fiItem in fi)
            {
                var v = fiItem.GetValue(channel);
                if (v == null)
                    continue;
                if (fiItem.FieldType == typeof(string))
                {
                    var v1 = (string)v;
                    var v2 = (string)fiItem.GetValue(this);
                    if (v1 == v2 || string.IsNullOrEmpty(v1) && !string.IsNullOrEmpty(v2))
                        continue;
                }
                if (fiItem.Name.Equals("_extraConfig", StringComparison.InvariantCultureIgnoreCase))
                    SetExtraConfig(channel.GetExtraConfig(false));
                else
                    fiItem.SetValue(this, v);
            }
        }

        internal static Channel CreateFromQuery(string queryString)
        {
            Channel c = null;
            NameValueCollection nvc = HttpUtility.ParseQueryString(queryString); //System.Web.dll

            if (nvc != null)
            {
                var mappings = new Dictionary<string, string>()
                {
                    {"host", "RtmpUrl"},
                    {"key", "StreamName"},

                    {"vbitrate", "MaxBitrate"},
                    {"vbufsize", "BufferSize"},
                    {"vwidth", "VideoWidth"},
                    {"vheight", "VideoHeight"},
                    {"vfps", "Framerate"},
                    {"vft", "Frametime"},
                    {"vftmode", "FrametimeMode"},
                    {"aformat", "AudioFormat"},
                    {"rec", "RecordStream"},
                    {"vcodeccmds", "CodecCommands"},
                    {"vbuftime", "BufferTime" },
                    {"overridefps", "DontUseDefaultMixerFPS"},
                    {"overrideres", "DontUseDefaultMixerResolution"},
                };

                c = new Channel();
                var t = c.GetType();
                foreach (var key in nvc.AllKeys)
                {
                    if (key == null)
                        continue;
                    // With no alias, FirstOrDefault returns a default pair whose Key is null, so
                    // the query key is used as the property name.
                    var kvp = mappings.FirstOrDefault(e => e.Key.Equals(key, StringComparison.InvariantCultureIgnoreCase));
                    var k = kvp.Key == null ? key : kvp.Value;

                    var val = nvc[key];
                    if (string.IsNullOrEmpty(val)) continue;
                    // Non-public properties are found too, so keys such as token, directory or
                    // extraconfig can set internal and protected members.
                    var pi = t.GetProperty(k, BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (pi == null)
                        continue;
                    if (pi.Name == "ExtraConfig")
                    {
                        c.SetExtraConfig(val);
                    }
                    else
                    {
                        var v = (object)val;
                        var tv = pi.PropertyType;
                        // Preset lists are split on '+' or '&', and the first name also becomes
                        // Preset. ParseQueryString decodes a literal '+' to a space and treats a
                        // raw '&' as a pair separator, so both separators only work when
                        // percent-encoded.
                        if (pi.Name == "X264Presets")
                        {
                            var vs = val.Split(new char[] { '+', '&' });
                            v = vs;
                            c.Preset = vs[0];
                        }
                        else if (pi.Name == "NVENCPresets")
                        {
                            var vs = val.Split(new char[] { '+', '&' });
                            v = vs;
                            c.Preset = vs[0];
                        }
                        else if (pi.Name == "Preset")
                        {
                            // Depends on key order: a Preset seeds X264Presets only if no preset
                            // list was set earlier.
                            if (c.X264Presets == null || c.X264Presets.Length == 0)
                                c.X264Presets = new string[] { val };
                        }
                        else if (pi.Name == "Framerate")
                        {
                            // An fps value is converted to a frame duration in 100 ns units only
                            // when no Frametime was set earlier: 30 gives 333333. An unparseable
                            // fps sets Framerate to null.
                            if (c.Frametime == null)
                            {
                                if (decimal.TryParse(val, NumberStyles.AllowDecimalPoint, NumberFormatInfo.InvariantInfo, out decimal dfps))
                                {
                                    var ft = (int)Math.Round(10000000 / dfps, 0);
                                    c.Frametime = ft.ToString();
                                    c.DontUseDefaultMixerFPS = true;
                                }
                                else
                                    v = null;
                            }
                        }
                        else if (pi.Name == "Frametime")
                        {
                            if (int.TryParse(val, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out int ft))
                                c.DontUseDefaultMixerFPS = true;
                            else
                                v = null;
                        }
                        else if (pi.Name == "Quality")
                        {
                            // The incoming value is inverted against 35, so 23 becomes "12". What
                            // the Quality getter returns still depends on CBR.
                            if (int.TryParse(val, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out int orig))
                                v = (35 - orig).ToString();
                            else
                                v = null;
                        }
                        else if (tv == typeof(string))
                        {
                            // Bitrate and buffer get a "k" suffix ("6000" becomes "6000k"), and
                            // the audio bitrate gets "000" ("160" becomes "160000").
                            if ("MaxBitrate".Equals(pi.Name, StringComparison.InvariantCultureIgnoreCase) || "BufferSize".Equals(pi.Name, StringComparison.InvariantCultureIgnoreCase))
                                v = val + "k";
                            else if ("ABitRate".Equals(pi.Name, StringComparison.InvariantCultureIgnoreCase))
                                v = val + "000";
                        }
                        else
                        {
                            // Non-string properties such as int and bool are converted by the
                            // GetValueAsObject extension.
                            v = val.GetValueAsObject(tv);
                        }
                        pi.SetValue(c, v, null);
                    }
                }
                c.SetRtmpConfig(RtmpConfig.IsCreatedFromQuery, "1");
                // A size is kept only when both dimensions are positive. Width 1280 with no height
                // clears both.
                if (!(c.VideoHeight > 0))
                    c.VideoWidth = 0;
                if (!(c.VideoWidth > 0))
                    c.VideoHeight = 0;
                // Quality is cleared on the instance, not only hidden, when a constant bitrate
                // mode was given.
                if (!string.IsNullOrEmpty(c.CBR) && c.CBR != "0")
                    c.Quality = null;
            }
            return c;
        }

        /// <summary>
        /// Null writes no multitrack attribute at all, unlike false.
        /// </summary>
        public bool? Multitrack { get; set; }

        public string AddAudioTracks { get; set; }

        public bool VideoNoise { get; set; }

        /// <summary>
        /// Settings for one additional video output of the same channel. ToXmlNode turns it into an
        /// extra video element that starts from the main video's codec parameters, and FromXmlNode
        /// reads such an element back.
        /// </summary>
        [Serializable]
        public class Video
        {
            /// <summary>
            /// CodecCaps has a private setter and is created only here, so callers fill in its
            /// properties rather than replacing it.
            /// </summary>
            public Video() { CodecCaps = new CodecCapProps(); }
            string _vCodec;
            public string VCodec
            {
                get { return _vCodec ?? (_vCodec = ""); }
                set => _vCodec = value;
            }

            public string CodecCommands { get; set; }
            public string CodecCommandsCustom { get; set; }
            public string[] X264Presets { get; set; }

            public string[] NVENCPresets { get; set; }

            public string Preset { get; set; }

            public string Framerate { get; set; }

            public string Frametime { get; set; }

            public string FrametimeMode { get; set; }

            public string VBitRate { get; set; }
            public int VideoWidth { get; set; }

            public int VideoHeight { get; set; }

            public string AspectMode { get; set; }

            public string MaxBitrate { get; set; }

            public string BufferSize { get; set; }

            public string BufferTime { get; set; }

            public int ResizeEx { get; set; }

            public string CBR { get; set; }

            string _quality;

            /// <summary>
            /// Follows the same rule as Channel.Quality: the stored value is visible only while CBR
            /// is "0".
            /// </summary>
            public string Quality { get { return CBR == "0" ? _quality : ""; } set { _quality = value; } }

            public bool AdaptiveBR { get; set; }

            public bool TwoPass { get; set; }

            public bool LookAhead { get; set; }

            public bool SpatialAQ { get; set; }

            public bool TemporalAQ { get; set; }

            public string KeyInt { get; set; }

            public decimal BFrames { get; set; }


            bool _dontUseDefaultMixerResolution;
            public bool DontUseDefaultMixerResolution
            {
                // Uses the process-wide SaveVideoSize switch cached by Channel.
                get { return (Channel.SaveVideoSize || _dontUseDefaultMixerResolution) && VideoHeight > 0 && VideoWidth > 0; }
                set { _dontUseDefaultMixerResolution = value; }
            }

            bool _dontUseDefaultMixerFPS;

            /// <summary>
            /// Like Channel.DontUseDefaultMixerFPS, the getter overwrites the stored flag with
            /// whether Frametime is a positive integer.
            /// </summary>
            public bool DontUseDefaultMixerFPS
            {
                get
                {
                    if (Channel.SaveVideoFps || _dontUseDefaultMixerFPS)
                    {
                        _dontUseDefaultMixerFPS = !string.IsNullOrEmpty(Frametime);
                        if (_dontUseDefaultMixerFPS)
                        {
                            _dontUseDefaultMixerFPS = int.TryParse(Frametime, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out int ft) && ft > 0;
                        }
                    }
                    return _dontUseDefaultMixerFPS;
                }
                set { _dontUseDefaultMixerFPS = value; }
            }

            public bool VideoNoise { get; set; }

            /// <summary>
            /// Builds the video element for this output. The main node's codec parameters are taken
            /// as a base (for AMD encoders only ex:ENGINE is kept), this video's own CodecCommands
            /// are laid over them, and then rate control, GOP, buffer, profile and frame rate keys
            /// are set for the encoder family. CodecCommands and Frametime on the instance are
            /// overwritten with the result. ResizeEx is always set to 0.
            /// </summary>
            public XmlNode ToXmlNode(XmlNode xdMain, bool isLocalRec, bool isEnhancedBroadcasting = false)
            {
                var xd = xdMain.OwnerDocument;
                var xe = xd.CreateNode(XmlNodeType.Element, "video", null);
                string codecName;
                // CodecCommands may start with a codec name. When it does not, VCodec is used.
                var videoCodecCommands = Utils.ParseEncoderParams(CodecCommands, out codecName);
                if (string.IsNullOrEmpty(codecName)) codecName = VCodec;
                bool isVCE2 = false, isVCEHevc = false, isVCEAv1 = false, isQS = false, isQSHevc = false;

                if (!string.IsNullOrEmpty(codecName))
                {
                    isVCE2 = Regex.IsMatch(codecName, VideoCodecEngine2ExtEncoderKey);
                    isVCEHevc = Regex.IsMatch(codecName, VCEHevcEncoderKey);
                    isVCEAv1 = Regex.IsMatch(codecName, AV1AMDExtEncoderKey);
                    isQSHevc = Regex.IsMatch(codecName, QuickSyncHevcEncoderKey);
                    isQS = isQSHevc || Regex.IsMatch(codecName, $"{QuickSyncExtEncoderKey}|{QuickSync2ExtEncoderKey}");
                }
                List<string> includeKeys = null;
                

                // The callback runs for each key of the main codec string. It fills in the codec
                // name and family flags from the main codec when this video has none, and returns
                // whether the key is kept: every key for non-AMD encoders, and only ex:ENGINE for
                // AMD ones.
                var oldCodecCommands = Utils.ParseEncoderParams(Xml.GetXmlValueDef(xdMain, "codec", null),
                    out _, (vcodecTemp, keyTemp) =>
                    {
                        if (string.IsNullOrEmpty(codecName))
                        {
                            codecName = vcodecTemp;
                            isVCE2 = Regex.IsMatch(codecName, VideoCodecEngine2ExtEncoderKey);
                            isVCEHevc = Regex.IsMatch(codecName, VCEHevcEncoderKey);
                            isVCEAv1 = Regex.IsMatch(codecName, AV1AMDExtEncoderKey);
                            isQSHevc = Regex.IsMatch(codecName, QuickSyncHevcEncoderKey);
                            isQS = isQSHevc || Regex.IsMatch(codecName, $"{QuickSyncExtEncoderKey}|{QuickSync2ExtEncoderKey}");
                        }
                        if (includeKeys == null && (isVCE2 || isVCEHevc || isVCEAv1))
                        {
                            includeKeys = new List<string>() { "ex:ENGINE" };
                        }
                        return includeKeys == null
                                ? true
                                : includeKeys.Contains(keyTemp, StringComparer.InvariantCultureIgnoreCase);
                    }).ToList();
                // This video's keys replace matching keys in place. New keys are inserted at their
                // own position. For example, a base of [a,b] with own keys [c,a] gives [c,a',b].
                for (var n = 0; n < videoCodecCommands.Count; n++)
                {
                    var item = videoCodecCommands.ElementAt(n);
                    var idx = oldCodecCommands.FindIndex(e => e.Key == item.Key);
                    if (idx < 0)
                        oldCodecCommands.Insert(n, item);
                    else
                        oldCodecCommands[idx] = item;

                }
                var extras = oldCodecCommands.ToDictionary(e => e.Key, e => e.Value);
                var codec_cmdline = new StringBuilder(codecName);
                // NVENC and any other non-AMD, non-Quick Sync codec: every preset overwrites
                // ex:preset with its leading '&' trimmed, so the last one wins, and all of them
                // are listed in the attribute.
                if (!isVCEAv1 && !isVCE2 && !isVCEHevc && !isQS)
                {
                    var sbPresets = new StringBuilder();

                    if (NVENCPresets != null && NVENCPresets.Length > 0)
                    {
                        foreach (var p in NVENCPresets)
                        {
                            extras["ex:preset"] = p.TrimStart('&');
                            sbPresets.Append("&" + p);
                        }
                    }
                    Xml.SetAttribute(xd, xe, "nvencPresets", sbPresets.ToString());
                }
                var prefix = isVCEAv1 ? "Av1" : isVCEHevc ? "Hevc" : "";
                string szMaxBitrate = null;
                if (!string.IsNullOrEmpty(MaxBitrate))
                {
                    szMaxBitrate = Regex.Replace(MaxBitrate, "k", "", RegexOptions.IgnoreCase);
                    Xml.SetAttribute(xd, xe, "maxBitrate", MaxBitrate);
                }
                // szMaxKBps keeps the kbps number, while szMaxBitrate becomes bits per second
                // below: "6000k" gives "6000" and "6000000".
                string szMaxKBps = szMaxBitrate;

                if (
                    int.TryParse(
                    szMaxBitrate,
                    NumberStyles.Integer,
                    NumberFormatInfo.InvariantInfo,
                    out int maxBitrate)
                    && maxBitrate > 0)
                {
                     szMaxBitrate = (maxBitrate * 1000).ToString(NumberFormatInfo.InvariantInfo);

                     if(!isVCEAv1 && !isVCE2 && !isVCEHevc && !isQS)
                        extras["ex:averageBitRate"] = szMaxBitrate;
                }

                if (CBR == "0")
                {
                    if (!string.IsNullOrEmpty(szMaxBitrate))
                    {
                        // AMD sends the same bits-per-second value as peak and target. Quick Sync
                        // sends kbps to maxkbps and Quality to bitrate. NVENC gets maxBitRate in
                        // bits per second.
                        if (isVCEAv1 || isVCE2 || isVCEHevc)
                        {
                            extras[$"ex:{prefix}PeakBitrate"] = szMaxBitrate;
                            extras[$"ex:{prefix}TargetBitrate"] = szMaxBitrate;
                        }
                        else if(isQS)
                        {
                            if (!string.IsNullOrEmpty(szMaxKBps))
                                extras["ex:maxkbps"] = szMaxKBps;
                            
                            if (!string.IsNullOrEmpty(Quality))
                                extras["ex:bitrate"] = Quality;
                        }
                        else
                        {

                            extras["ex:maxBitRate"] = szMaxBitrate;
                        }
                        

                    }

                        // The same NVENC modes as in Channel.ToXmlDocument. Here they are set for
                        // local recordings too.
                        if (!isVCEAv1 && !isVCE2 && !isVCEHevc && !isQS)
                        extras[exRateControlMode] = TwoPass ? "32" : "1"; //VBR or enhanced VBR
                }
                else
                {
                    // CBR always sends b in bits per second. Quick Sync's ex:bitrate stays in
                    // kbps.
                    if (!string.IsNullOrEmpty(szMaxBitrate))
                    {
                        extras["b"] = szMaxBitrate;
                        if (isVCEAv1 || isVCE2 || isVCEHevc)
                            extras[$"ex:{prefix}TargetBitrate"] = szMaxBitrate;
                        else if (isQS)
                            extras["ex:bitrate"] = szMaxKBps;
                        else
                            extras["ex:maxBitRate"] = extras["ex:averageBitRate"] = szMaxBitrate;
                    }
                    if (isVCEAv1)
                    {
                        extras[$"ex:{prefix}RateControlMethod"] = "3"; //CBR
                        extras[$"ex:{prefix}FillerData"] = "1";
                    }
                    else if (isVCEHevc)
                    {
                        extras[$"ex:{prefix}RateControlMethod"] = "3"; //CBR
                        extras[$"ex:{prefix}FillerDataEnable"] = "1";
                    }
                    else if (isVCE2)
                    {
                        extras[$"ex:{prefix}RateControlMethod"] = "1"; //CBR
                        extras[$"ex:{prefix}FillerDataEnable"] = "1";
                    }
                    else if (!isQS)
                    {
                        extras[exRateControlMode] = TwoPass ? "16" : "2";

                        if (CBR == "2")
                            extras["ex:enableFillerDataInsertion"] = "1";


                    }

                }
                Xml.SetAttribute(xd, xe, "cbr", CBR);
                // Same split of two-pass modes into base mode plus multiPass as in
                // Channel.ToXmlDocument. Here AV1 is detected from the codec name.
                if (!isLocalRec && !isVCEAv1 && !isVCE2 && !isVCEHevc && !isQS && (StaticClass.IsNVENCSDK12PresetAvail || Regex.IsMatch(codecName, AV1NVencExtEncoderKey)))
                {
                    if (extras.TryGetValue(exRateControlMode, out string twopass))
                    {
                        bool multipass;
                        if (multipass = "32".Equals(twopass)) //enhanced vbr
                            extras[exRateControlMode] = "1";
                        else if (multipass = "16".Equals(twopass))
                            extras[exRateControlMode] = "2";
                        if (multipass)
                            extras["ex:multiPass"] = "1";
                    }
                }
                Xml.SetAttribute(xd, xe, "twoPass", TwoPass ? "1" : "0");

                if (isQS)
                {
                    // 4 normally, or BFrames + 1 with enhanced broadcasting. There is no WHIP case
                    // here.
                    extras["ex:GopRefDist"] = (isEnhancedBroadcasting ? (int)BFrames + 1 : 4).ToString(NumberFormatInfo.InvariantInfo);
                
                    #region TargetUsage
                    Xml.SetAttribute(xd, xe, "bFrames", BFrames.ToString());
                    // A TargetUsage value already in the parameters is normalized: "TU4" becomes
                    // "4", and any other name becomes "0". Otherwise it is taken from Preset, or
                    // from the first NVENC preset when Preset is empty.
                    if (extras.TryGetValue("ex:TargetUsage", out string oTarget))
                    {
                        var targetUsage = GetQSTargetUsageValueFromName(oTarget);
                        if (!string.IsNullOrEmpty(targetUsage))
                            extras["ex:TargetUsage"] = targetUsage;
                    }
                    else
                    {
                        var targetUsage = GetQSTargetUsageValueFromName(Preset);
                        if (string.IsNullOrEmpty(targetUsage) && NVENCPresets != null && NVENCPresets.Length > 0)
                            targetUsage = GetQSTargetUsageValueFromName(NVENCPresets[0]);
                        if (!string.IsNullOrEmpty(targetUsage))
                            extras["ex:TargetUsage"] = targetUsage;
                    }
                    // These defaults apply only when neither the base nor this video's commands
                    // set the key.
                    if (!extras.ContainsKey("ex:BRefType"))
                        extras["ex:BRefType"] = "2";//Hierarchical
                    //MBBRC
                    if (!extras.ContainsKey("ex:MBBRC"))
                        extras["ex:MBBRC"] =  "32"; //enable MBBRC
                        // One second at the maximum bitrate in kilobytes: 6000 kbps gives 750.
                        // With no bitrate it is 0.
                        int iInitialDelay = 0;
                        if (decimal.TryParse(szMaxKBps, NumberStyles.AllowDecimalPoint, NumberFormatInfo.InvariantInfo, out decimal dKbps))
                            iInitialDelay = (int)(dKbps / 8);
                        extras["ex:InitialDelayInKB"] = iInitialDelay.ToString();


                
                    #endregion
                }
                else if(!isVCEAv1 && !isVCE2 && !isVCEHevc)
                { //NVENC h264 / h265
                    // Same B-frame cap, lookahead gating and AQ handling as the NVENC branch of
                    // Channel.ToXmlDocument.
                    if (CodecCaps.MaxBFrames.HasValue)
                        extras["ex:frameIntervalP"] = (Math.Min(CodecCaps.MaxBFrames.Value, BFrames) + 1).ToString();
                    else
                        extras["ex:frameIntervalP"] = (BFrames + 1).ToString();
                    Xml.SetAttribute(xd, xe, "bFrames", BFrames.ToString());
                    if (LookAhead && CodecCaps.SupportLookahead == 1)
                    {
                        extras["ex:enableLookahead"] = "1";
                        extras["ex:lookaheadDepth"] = StaticClass.NvencParamLookaheadDepth;
                    }
                    else
                    {
                        extras.Remove("ex:enableLookahead");
                        extras.Remove("ex:lookaheadDepth");
                    }
                    Xml.SetAttribute(xd, xe, "lookAhead", LookAhead && CodecCaps.SupportLookahead == 1 ? "1" : "0");
                    if (SpatialAQ)
                    {
                        extras["ex:enableAQ"] = "1";
                    }
                    Xml.SetAttribute(xd, xe, "spatialAQ", SpatialAQ ? "1" : "0");
                    //TemporalAQ
                    if (TemporalAQ && CodecCaps.SupportTemporalAQ == 1)
                    {
                        extras["ex:enableTemporalAQ"] = "1";
                    }

                    Xml.SetAttribute(xd, xe, "temporalAQ", TemporalAQ && CodecCaps.SupportTemporalAQ == 1 ? "1" : "0");
                }

                // Here Framerate is a whole frames-per-second value, not a duration. "30" gives
                // Frametime "333333" (stored on the instance) and ex:fps "10000000/333333", or
                // "30,1" for AMD. A decimal value such as "29.97" fails to parse, and then no
                // frame rate key is written.
                if (float.TryParse(Framerate, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out float fFPS))
                {
                    Xml.SetAttribute(xd, xe, "framerate", Framerate);
                    var ft = (int)Math.Round(10000000 / fFPS);
                    if (!float.IsInfinity(ft))
                    {
                        Xml.SetAttribute(xd, xe, "frametime", Frametime = ft.ToString(NumberFormatInfo.InvariantInfo));

                        if(isVCEAv1 || isVCE2 || isVCEHevc)
                            extras[$"ex:{prefix}FrameRate"] = string.Format("{0},1", Convert.ToInt32(fFPS));
                        else if(!isQS)
                            extras["ex:fps"] = "10000000/" + Frametime;
                        if (!string.IsNullOrEmpty(FrametimeMode))
                        {
                            Xml.SetAttribute(xd, xe, "frametimemode", FrametimeMode);
                        }
                    }
                }

                if (!string.IsNullOrEmpty(KeyInt) &&
                    float.TryParse(KeyInt, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out float fKeyInt))
                {
                    Xml.SetAttribute(xd, xe, "keyint", KeyInt);
                    // Uses fFPS directly, so 30 fps and KeyInt "2" give 60. When Framerate did not
                    // parse, fFPS is 0 and the interval is 0.
                    var keyInterval = Math.Round(fFPS * fKeyInt).ToString(NumberFormatInfo.InvariantInfo);

                    if (isVCEAv1 || isVCEHevc)
                        extras[$"ex:{prefix}GOPSize"] = keyInterval;
                    else if (isVCE2)
                        extras["ex:IDRPeriod"] = keyInterval;
                    else if (isQS)
                        extras["ex:GopPicSize"] = keyInterval;
                    else
                    {
                        extras["ex:gopLength"] = keyInterval;
                        extras["ex:idrPeriod"] = keyInterval;
                    }
                }

                Xml.SetAttribute(xd, xe, "adaptivebr", AdaptiveBR ? "1" : "0");
                // AMD and NVENC take bits ("12000k" gives "12000000"). Quick Sync takes kilobytes,
                // the kbps number divided by 8, so "12000k" gives 1500.
                if (!string.IsNullOrEmpty(BufferSize))
                {
                    var vbvbufsize = Regex.Replace(BufferSize, "k", "", RegexOptions.IgnoreCase) + "000";
                    if (isVCEAv1 || isVCE2 || isVCEHevc)
                        extras[$"ex:{prefix}VBVBufferSize"] = vbvbufsize;
                    else if (isQS)
                    {
                        int iBufSize = 0;
                        if (decimal.TryParse(Regex.Replace(BufferSize, "k", "", RegexOptions.IgnoreCase), NumberStyles.AllowDecimalPoint, NumberFormatInfo.InvariantInfo, out decimal dBufSize))
                            iBufSize = (int)(dBufSize / 8);
                        extras["ex:BufferSizeInKB"] = iBufSize.ToString();
                    }
                    else
                    {
                        extras["ex:vbvBufferSize"] = vbvbufsize;
                    }
                    Xml.SetAttribute(xd, xe, "bufferSize", BufferSize);
                }

                if(isVCEAv1 || isVCE2 || isVCEHevc)
                    extras[$"ex:{prefix}HighMotionQualityBoost{(!isVCEAv1 ? "Enable" : "")}"] = StaticClass.VceHmqBoostEnable ? "1" : "0";

                if (isVCE2 && CodecCaps.SupportBFrames == 1)
                {
                    extras["ex:MaxConsecutiveBPictures"] = ((int)BFrames).ToString();
                    extras["ex:BPicturesPattern"] = ((int)BFrames).ToString();
                    if (BFrames > 0.0m) extras["ex:AdaptiveMiniGOP"] = "1";
                }

                if (!string.IsNullOrEmpty(BufferTime))
                {
                    Xml.SetAttribute(xd, xe, "bufferTime", BufferTime);
                }
                // Width and height are always written for extra videos, unlike the main node,
                // which writes them only when the override is active.
                Xml.SetAttribute(xd, xe, "width", VideoWidth.ToString());
                Xml.SetAttribute(xd, xe, "height", VideoHeight.ToString());
                Xml.SetAttribute(xd, xe, "resizeex", Convert.ToString(ResizeEx = 0, NumberFormatInfo.InvariantInfo));
                if (!string.IsNullOrEmpty(AspectMode)) Xml.SetAttribute(xd, xe, "aspectmode", AspectMode);

                if (VideoNoise) Xml.SetAttribute(xd, xe, "noise", "1");

                // A missing profile defaults to "1" for Quick Sync HEVC and 100 for Quick Sync
                // H.264 and NVENC. AMD gets none here.
                if (!extras.ContainsKey("ex:profile"))
                {
                    if (isQS)
                        extras["ex:profile"] = isQSHevc ? "1" : QuickSyncExProfileDefault;
                    else if (!isVCEAv1 && !isVCE2 && !isVCEHevc)
                        extras["ex:profile"] = NVENCExProfileDefault;
                }

                // The instance's CodecCommands becomes the merged parameter string without the
                // codec name. The codec attribute is the name followed by "&" and those
                // parameters.
                CodecCommands = extras.ToString("&", ":");
                Utils.SetAttribute(xd, xe, "codecCommands", CodecCommands);
                codec_cmdline.Append("&" + CodecCommands);
                Utils.SetAttribute(xd, xe, "codec", codec_cmdline.ToString());

                // Records which canvas this video is taken from.
                Utils.SetAttribute(xd, xe, "output", CanvasIndex.ToString());

                return xe;
            }

            /// <summary>
            /// Reads a video element written by ToXmlNode back into a Video. Several settings are
            /// derived from codec parameters, with XML attributes used as a fallback or added to
            /// them.
            /// </summary>
            public static Video FromXmlNode(XmlNode xnV)
            {
                var v = new Video();
                // The whole nvencPresets attribute becomes a single array element, or a single
                // null when the attribute is missing.
                v.NVENCPresets = new string[] { Xml.GetXmlValueDef(xnV, "nvencPresets", null) };
                string codecName;
                var extras = Utils.ParseEncoderParams(Xml.GetXmlValueDef(xnV, "codec", null), out codecName);
                v.VCodec = codecName;
                v.CodecCommandsCustom = Xml.GetXmlValueDef(xnV, "codecCommandsCustom", null);
                string s;
                int i;
                // Bits per second are turned back into a kbps string with integer division:
                // 6000000 gives "6000k", and 6500 gives "6k".
                if (extras.TryGetValue("ex:averageBitRate", out s) && int.TryParse(s, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out i))
                    v.MaxBitrate = (i / 1000).ToString("0k", NumberFormatInfo.InvariantInfo);
                // Filler data means CBR "2". A b value equal to both maxBitRate and averageBitRate
                // means "1". Any other b means "0", with Quality taken from crf when there is no
                // quality attribute. Without b, CBR stays null.
                extras.TryGetValue("ex:enableFillerDataInsertion", out s);
                if (s == "1")
                    v.CBR = "2";
                else if (extras.TryGetValue("b", out s))
                {
                    string smax, sabr;
                    extras.TryGetValue("ex:maxBitRate", out smax);
                    extras.TryGetValue("ex:averageBitRate", out sabr);
                    if (!string.IsNullOrEmpty(s) && s == smax && s == sabr)
                        v.CBR = "1";
                    else
                    {
                        v.CBR = "0";
                        s = Xml.GetXmlValueDef(xnV, "quality", "");
                        if (string.IsNullOrEmpty(s))
                        {
                            if (extras.TryGetValue("ex:crf", out s))
                                v.Quality = s;
                        }
                    }
                }

                v.BufferTime = Xml.GetXmlValueDef(xnV, "bufferTime", "");

                if (int.TryParse(Xml.GetXmlValueDef(xnV, "width", null), NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out i))
                    v.VideoWidth = i;
                if (int.TryParse(Xml.GetXmlValueDef(xnV, "height", null), NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out i))
                    v.VideoHeight = i;
                if (int.TryParse(Xml.GetXmlValueDef(xnV, "resizeex", null), NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out i))
                    v.ResizeEx = i;
                v.AspectMode = Xml.GetXmlValueDef(xnV, "aspectmode", null);

                v.AdaptiveBR = Xml.GetXmlValueDef(xnV, "adaptivebr", null) == "1";
                extras.TryGetValue(exRateControlMode, out s);
                // Either combined mode value, 32 or 16, or the twoPass attribute marks two-pass.
                v.TwoPass =
                    ((s == "32" || s == "16") || Xml.GetXmlValueDef(xnV, "twoPass", null) == "1");
                decimal d;
                // Without a "bFrames" attribute, B-frames are derived as frameIntervalP - 1, e.g.
                // 3 gives 2. With neither, BFrames is 0.
                if (!decimal.TryParse(Xml.GetXmlValueDef(xnV, "bFrames", null), NumberStyles.AllowDecimalPoint, NumberFormatInfo.InvariantInfo, out d))
                {
                    if (extras.TryGetValue("ex:frameIntervalP", out s) && decimal.TryParse(s, NumberStyles.AllowDecimalPoint, NumberFormatInfo.InvariantInfo, out d))
                    {
                        d -= 1;
                    }
                }
                v.BFrames = d;
                extras.TryGetValue("ex:enableLookahead", out s);
                // Each of these flags is on if either the attribute or the codec parameter says
                // so.
                v.LookAhead = Xml.GetXmlValueDef(xnV, "lookAhead", null) == "1" || s == "1";
                extras.TryGetValue("ex:enableAQ", out s);
                v.SpatialAQ = (Xml.GetXmlValueDef(xnV, "spatialAQ", null) == "1" || s == "1");
                extras.TryGetValue("ex:enableTemporalAQ", out s);
                v.TemporalAQ = (Xml.GetXmlValueDef(xnV, "temporalAQ", null) == "1" || s == "1");
                v.Framerate = Xml.GetXmlValueDef(xnV, "framerate", null);
                // When the stored framerate parses, KeyInt is gopLength divided by it, truncated:
                // 60 at 30 gives "2", and 75 at 30 also gives "2". When it does not parse, the
                // keyint attribute is used.
                if (float.TryParse(v.Framerate, NumberStyles.AllowDecimalPoint, NumberFormatInfo.InvariantInfo, out float fFPS))
                {
                    double keyInt;
                    if (extras.TryGetValue("ex:gopLength", out s) && double.TryParse(s, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out keyInt))
                    {
                        var fKeyInt = (int)(keyInt / fFPS);
                        v.KeyInt = fKeyInt.ToString(NumberFormatInfo.InvariantInfo);
                    }
                }
                else
                {
                    v.KeyInt = Xml.GetXmlValueDef(xnV, "keyint", null);
                }
                v.Framerate = Xml.GetXmlValueDef(xnV, "framerate", null);
                v.Frametime = Xml.GetXmlValueDef(xnV, "frametime", null);
                v.FrametimeMode = Xml.GetXmlValueDef(xnV, "frametimemode", null);
                // Bits are turned back into a kbps string: 12000000 gives "12000k".
                if (extras.TryGetValue("ex:vbvBufferSize", out s) && int.TryParse(s, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out i))
                    v.BufferSize = (i / 1000).ToString("0k", NumberFormatInfo.InvariantInfo);
                
                // CodecCommands keeps every parsed parameter, including those already mapped to
                // properties above.
                v.CodecCommands = extras.ToString("&", ":");
                return v;
            }

            public CodecCapProps CodecCaps { get; private set; }

            public int CanvasIndex { get; set; }
        }

        /// <summary>
        /// Plain settings for one audio track. Codec reads as "" instead of null.
        /// </summary>
        public class Audio
        {
            public Audio() { }
            string _codec;
            public string Codec
            {
                get { return _codec ?? (_codec = ""); }
                set => _codec = value;
            }

            public string BitRate { get; set; }

            public string Format { get; set; }

            public string Format2 { get; set; }

            public bool IsVodTrack { get; set; }
        }

        /// <summary>
        /// Loads DelayTime from the rtmp_delay config entry only when Delay is non-zero. An
        /// unparseable entry gives 0, and when Delay is 0 DelayTime keeps its previous value.
        /// </summary>
        public void CalculateDelayTime()
        {
            int temp = 0;
            if (Delay != 0)
            {
                int.TryParse(GetRtmpConfig(RTMP_DelayName), NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out temp);
                DelayTime = temp;
            }
        }

        /// <summary>
        /// Only a string exactly equal to "whip" matches. Other cases, other types and null give
        /// false.
        /// </summary>
        public static bool IsWhipServiceType(object value)
        {
            return ServiceTypes.WHIP.Equals(value);
        }

        public bool IsWhipServiceTypeNow => IsWhipServiceType(ServiceType);

        public Channel()
        {
            CodecCaps = new CodecCapProps();
        }
        /// <summary>
        /// Encoder capabilities as nullable ints. The callers treat only 1 as supported. A null
        /// MaxBFrames leaves B-frames uncapped.
        /// </summary>
        public class CodecCapProps
        {
            public int? MaxBFrames { get; set; }
            public int? SupportBFrames { get; set; }
            public int? SupportTemporalAQ { get; set; }
            public int? SupportLookahead { get; set; }
        }

        /// <summary>
        /// Case-sensitive. "baseline" gives 66, "main" 77, "stereo" 128, and "high", an unknown
        /// name or null all give 100.
        /// </summary>
        public static string GetNVProfileFromName(string name)
        {
            switch (name)
            {
                case "baseline":
                    return "66";
                case "main":
                    return VideoCodecEngineExProfileDefault;
                case "stereo":
                    return "128";
                case "high":
                    return QuickSyncExProfileDefault;
                default:
                    return QuickSyncExProfileDefault;
            }
        }

        /// <summary>
        /// Case-sensitive short and long names map to the same value. Anything unknown, including
        /// null, gives "0".
        /// </summary>
        public static string GetNVTuningInfo(string name)
        {
            switch (name)
            {
                case "ultra-low-latency":
                case "ull":
                    return "3"; //ultra low latency
                case "low-latency":
                case "ll":
                    return "2";  //low latency
                case "high_quality":
                case "hq":
                    return "1";
                case "lossless":
                    return "4";
                case "undefined":
                default:
                    return "0";
            }
        }

        /// <summary>
        /// Maps the listed external encoder type names to this file's encoder keys. Any other name
        /// gives null.
        /// </summary>
        public static string ProcessEBVideoCodecName(string type)

        {
            if (type == "jim_hevc_nvenc" || type == "obs_nvenc_hevc_tex")
                return NVENCHevcEncoderKey;
            if (type == "jim_nvenc" || type == "obs_nvenc_h264_tex")
                return NVENCExtEncoderKey;
            if (type == "h264_texture_amf")
                return VideoCodecEngine2ExtEncoderKey;
            if (type == "h265_texture_amf")
                return VCEHevcEncoderKey;
            if (type == "obs_qsv11_v2" || type == "obs_qsv11")
                return QuickSync2ExtEncoderKey;
            if (type == "obs_qsv11_hevc")
                return QuickSyncHevcEncoderKey;
            return null;
        }

        /// <summary>
        /// Exact, case-sensitive match against the three Quick Sync H.264 and HEVC keys. The AV1
        /// Quick Sync key is not included.
        /// </summary>
        public static bool IsQuickSyncEncoderKey(string codecName) =>
            QuickSync2ExtEncoderKey.Equals(codecName)
                || QuickSyncExtEncoderKey.Equals(codecName)
                || QuickSyncHevcEncoderKey.Equals(codecName);
        /// <summary>
        /// "TU4" or "tu4" gives "4", and "5" gives "5". Values outside 1 to 7, or any other text,
        /// give "0". Only null or "" give null, so callers that fall back on an empty result do so
        /// only when the name itself is empty.
        /// </summary>
        public static string GetQSTargetUsageValueFromName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            if (name.StartsWith("TU", StringComparison.InvariantCultureIgnoreCase)
                    && name.Length > 2
                    && int.TryParse(name.Substring(2), NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out int iresText)
                    && iresText >= 1 && iresText <= 7)
                return iresText.ToString(NumberFormatInfo.InvariantInfo);
            else if (int.TryParse(name, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out int ires) && ires >= 1 && ires <= 7)
                return ires.ToString(NumberFormatInfo.InvariantInfo);
            else return "0";
        }

        /// <summary>
        /// Returns codecCommands with ex:TargetUsage normalized when present, or added from the
        /// preset, joined again with "&amp;" and ":". When there is nothing to return, the original
        /// codecCommands comes back unchanged. For example, "ex:TargetUsage:TU2" gives
        /// "ex:TargetUsage:2", and empty commands with Preset "TU6" give "ex:TargetUsage:6".
        /// </summary>
        static string ApplyQSTargetUsageToCodecCommands(string codecCommands, string preset, string[] nvencPresets)
        {
            var targetUsage = GetQSTargetUsageValueFromName(preset);
            if (string.IsNullOrEmpty(targetUsage) && nvencPresets != null && nvencPresets.Length > 0)
                targetUsage = GetQSTargetUsageValueFromName(nvencPresets[0]);

            // An "&" is put in front so that the first entry is read as a parameter rather than as
            // a codec name, and the name is discarded.
            var extras = Utils.ParseEncoderParams(string.IsNullOrEmpty(codecCommands) ? null : "&" + codecCommands, out _);
            
            if (extras == null)
                extras = new Dictionary<string, string>();
           
            if (extras.TryGetValue("ex:TargetUsage", out string oTarget))
            {
                var existingTargetUsage = GetQSTargetUsageValueFromName(oTarget);
                // An empty ex:TargetUsage value gives null from the lookup and is left as it is.
                if (!string.IsNullOrEmpty(existingTargetUsage))
                    extras["ex:TargetUsage"] = existingTargetUsage;
            }
            else if (!string.IsNullOrEmpty(targetUsage))
                extras["ex:TargetUsage"] = targetUsage;

            if (extras.Count == 0)
                return codecCommands;
            
            return extras.ToString("&",":");
        }

        /// <summary>
        /// AMD keys use a prefixed profile key: "ex:Profile" for VCE2 and "ex:HevcProfile" or
        /// "ex:Av1Profile" for the others. Every other codec, including unknown ones, uses
        /// "ex:profile".
        /// </summary>
        public static string GetVCodecProfileKeyName(string codecName)
        {
            var isVce2 = VideoCodecEngine2ExtEncoderKey.Equals(codecName);
            var isHevc = VCEHevcEncoderKey.Equals(codecName);
            var isAv1 = AV1AMDExtEncoderKey.Equals(codecName);
            var prefix = isAv1 ? "Av1" : isHevc ? "Hevc" : "";
            return isVce2 || isHevc || isAv1 ? $"ex:{prefix}Profile" : "ex:profile";
        }
        
        /// <summary>
        /// Turns a profile name into the value for the key from GetVCodecProfileKeyName. For
        /// example, AMD HEVC with "main_10" gives "2". NVENC names are passed on case-sensitively,
        /// and Quick Sync H.264 names are lowercased first. Both turn an unknown name into 100.
        /// Unmatched cases give null. A null profileName with an AMD key throws on Equals.
        /// </summary>
        public static string GetVCodecProfileValueFromName(string codecName, string profileName)
        {
            if (VideoCodecEngine2ExtEncoderKey.Equals(codecName))
            {
                if (profileName.Equals("baseline", StringComparison.InvariantCultureIgnoreCase))
                    return "66";
                else if (profileName.Equals("main", StringComparison.InvariantCultureIgnoreCase))
                    return Channel.VideoCodecEngineExProfileDefault;
                else if (profileName.Equals("high", StringComparison.InvariantCultureIgnoreCase))
                    return "100";
                else if (profileName.Equals("constrained_baseline", StringComparison.InvariantCultureIgnoreCase))
                    return "256";
                else if (profileName.Equals("constrained_high", StringComparison.InvariantCultureIgnoreCase))
                    return "257";
            }
            if (VCEHevcEncoderKey.Equals(codecName))
            {
                if (profileName.Equals("main", StringComparison.InvariantCultureIgnoreCase))
                    return "1";
                else if (profileName.Equals("main_10", StringComparison.InvariantCultureIgnoreCase))
                    return "2";
            }
            if (AV1AMDExtEncoderKey.Equals(codecName))
            {
                if (profileName.Equals("main", StringComparison.InvariantCultureIgnoreCase))
                    return "1";
            }

            if (NVENCHevcEncoderKey.Equals(codecName) || NVENCExtEncoderKey.Equals(codecName))
                return GetNVProfileFromName(profileName);
            if (QuickSync2ExtEncoderKey.Equals(codecName) || QuickSyncExtEncoderKey.Equals(codecName))
            {
                if (!string.IsNullOrEmpty(profileName))
                    return GetNVProfileFromName(profileName.ToLowerInvariant());
            }
            if(QuickSyncHevcEncoderKey.Equals(codecName))
            {
                if (!string.IsNullOrEmpty(profileName))
                {
                    if (profileName.Equals("main", StringComparison.InvariantCultureIgnoreCase))
                        return "1";
                    else if (profileName.Equals("main10", StringComparison.InvariantCultureIgnoreCase) || profileName.Equals("main_10", StringComparison.InvariantCultureIgnoreCase))
                        return "2";
                }
            }
            return null;
        }
        
        /// <summary>
        /// Quick Sync H.264 and HEVC use ex:TargetUsage, AMD uses a prefixed QualityPreset key, and
        /// any other codec has no preset key (null).
        /// </summary>
        public static string GetVCodecPresetKeyName(string codecName)
        {
            if (IsQuickSyncEncoderKey(codecName)) //targetUsage
                return "ex:TargetUsage";

            var isVce2 = VideoCodecEngine2ExtEncoderKey.Equals(codecName);
            var isHevc = VCEHevcEncoderKey.Equals(codecName);
            var isAv1 = AV1AMDExtEncoderKey.Equals(codecName);
            var prefix = isAv1 ? "Av1" : isHevc ? "Hevc" : "";
            return isVce2 || isHevc || isAv1 ? $"ex:{prefix}QualityPreset" : null;
        }

        /// <summary>
        /// Turns a preset name into the value for the key from GetVCodecPresetKeyName. Each AMD
        /// variant has its own scale: "quality" gives 2 for VCE2, 10 for HEVC and 30 for AV1. A
        /// name that does not match gives null. A null name throws for AMD keys.
        /// </summary>
        public static string GetVCodecPresetValueFromName(string codecName, string name)
        {
            if (IsQuickSyncEncoderKey(codecName)) //targetUsage
                return Channel.GetQSTargetUsageValueFromName(name);
            else
            {
                if (VideoCodecEngine2ExtEncoderKey.Equals(codecName))
                {
                    if (name.Equals("balanced", StringComparison.InvariantCultureIgnoreCase))
                        return "0";
                    else if (name.Equals("speed", StringComparison.InvariantCultureIgnoreCase))
                        return "1";
                    else if (name.Equals("quality", StringComparison.InvariantCultureIgnoreCase))
                        return "2";
                }
                if (VCEHevcEncoderKey.Equals(codecName))
                {
                    if (name.Equals("balanced", StringComparison.InvariantCultureIgnoreCase))
                        return "0";
                    else if (name.Equals("speed", StringComparison.InvariantCultureIgnoreCase))
                        return "5";
                    else if (name.Equals("quality", StringComparison.InvariantCultureIgnoreCase))
                        return "10";
                }
                if (AV1AMDExtEncoderKey.Equals(codecName))
                {
                    if (name.Equals("highquality", StringComparison.InvariantCultureIgnoreCase) ||
                        name.Equals("high_quality", StringComparison.InvariantCultureIgnoreCase)) 
                        return "0";
                    else if (name.Equals("quality", StringComparison.InvariantCultureIgnoreCase))
                        return "30";
                    else if (name.Equals("balanced", StringComparison.InvariantCultureIgnoreCase))
                        return "70";
                    else if (name.Equals("speed", StringComparison.InvariantCultureIgnoreCase))
                        return "100";
                }
            }
            return null;
        }
        /// <summary>
        /// Extra video outputs, each written by ToXmlDocument as an additional video element after
        /// the main one.
        /// </summary>
        public List<Video> Videos { get; set; }
        public List<Audio> Audios { get; set; }

        /// <summary>
        /// Does nothing when Audios is null.
        /// </summary>
        public void ForEachAudios(Action<Audio> method)
        {
            if (Audios != null)
                foreach (var audio in Audios)
                {
                    method(audio);
                }
        }

        public string OutputId { get; set; }

        /// <summary>
        /// Name with "&amp;output:&lt;id&gt;" appended, except for the NDI channel name. Name
        /// "Twitch" with OutputId "1" gives "Twitch&amp;output:1".
        /// </summary>
        public string Name2 => NdiChannelName.Equals(Name) ? Name : GetNameWithOutputId(Name, OutputId);

        /// <summary>
        /// A null name counts as "". An empty outputId adds nothing.
        /// </summary>
        public static string GetNameWithOutputId(string name, string outputId)
        {
            name = name ?? "";
            var oid = string.IsNullOrEmpty(outputId) ? "" : string.Format("&output:{0}", outputId);
            return string.Format("{0}{1}", name, oid);
        }

        /// <summary>
        /// Numbering for display starts at one: OutputId "0" gives 1. A missing or non-numeric id
        /// gives 0.
        /// </summary>
        public int OutputIdDispNum
        {
            get
            {
                var val = 0;
                if (int.TryParse(OutputId, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out val))
                    val++;
                return val;
            }
        }

        public int CanvasIndex { get; set; }

        public string StreamInfo { get; set; }

        /// <summary>
        /// Filled on the first lookup and not cleared when StreamInfo changes. A failed parse
        /// leaves it null, so the next call parses again.
        /// </summary>
        IDictionary<string, object> streamInfoDictionary = null;
        public object GetStreamInfoProperty(string key)
        {
            if (string.IsNullOrEmpty(StreamInfo))
                return null;
            if (streamInfoDictionary == null)
            {
                try
                {
                    // JSON that is not an object casts to null, and every lookup then returns
                    // null.
                    streamInfoDictionary = Utils.FromJson<object>(StreamInfo) as IDictionary<string, object>;
                }
                catch (System.Exception ex)
                {
                    Utils.LogException(ex, "Error deserializing stream-info");
                }
            }
            if (streamInfoDictionary == null)
                return null;
            object v;
            return streamInfoDictionary.TryGetValue(key, out v) ? v : null;
        }
    }
}
