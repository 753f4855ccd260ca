/*
 * Shows a browser-hosted pre-stream dialog where the user picks or edits a YouTube live broadcast,
 * then hands the choices back through public properties and the start arguments. The two-argument
 * constructor takes the host, OAuth client and mixer rectangle from the parent, and Init sizes the
 * form and navigates. When the page finishes loading, OnLoadEnd sends the language file, builds
 * the event list with LoadBroadcastEvents and LoadFromLiveBroadcast, and posts it as JSON. The
 * page then calls back through ProcessJSCall to resize the dialog, pick a thumbnail, open links,
 * cancel, or start, which parses the page's query string into the fields and closes with OK.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Text;
using System.Web;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using Google.Apis.YouTube.v3;
using Google.Apis.YouTube.v3.Data;
using System.Globalization;
using YouTubeLive.Api;
using XSplit.ControlLibrary;
using XSplit.ControlLibrary.Extensions;
using XSplit.CommonUtils;
using BriviRa.Xsplit.AddinFramework.Classes;
using Utils = BriviRa.Xsplit.AddinFramework.Utils;

namespace YouTubeLive
{
    public sealed partial class StreamPopup2 : CefForm
    {
        /// <summary>
        /// Every text field starts as an empty string rather than null, so the getters return ""
        /// when a caller reads them before the page has reported anything.
        /// </summary>
        public StreamPopup2()
        {
            // The first OnLoadEnd does the one-time setup; the flag is cleared only by the delayed
            // timer callback.
            firstLoadEnd = true;
            doScaling = true;

            id = string.Empty;
            title = string.Empty;
            description = string.Empty;
            tags = string.Empty;
            category = string.Empty;
            privacy = string.Empty;
            latencyPreference = string.Empty;
            dateStart = string.Empty;
            dateEnd = string.Empty;

            this.InitializeComponent();
        }
        /// <summary>
        /// Chains to the default constructor first so the fields are initialised before the
        /// parent's services are copied in. The parent is cast with as, so it must be a
        /// frmYouTubeLive for the oauth and Host reads below to work.
        /// </summary>
        public StreamPopup2(string url, BriviRa.Xsplit.AddinFramework.ChannelProps parent)
            : this()
        {
            _url = url;
            _parent = parent as frmYouTubeLive;
            _auth = _parent.oauth;
            _host = _parent.Host;
            // The host returns the mixer's rectangle as an object, which is unboxed here and
            // stored for the later centring calls.
            _parentRect = (Rectangle)_host.CallFunction2("GetMixerRect");

            CefForm.DevDebug = StaticClass.DevDebug;
        }

        /// <summary>
        /// Centres on the Owner form through Utils.CenterToOwner; the area argument is not read.
        /// </summary>
        public void CenterToArea(Rectangle area)
        {
            Utils.CenterToOwner(this.Owner, this);
        }

        Rectangle _parentRect;
        /// <summary>
        /// Must run before the form is shown: it fixes the initial client size, keeps args so close
        /// and start can set args.Cancel, and starts navigation, after which OnLoadEnd continues
        /// the setup.
        /// </summary>
        internal void Init(BriviRa.Xsplit.AddinFramework.StartStreamArgs args)
        {
            SetInitSize(605, 560);

            this.args = args;

            Navigate();
        }
        /// <summary>
        /// With doScaling on, which the constructor sets, the base class applies its DPI scaling;
        /// otherwise the client size is taken as raw pixels.
        /// </summary>
        public override void SetInitSize(int clientWidth, int clientHeight)
        {
            if (doScaling)
            {
				base.SetInitSize(clientWidth, clientHeight);
                return;
            }

            //else
            ClientSize = new Size(clientWidth, clientHeight);
        }

        /// <summary>
        /// Zoom is left at the browser default unless scaling is on, matching the choice made in
        /// SetInitSize.
        /// </summary>
        protected override void SetZoomLevel(CefCOMLib.ICefBrowser cef)
        {
            if (doScaling)
            {
                base.SetZoomLevel(cef);
            }
        }
        /// <summary>
        /// Runs after each page load, but its work is guarded so the language, event list and
        /// thumbnail are sent only while firstLoadEnd is still true.
        /// </summary>
        protected override void OnLoadEnd(XSplit.ControlLibrary.Overlay o, string url)
        {
            base.OnLoadEnd(o, url);

            if (!firstLoadEnd)//only once
                return;

            var dialogName = "prestream_dialog_chrome";
            var defaultLang = XSplit.Localization.Localize.Localizer.CultureJS;
            // The host looks up the dialog's language text, with the current JS culture passed as
            // the default code; every value is URL-escaped and joined as a query string for the
            // page.
            var langText = (string)(_parent.Host.CallFunction2("getlanguage", dialogName, defaultLang));
            var script = string.Format("value={0}&name={1}&code={2}",
                Utils.SafeEscapeDataString(langText),
                Utils.SafeEscapeDataString(dialogName),
                Utils.SafeEscapeDataString(defaultLang));
            ProcessJSCallback("set-language-file", script, CefForm.DevDebug);

            // _pbparams is the single object serialized to the page, combining service name,
            // delay, mode, info mode, closed-caption flag and the last chosen event id.
            _pbparams = new PreBroadcastParams
            {
                service = "youtube",
                hasDelay = this.HasDelay,
                categories = new List<Category>(),
                mode = Mode,
                streamInfoMode = StreamInfoModeHelper.ToJsString(InfoMode),
                enableClosedCaption = EnableClosedCaption,
                id = Id
            };
            var liveEvents = LoadBroadcastEvents();
            // The list is assigned by reference, so the escaping and overrides applied to its
            // entries below still reach the serialized JSON.
            _pbparams.liveEvents = liveEvents;


            // Copying into a SortedDictionary orders the categories by title; a null id string
            // becomes 0, and a non-numeric one makes int.Parse throw.
            var categories = new SortedDictionary<string, string>(_auth.YTCategories);
            if (categories != null && categories.Count > 0)
            {
                _pbparams.categories = categories.Select(c => new Category { id = int.Parse(c.Value ?? "0"), title = c.Key }).ToList();
            }

            //escape less secure text
            var newEvent = liveEvents[0];
            // Entry 0 is the new-event entry built from the raw dialog properties, so its text is
            // escaped here; broadcast entries were already encoded in LoadFromLiveBroadcast.
            newEvent.title = string.IsNullOrEmpty(newEvent.title) ? "" : Utils.SafeEscapeDataString(newEvent.title.Replace("\n", "\\n").Replace("\"", "\\\"").Replace("\\u", "\\u"));
            newEvent.description = string.IsNullOrEmpty(newEvent.description) ? "" : Utils.SafeEscapeDataString(newEvent.description.Replace("\n", "\\n").Replace("\"", "\\\"").Replace("\\u", "\\u"));
            newEvent.tags = string.IsNullOrEmpty(newEvent.tags) ? "": Utils.SafeEscapeDataString(newEvent.tags.Replace("\n", "\\n").Replace("\"", "\\\"").Replace("\\u", "\\u"));
                
            // override the saved values with last user selection
            if (!string.IsNullOrEmpty(Id) && InfoMode == StreamInfoMode.SaveAsDefault)
            {
                // Only an existing broadcast is overridden: the new-event id is excluded, and an
                // unmatched Id leaves the list unchanged.
                var matchingEvent = liveEvents.Find(e => e != null && e.id == Id);
                if (matchingEvent != null && !oAuthYouTubeLive.IsNewLiveEventId(matchingEvent.id))
                {
                    // An empty saved title, description or tags keeps the broadcast's own text,
                    // while every other setting is replaced with the last values the dialog
                    // returned.
                    matchingEvent.title = string.IsNullOrEmpty(Title) ? matchingEvent.title : Utils.SafeEscapeDataString(Title.Replace("\n", "\\n").Replace("\"", "\\\"").Replace("\\u", "\\u"));
                    matchingEvent.description = string.IsNullOrEmpty(Description) ? matchingEvent.description : Utils.SafeEscapeDataString(Description.Replace("\n", "\\n").Replace("\"", "\\\"").Replace("\\u", "\\u"));
                    matchingEvent.tags = string.IsNullOrEmpty(Tags) ? matchingEvent.tags : Utils.SafeEscapeDataString(Tags.Replace("\n", "\\n").Replace("\"", "\\\"").Replace("\\u", "\\u"));
                    matchingEvent.category = Category;
                    matchingEvent.enable360video = Enable360Video;
                    matchingEvent.enableDvr = EnableDvr;
                    matchingEvent.latencyPreference = LatencyPreference;
                    matchingEvent.manualTransition = ManualTransition;
                    matchingEvent.privacy = Privacy;
                    matchingEvent.useBackupServer = UseBackupServer;
                    matchingEvent.ingestionType = IngestionType;
                    matchingEvent.endStreamEvent = AutoEndLive;

                }
            }

            // Sent after all edits, so the page receives the final list in one call.
            var param = new JavaScriptSerializer().Serialize(_pbparams);
            ProcessJSCallback("show-prestream-dialog", param);

            // A thumbnail chosen earlier is restored in the page after the dialog data has been
            // shown.
            if (!string.IsNullOrEmpty(ThumbnailFile))
            {
                ProcessJSCallback("set-thumbnail-filepath", Utils.SafeEscapeDataString(ThumbnailFile));
            }

            //we need to call this as the parent form positioning at and for the first time might be affected when we directly set the position as owner center (auto hiding mixer)
            firstLoadDelayTimer?.Dispose();
            // One-shot timer: 200 ms due time and an infinite period, so the callback runs once;
            // any timer left from an earlier load is disposed first.
            firstLoadDelayTimer = new System.Threading.Timer(firstLoadDelayTimerCallback, null, 200, Timeout.Infinite);
        }

        /// <summary>
        /// Runs on a timer thread. It recentres the form, ends the first-load phase, and releases
        /// the timer that invoked it.
        /// </summary>
        void firstLoadDelayTimerCallback(object state)
        {
            this.CenterToArea(_parentRect);
            firstLoadEnd = false;

            firstLoadDelayTimer.Dispose();
            firstLoadDelayTimer = null;
        }

        /// <summary>
        /// Converts one API broadcast into the page's LiveEvent shape. Text fields are
        /// JavaScript-string-encoded and then URL-escaped so they can be embedded in the JSON sent
        /// to the page. dtStart comes from the caller, because the start time depends on which list
        /// the broadcast came from.
        /// </summary>
        LiveEvent LoadFromLiveBroadcast(LiveBroadcast liveObject, DateTime? dtStart = null)
        {
            var broadcastObj = new BroadcastObject(liveObject, _auth.YTClient);
            var liveBroadcast = broadcastObj.Broadcast;
            var liveBroadcastSnippet = liveBroadcast.Snippet;
            var liveBroadcastStatus = liveBroadcast.Status;
            var liveBroadcastContentDetails = liveBroadcast.ContentDetails;

            var eventId = liveBroadcast.Id;

            var title = Utils.SafeEscapeDataString(HttpUtility.JavaScriptStringEncode(liveBroadcastSnippet.Title));
            var description = Utils.SafeEscapeDataString(HttpUtility.JavaScriptStringEncode(liveBroadcastSnippet.Description));
            // Tags get an extra step: each "%" becomes "%25" after JavaScript encoding and before
            // the final escaping.
            var tags = Utils.SafeEscapeDataString(HttpUtility.JavaScriptStringEncode(broadcastObj.Tags).Replace("%", "%25"));
            // A missing embed or DVR flag counts as enabled.
            var embedcode = liveBroadcastContentDetails.EnableEmbed ?? true;
            var enableDvr = liveBroadcastContentDetails.EnableDvr ?? true;
            var fromstart = false;
            var dateStartText = dtStart.HasValue ? dtStart.Value.ToString("yyyy/MM/dd HH:mm:ss") : null;

            DateTime dtEnd;
            // The end time is read as UTC; without AdjustToUniversal, TryParse returns it
            // converted to local time before formatting. A missing or unparsable value leaves
            // dateEnd null.
            var dateEndText = liveBroadcastSnippet.ScheduledEndTimeRaw != null
                && DateTime.TryParse(liveBroadcastSnippet.ScheduledEndTimeRaw,
                DateTimeFormatInfo.InvariantInfo,
                DateTimeStyles.AssumeUniversal,
                out dtEnd)
                ? dtEnd.ToString("yyyy/MM/dd HH:mm:ss") : null;

            // A missing RecordFromStart reads as false. The result is not used further below.
            var recordFromStart = liveBroadcastContentDetails.RecordFromStart ?? false;
            // An empty projection counts as rectangular, so enable360video is true only for an
            // exact "360".
            String projection = string.IsNullOrEmpty(
                liveBroadcastContentDetails.Projection)
                ? "rectangular" : liveBroadcastContentDetails.Projection;
            var enable360video = projection == "360";
            var latencyPreference = liveBroadcastContentDetails.LatencyPreference;

            // fromstart is always false here, so this is true only when the monitor stream is
            // enabled and the lifecycle status is not "live". For example, monitor on with status
            // "ready" gives true, and monitor on with status "live" gives false.
            var manualTransition = (
                    !fromstart &&
                    (liveBroadcastContentDetails.MonitorStream.EnableMonitorStream ?? false) &&
                    !"live".Equals(liveBroadcastStatus.LifeCycleStatus));

            var enableLowLatency = liveBroadcastContentDetails.EnableLowLatency ?? false;

            LiveEvent evt = new LiveEvent();
            try
            {
                evt = new LiveEvent
                {
                    id = eventId,
                    title = title,
                    description = description,
                    tags = tags,

                    dateStart = dateStartText,
                    dateEnd = dateEndText,

                    enable360video = enable360video,
                    latencyPreference = latencyPreference,

                    enableDvr = enableDvr,
                    useBackupServer = UseBackupServer,
                    manualTransition = manualTransition,

                    category = broadcastObj.Category,
                    privacy = liveBroadcastStatus.PrivacyStatus,

                    @default = fromstart,
                    ingestionType = broadcastObj.IngestionType == "rtmp" && IngestionType != "srt" ? IngestionType : broadcastObj.IngestionType,
                };
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return evt;
        }
        /// <summary>
        /// Maximum age in days for listed broadcasts. It is read once from config with a default of
        /// 365 and cached in the static field for all later calls.
        /// </summary>
        internal static float LiveAgeDays
        {
            get
            {
                if (!liveAgeDays.HasValue)
                {
                    liveAgeDays = StaticClass.CheckConfig<float>("LISTLIVEAGEDAYS", "listliveagedays", 365f);
                }
                return liveAgeDays.Value;
            }
        }
        /// <summary>
        /// Builds the event list for the page. Index 0 is always the new-event entry, which
        /// OnLoadEnd depends on. After it come the default broadcast when enabled, then the
        /// filtered upcoming broadcasts, then the active ones. Entries are appended without
        /// comparing ids. Each API call failure is logged and leaves its source empty, so the list
        /// still holds at least the new entry.
        /// </summary>
        List<LiveEvent> LoadBroadcastEvents()
        {
            List<LiveEvent> list = new List<LiveEvent>();

            System.Diagnostics.Stopwatch sw = null;
            // The stopwatch is created only when API timing is logged and is otherwise passed to
            // watchApiCall as null.
            if (oAuthYouTubeLive.LogApiTimes)
                sw = new System.Diagnostics.Stopwatch();

            // The new-event entry takes the dialog's current property values unescaped; OnLoadEnd
            // escapes its text afterwards.
            list.Add(new LiveEvent
            {
                id = NewLiveEventId,
                category = Category,
                description = Description,
                enable360video = Enable360Video,
                enableDvr = EnableDvr,
                latencyPreference = LatencyPreference,
                manualTransition = ManualTransition,
                privacy = Privacy,
                tags = Tags,
                title = Title,
                useBackupServer = UseBackupServer,
                ingestionType = IngestionType,
                endStreamEvent = AutoEndLive,
            });            

            LiveBroadcast defaultBroadcast = null;
            if (frmYouTubeLive.YoutubeListDefaultStream)
            {
                try
                {
                    oAuthYouTubeLive.watchApiCall(sw, "GetDefaultLiveBroadcast", () =>
                    {
                        defaultBroadcast = _auth.YTClient.GetDefaultLiveBroadcast();
                    });
                }
                catch (Exception ex) { Utils.LogException(ex, "", "", "retry later"); }
            }

            IEnumerable<LiveBroadcast> upcomingBroadcasts = null;
            try
            {
                oAuthYouTubeLive.watchApiCall(sw, "GetLiveBroadcasts (upcoming)", () =>
                {
                    upcomingBroadcasts = _auth.YTClient.GetLiveBroadcasts(LiveBroadcastsResource.ListRequest.BroadcastStatusEnum.Upcoming);
                });
            }
            catch (Exception ex) { Utils.LogException(ex, "", "", "retry later"); }


            IEnumerable<LiveBroadcast> activeBroadcasts = null;
            try
            {
                oAuthYouTubeLive.watchApiCall(sw, "GetLiveBroadcasts (active)", () =>
                {
                    activeBroadcasts = _auth.YTClient.GetLiveBroadcasts(LiveBroadcastsResource.ListRequest.BroadcastStatusEnum.Active);
                });
            }
            catch (Exception ex) { Utils.LogException(ex, "", "", "retry later"); }

            // A default broadcast without a snippet is dropped, because LoadFromLiveBroadcast
            // reads the snippet.
            if (defaultBroadcast != null && defaultBroadcast.Snippet != null)
            {
                list.Add(LoadFromLiveBroadcast(defaultBroadcast));
            }
            
            // All age checks compare against this single local timestamp.
            DateTime now = DateTime.Now;
            if (upcomingBroadcasts != null)
            {
                foreach (var liveObj in upcomingBroadcasts)
                {
                    var liveSnippet = liveObj.Snippet;
                    // Upcoming broadcasts without a parsable publish time are skipped entirely.
                    if (liveSnippet != null &&
                        !string.IsNullOrEmpty(liveSnippet.PublishedAtRaw) && DateTime.TryParse(liveSnippet.PublishedAtRaw, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AssumeUniversal, out DateTime dtPublish))
                    {
                        // Example with LiveAgeDays 365: a broadcast scheduled 10 days ago is kept
                        // with that start time, and one scheduled 400 days ago is skipped.
                        bool scheduled = !string.IsNullOrEmpty(liveSnippet.ScheduledStartTimeRaw);
                        DateTime? dtStart = null;
                        if (scheduled)
                        {
                            DateTime dtScheduled;
                            if (DateTime.TryParse(liveSnippet.ScheduledStartTimeRaw, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AssumeUniversal, out dtScheduled))
                            {
                                // Drops broadcasts scheduled more than LiveAgeDays ago. An
                                // unparsable schedule time is not filtered and still sets dtStart, so
                                // the event gets DateTime.MinValue as its start.
                                if ((now - dtScheduled).TotalDays > LiveAgeDays)
                                    continue;
                            }

                            dtStart = dtScheduled;
                        }
                        else
                        {
                            // An unscheduled broadcast published too long ago is kept only if its
                            // bound stream was published within LiveAgeDays. This costs one extra
                            // API call per such broadcast; a failed call is logged and the
                            // broadcast skipped.
                            if ((now - dtPublish).TotalDays > LiveAgeDays)
                            {
                                // Example with LiveAgeDays 365: published 500 days ago but with
                                // its bound stream published 30 days ago, the broadcast is kept.
                                // TryParse overwrites dtPublish, so the stream's publish time
                                // becomes the start.
                                IEnumerable<LiveStream> streams = null;
                                try { streams = _auth.YTClient.GetLiveStreams(new[] { liveObj.ContentDetails.BoundStreamId }); }
                                catch (Exception ex) { Utils.LogException(ex, "", "", "retry later"); }
                                if (streams == null)
                                    continue;
                                var stream = streams.ElementAtOrDefault(0);
                                if (stream == null || !DateTime.TryParse(stream.Snippet.PublishedAtRaw, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AssumeUniversal, out dtPublish))
                                    continue;
                                if ((now - dtPublish).TotalDays > LiveAgeDays)
                                    continue;
                            }
                            // For unscheduled broadcasts the publish time serves as the displayed
                            // start.
                            dtStart = dtPublish;
                        }

                        var evt = LoadFromLiveBroadcast(liveObj, dtStart);
                        // Records whether the start shown came from a schedule or from a publish
                        // time.
                        evt.scheduled = scheduled;
                        list.Add(evt);
                    }
                }
            }


            // Active broadcasts are not age-filtered and get no start time, only a non-null
            // snippet check.
            if (activeBroadcasts != null)
            {
                foreach (var liveObj in activeBroadcasts)
                {
                    if (liveObj.Snippet != null)
                    {
                        var evt = LoadFromLiveBroadcast(liveObj);
                        evt.scheduled = false;
                        list.Add(evt);
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Dispatches messages from the page. param is a URL query string whose keys depend on the
        /// method, and unknown method names are ignored after the base class has handled them.
        /// </summary>
        protected override void ProcessJSCall(string methodName, string callback, string param)
        {
            base.ProcessJSCall(methodName, callback, param);

            switch (methodName)
            {
                case "dialog-resized":
                    {
                        var query = HttpUtility.ParseQueryString(param);
                        var height = query["height"];
                        var width = query["width"];

                        // The page reports its size in page units, which are scaled to pixels and
                        // rounded half-to-even. For example, width 605 at ScaleX 1.5 gives 907.5,
                        // which rounds to 908.
                        var newWidth = (int)Math.Round(int.Parse(width) * Overlay.ScaleX, 0);
                        var newHeight = (int)Math.Round(int.Parse(height) * Overlay.ScaleY, 0);
                        // Resizing and recentring happen only when the size actually changed, so
                        // repeated reports of the same size do nothing.
                        if (newWidth != Width || newHeight != Height)
                        {
                            Width = newWidth;
                            Height = newHeight;
                            CefResize(Width, Height, false, false);
                            CenterToArea(_parentRect);
                        }
                        break;
                    }
                case "close-dialog":
                    {
                        // Cancelling marks the start arguments as cancelled, and the close is
                        // posted to the form's thread through BeginInvokeIfRequired.
                        DialogResult = DialogResult.Cancel;
                        args.Cancel = true;
                        this.BeginInvokeIfRequired(new Action(this.Close));
                        break;
                    }
                case "browse-button-clicked":
                    {
                        // The first filter entry combines all supported image types under a
                        // localized label, followed by one entry per format.
                        var filter = _parent.GetLocalizedText("ofdThumbnailFilterText")
                            + " (*.png, *.jpg, *.jpeg, *.jpe, *.jfif, *.exif, *.avif, *.heic, *.heif, *.hif, *.webp, *.tiff, *.tif)|*.png;*.jpg;*.jpeg;*.jpe;*.jfif;*.exif;*.avif;*.heic;*.heif;*.hif;*.webp;*.tiff;*.tif"
                            + "|PNG (*.png)|*.png"
                            + "|JPEG (*.jpg, *.jpeg, *.jpe, *.jfif, *.exif)|*.jpg;*.jpeg;*.jpe;*.jfif;*.exif"
                            + "|AV1 (*.avif)|*.avif"
                            + "|HEIC (*.heic, *.heif, *.hif)|*.heic;*.heif;*.hif"
                            + "|WebP (*.webp)|*.webp"
                            + "|TIFF (*.tiff, *.tif)|*.tiff;*.tif";
                        var initialDir = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
                        var ofdTitle = _parent.GetLocalizedText("ofdThumbnailTitle");
                        var multiSelect = false;
                        var owner = this;

                        string file = null;
                        // The host's file picker is run on the UI thread; the call waits for it,
                        // so file is set before the size check below.
                        this.InvokeIfRequired(new Action(() =>
                        {
                            file = (string)_host.CallFunction2("getfile", filter, initialDir, ofdTitle, multiSelect, owner);
                        }));

                        if (string.IsNullOrEmpty(file))
                            break;

                        // 2097152 bytes is 2 × 1024 × 1024, the 2 MB limit named in the message.
                        // Larger files are rejected and any earlier thumbnail is kept.
                        if (new FileInfo(file).Length <= 2097152L)
                        {
                            ThumbnailFile = file;
                            ProcessJSCallback("set-thumbnail-filepath", Utils.SafeEscapeDataString(ThumbnailFile));
                        }
                        else
                        {
                            var mainForm = _host.CallFunction2("getmainform") as Form;
                            frmMessageBox.Show(this, _parent.GetLocalizedText("msgFileIsBiggerThan2MB"), mainForm.Text, null, MessageBoxIcon.Hand);
                        }
                        break;
                    }
                case "start-broadcast":
                    {
                        var query = HttpUtility.ParseQueryString(param);
                        // Missing keys fall back to empty strings, except privacy and latency,
                        // which default to "public" and "normal".
                        id = query["id"] ?? string.Empty;
                        title = query["title"] ?? string.Empty;
                        description = query["description"] ?? string.Empty;
                        tags = query["tags"] ?? string.Empty;
                        category = query["category"] ?? string.Empty;
                        privacy = query["privacy"] ?? "public";
                        latencyPreference = query["latencyPreference"] ?? "normal";
                        dateEnd = query["dateEnd"] ?? string.Empty;
                        // dateEnd2 is set to DateTime.MinValue when the end text is empty or
                        // unparsable. The text is read as local time.
                        DateTime.TryParse(dateEnd, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AssumeLocal, out dateEnd2);

                        // Each flag is true only when the value parses as a boolean true, in any
                        // letter case; a missing or malformed value gives false.
                        enableDvr = bool.TryParse(query["enableDvr"], out var dvrValue) && dvrValue;
                        useBackupServer = bool.TryParse(query["useBackupServer"], out var backupValue) && backupValue;
                        enable360Video = bool.TryParse(query["enable360Video"], out var video360Value) && video360Value;
                        manualTransition = bool.TryParse(query["manualTransition"], out var transitionValue) && transitionValue;
                        IngestionType = query["ingestionType"];
                        AutoEndLive = bool.TryParse(query["endStreamEvent"], out var endValue) && endValue;

                        ThumbnailFile = query["thumbnailFilePath"];
                        // A missing or oversized thumbnail stops the start with a message and
                        // leaves the dialog open. The fields read above have already been
                        // overwritten by then.
                        if (!string.IsNullOrEmpty(ThumbnailFile))
                        {
                            var thumbnailInfo = new FileInfo(ThumbnailFile);
                            if (!thumbnailInfo.Exists)
                            {
                                var mainForm = _host.CallFunction2("getmainform") as Form;
                                frmMessageBox.Show(this, _parent.GetLocalizedText("msgFileDoesNotExist"), mainForm.Text, null, MessageBoxIcon.Hand);
                                return;
                            }
                            if (thumbnailInfo.Length > 2097152L)
                            {
                                var mainForm = _host.CallFunction2("getmainform") as Form;
                                frmMessageBox.Show(this, _parent.GetLocalizedText("msgFileIsBiggerThan2MB"), mainForm.Text, null, MessageBoxIcon.Hand);
                                return;
                            }
                        }

                        InfoMode = StreamInfoModeHelper.ParseJsOrDefault(query["streamInfoMode"]);
                        // Unlike the flags above, closed captions require exactly lowercase
                        // "true".
                        EnableClosedCaption = query["enableClosedCaption"] == "true";

                        // Only this path clears args.Cancel and returns OK, after every check
                        // above has passed.
                        args.Cancel = false;
                        DialogResult = DialogResult.OK;
                        this.BeginInvokeIfRequired(new Action(this.Close));
                        break;
                    }
                case "link-clicked":
                    {
                        var query = HttpUtility.ParseQueryString(param);
                        // Only a non-empty url value is opened in the external browser.
                        if (!string.IsNullOrEmpty(query["url"]))
                        {
                            Utils.OpenLinkInBrowser(query["url"]);
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Releases designer components, if any, before the base CefForm disposes its browser
        /// resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(StreamPopup2));
            this.SuspendLayout();
            // 
            // StreamPopup2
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

        /// <summary>
        /// Read by OnLoadEnd to pick which broadcast receives the saved values, and overwritten by
        /// start-broadcast with the page's chosen id.
        /// </summary>
        public string Id
        {
            get
            {
                return id;
            }
            set
            {
                this.id = value;
            }
        }

        /// <summary>
        /// Title, Description and Tags are stored unescaped; the escaping happens only when they
        /// are copied into page events.
        /// </summary>
        public string Title
        {
            get
            {
                return title;
            }
            set
            {
                this.title = value;
            }
        }

        public string Description
        {
            get
            {
                return description;
            }
            set
            {
                this.description = value;
            }
        }

        public string Tags
        {
            get
            {
                return tags;
            }
            set
            {
                this.tags = value;
            }
        }

        public string Category
        {
            get
            {
                return category;
            }
            set
            {
                this.category = value;
            }
        }

        public string Privacy
        {
            get
            {
                return privacy;
            }
            set
            {
                this.privacy = value;
            }
        }

        public string LatencyPreference
        {
            get
            {
                return latencyPreference;
            }
            set
            {
                this.latencyPreference = value;
            }
        }

        /// <summary>
        /// Read-only; the shown code sets it only to the constructor's empty string.
        /// </summary>
        public string DateStart
        {
            get
            {
                return dateStart;
            }
        }

        public bool EnableDvr
        {
            get
            {
                return enableDvr;
            }
            set
            {
                this.enableDvr = value;
            }
        }

        public bool UseBackupServer
        {
            get
            {
                return useBackupServer;
            }
            set
            {
                this.useBackupServer = value;
            }
        }

        public bool Enable360Video
        {
            get
            {
                return enable360Video;
            }
            set
            {
                this.enable360Video = value;
            }
        }

        public bool ManualTransition
        {
            get
            {
                return manualTransition;
            }
            set
            {
                this.manualTransition = value;
            }
        }

        /// <summary>
        /// The raw end-time text from the page, with DateEnd2 holding its parsed form.
        /// </summary>
        public string DateEnd
        {
            get
            {
                return dateEnd;
            }
        }

        /// <summary>
        /// DateTime.MinValue when start-broadcast could not parse the end text.
        /// </summary>
        public DateTime DateEnd2
        {
            get
            {
                return dateEnd2;
            }
        }
        /// <summary>
        /// DurationHour and DurationMin return their backing fields directly; the shown code never
        /// assigns them.
        /// </summary>
        public double DurationHour
        {
            get
            {
                return this.durationHour;
            }
        }

        public double DurationMin
        {
            get
            {
                return this.durationMin;
            }
        }
    }
}
