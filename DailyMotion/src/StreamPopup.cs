/*
 * Shows the pre-stream dialog as an embedded HTML page inside a borderless CEF form. Callers
 * construct it with the owning frmDailyMotion and its live videos, set Title, Id, Category, Mode
 * and InfoMode, then call Init to size and navigate. On the first page load the form sends the
 * language strings, then a JSON bundle of title, selectable live videos, categories and mode, and
 * recenters itself 200 ms later. The page answers through ProcessJSCall: "start-broadcast" writes
 * the chosen values back into the same properties and closes with OK, "close-dialog" closes with
 * Cancel, and "dialog-resized" rescales and recenters the form.
 */
using System;
using System.Web;
using System.Drawing;
using System.Windows.Forms;
using CefCOMLib;
using BriviRa.Xsplit.AddinFramework;
using BriviRa.Xsplit.AddinFramework.Classes;
using System.Threading;
using XSplit.Localization.Localize;
using System.Reflection;
using System.Collections.Generic;
using XSplit.ControlLibrary.Extensions;
using XSplit.ControlLibrary;
using XSplit.Localization;
using System.Linq;
using System.Web.Script.Serialization;
using Utils = BriviRa.Xsplit.AddinFramework.Utils;

namespace DailyMotion
{
    public sealed class StreamPopup : CefForm
    {
        /// <summary>
        /// When false, sizing and zoom skip the base class's scaling and use raw client pixels.
        /// </summary>
        bool doScaling = true;
        /// <summary>
        /// Cleared after the first OnLoadEnd, so later navigations do not resend the language file
        /// and dialog data.
        /// </summary>
        internal bool firstLoadEnd = true;

        frmDailyMotion parent;
        oAuthDailyMotion auth;
        Rectangle _parentRect;
        PrestreamParams prestreamParams;
        System.Threading.Timer firstLoadDelayTimer;
        JavaScriptSerializer javascriptSerializer;
        System.ComponentModel.IContainer components;

        internal const string MODE_PRESTREAM = "prestream";
        internal const string MODE_EDIT_CHANNEL = "editchannel";

        public StreamPopup()
        {
            InitializeComponent();
            if (DesignMode) return;
        }

        /// <summary>
        /// The parent must be a frmDailyMotion, because its oauth object is read straight away for
        /// the category lookup.
        /// </summary>
        public StreamPopup(ChannelProps parent, IEnumerable<Video> allLiveVideos)
            : this()
        {
            _url = getDialogUrl();

            this.parent = parent as frmDailyMotion;
            auth = this.parent.oauth;

            // The mixer rectangle is captured once here and reused each time the dialog recenters.
            _parentRect = (Rectangle)parent.Host.CallFunction2("GetMixerRect");
            DevDebug = Api.ShowDebugMessages;

            this.allLiveVideos = allLiveVideos;
        }

        /// <summary>
        /// Returns the page already stored in _url if there is one; otherwise it reads the embedded
        /// HTML resource from this assembly.
        /// </summary>
        string getDialogUrl()
        {
            if (!string.IsNullOrEmpty(_url))
                return _url;

            return CefControl.GetResourceFileContent(Assembly.GetAssembly(GetType()), "prestream_dialog_outputs_dailymotion.html", true);
        }

        /// <summary>
        /// Centers on the owner form through Utils.CenterToOwner.
        /// </summary>
        public void CenterToArea(Rectangle area)
        {
            Utils.CenterToOwner(Owner, this);
        }

        internal void Init()
        {
            // The size is set before navigation, so the page first renders at 605 x 316 client
            // units.
            SetInitSize(605, 316);
            Navigate();
        }

        public override void SetInitSize(int clientWidth, int clientHeight)
        {
            if (doScaling)
                base.SetInitSize(clientWidth, clientHeight);
            else
                ClientSize = new Size(clientWidth, clientHeight);
        }

        protected override void SetZoomLevel(ICefBrowser cef)
        {
            if (doScaling)
                base.SetZoomLevel(cef);
        }

        protected override void OnLoadEnd(Overlay o, string url)
        {
            base.OnLoadEnd(o, url);

            if (!firstLoadEnd) return;

            string lang = "prestream_dialog_dailyMotion_chrome";
            // The dialog's page name and the current culture are sent with the translated strings,
            // so the page can match strings to language.
            string culture = Localizer.CultureJS;
            var json = (string)parent.Host.CallFunction2("getlanguage", lang, culture);
            ProcessJSCallback("set-language-file", "value=" + safeEscapeDataString(json) + "&name=" + safeEscapeDataString(lang) + "&code=" + safeEscapeDataString(culture), DevDebug);

            var liveVideos = getLiveVideos();
            prestreamParams = new PrestreamParams()
            {
                title = string.IsNullOrEmpty(Title) ? "" : safeEscapeDataString(Title.Replace("\n", "\\n").Replace("\"", "\\\"").Replace("\\u", "\\u")),
                liveEvents = liveVideos,
                mode = Mode,
                streamInfoMode = StreamInfoModeHelper.ToJsString(InfoMode),
                categories = getCategories(),
                id = Id,
            };

            var js = serialize(prestreamParams);
            ProcessJSCallback("show-prestream-dialog", js);
            firstLoadEnd = false;

            // A one-shot timer: Timeout.Infinite as the period stops it from repeating, so the
            // dialog is recentered once, 200 ms after the first load.
            firstLoadDelayTimer = new System.Threading.Timer(firstLoadDelayTimerCallback, null, 200, Timeout.Infinite);
        }

        /// <summary>
        /// Asks the OAuth client for the category list and maps each entry to an id and name pair
        /// for the page.
        /// </summary>
        IEnumerable<CategoryParam> getCategories()
        {
            var categories = auth.GetCategoryList();
            return categories.Select(e => new CategoryParam { id = e.id, name = e.name });
        }

        IEnumerable<Video> allLiveVideos;

        /// <summary>
        /// Builds the page's choices: a "new" placeholder first, then each live video that has a
        /// publish URL. For example, with Id "x1", a video x1 with a URL and x2 without one gives
        /// [new, x1], and x1 carries the dialog's own Title, Category and AutoRecord.
        /// </summary>
        IEnumerable<VideoParam> getLiveVideos()
        {
            var newVideo = new VideoParam()
            {
                id = VideoParam.VideoId_New,
                liveEvent = parent.GetLocalizedText("NewLiveVideo"),
                title = Title,
                category = string.IsNullOrWhiteSpace(Category) ? frmDailyMotion.DefaultCategoryKey : Category,
            };

            List<VideoParam> retval = new List<VideoParam>
            {
                newVideo
            };

            // "new" is excluded, so a placeholder selection never overrides an existing video's
            // values.
            var isSelectedChannelIdValid = 
                !string.IsNullOrWhiteSpace(Id) && !Id.Equals(VideoParam.VideoId_New);

            if (allLiveVideos != null)
                foreach (var video in allLiveVideos)
                {
                    if (string.IsNullOrEmpty(video.live_publish_url))
                        continue;

                    var videoParam = new VideoParam
                    {
                        id = video.id,
                        title = video.title,
                        liveEvent = video.title,
                        category = video.channel,
                        liveAutoRecord = video.live_auto_record,
                    };

                    if (isSelectedChannelIdValid && Id.Equals(video.id))
                    {
                        if (!string.IsNullOrEmpty(Title))
                            videoParam.title = videoParam.liveEvent = Title;
                        // An empty category on the dialog keeps the video's own channel instead of
                        // blanking it.
                        videoParam.category = string.IsNullOrWhiteSpace(Category) ? video.channel : Category;
                        videoParam.liveAutoRecord = AutoRecord;
                    }

                    retval.Add(videoParam);
                }

            return retval;
        }

        /// <summary>
        /// Runs on a thread-pool thread once the 200 ms delay ends; it disposes its own timer and
        /// clears the field.
        /// </summary>
        void firstLoadDelayTimerCallback(object state)
        {
            CenterToArea(_parentRect);
            firstLoadDelayTimer.Dispose();
            firstLoadDelayTimer = null;
        }

        internal class PrestreamParams
        {
            public string title { get; set; }
            public IEnumerable<VideoParam> liveEvents { get; set; }
            public string mode { get; set; }
            public string streamInfoMode { get; set; }
            public bool useStreamInfo { get; set; }
            public IEnumerable<CategoryParam> categories { get; set; }
            public string id { get; set; }
            /// <summary>
            /// Lower-cased service name sent with every dialog payload.
            /// </summary>
            public string service = frmDailyMotion.ServiceName.ToLower();
        }

        internal class LookupValue
        {
            public IDictionary<string, string> value;
        }

        /// <summary>
        /// One selectable live video as the page sees it. The id "new" marks the entry for creating
        /// a new live video.
        /// </summary>
        internal class VideoParam
        {
            internal const string VideoId_New = "new";

            public string id { get; set; }
            public string title { get; set; }
            public string liveEvent { get; set; }
            public bool liveAutoRecord { get; set; }
            public string category { get; set; }
        }

        internal class CategoryParam
        {
            public string id { get; set; }
            public string name { get; set; }
        }

        /// <summary>
        /// The base handler runs first for every call. The cases below only add handling for the
        /// three dialog messages the page sends.
        /// </summary>
        protected override void ProcessJSCall(string methodName, string callback, string param)
        {
            base.ProcessJSCall(methodName, callback, param);
            switch (methodName)
            {
                case "close-dialog":
                    {
                        DialogResult = DialogResult.Cancel;
                        this.BeginInvokeIfRequired(Close);

                        break;
                    }
                case "start-broadcast":
                    {
                        var collection = HttpUtility.ParseQueryString(param);
                        Id = collection["id"];
                        Title = collection["title"];
                        Category = collection["category"];
                        // Only the exact string "true" enables auto-record; a missing or other
                        // value gives false.
                        AutoRecord = collection["liveAutoRecord"] == "true";
                        // Values are stored before DialogResult is set and the form closed, so the
                        // caller can read them once the dialog returns OK.
                        InfoMode = StreamInfoModeHelper.ParseJsOrDefault(collection["streamInfoMode"]);

                        DialogResult = DialogResult.OK;
                        this.BeginInvokeIfRequired(Close);

                        break;
                    }
                case "dialog-resized":
                    {
                        var collection = HttpUtility.ParseQueryString(param);
                        string height = collection["height"];
                        string width = collection["width"];
                        string reposition = collection["reposition"];

                        // Page sizes arrive unscaled and are multiplied by the overlay scale. A
                        // width of 400 at ScaleX 1.5 becomes 600. A missing or non-numeric value
                        // makes int.Parse throw.
                        int expectedWidth = (int)Math.Round(int.Parse(width) * Overlay.ScaleX, 0);
                        int expectedHeight = (int)Math.Round(int.Parse(height) * Overlay.ScaleY, 0);

                        // The browser resize and recentering happen only when the scaled size
                        // differs from the current form size.
                        if (expectedWidth != Width || expectedHeight != Height)
                        {
                            Width = expectedWidth;
                            Height = expectedHeight;

                            CefResize(Width, Height);
                            CenterToArea(_parentRect);
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Wraps the dictionary as {"value": ...} and sends it to the page function named after the
        /// method plus "-callback".
        /// </summary>
        void doLookupCallback(string methodName, IDictionary<string, string> dic)
        {
            var js = serialize(new LookupValue { value = dic });
            ProcessJSCallback(methodName + "-callback", js);
        }

        /// <summary>
        /// A single serializer is created on first use and reused for every later payload.
        /// </summary>
        string serialize(object obj)
        {
            if (javascriptSerializer == null)
                javascriptSerializer = new JavaScriptSerializer();
            return javascriptSerializer.Serialize(obj);
        }

        string safeEscapeDataString(string value)
        {
            return Utils.SafeEscapeDataString(value);
        }

        public string Title { get; set; }
        public string OriginalTitle { get; set; }
        public string Id { get; set; }
        public string Category { get; set; }
        public bool AutoRecord { get; set; }
        internal StreamInfoMode InfoMode { get; set; }

        public string Mode { get; set; }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // Designer components are disposed only on an explicit Dispose call, never from a
            // finalizer pass.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(StreamPopup));
            this.SuspendLayout();
            // 
            // StreamPopup
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(284, 262);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "StreamPopup2";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "YouTube Live Video settings";
            this.ResumeLayout(false);
        }
        #endregion
    }
}
