/*
 * Drives one X Live output through its broadcast lifecycle. The constructor binds an API session,
 * takes an exclusive lock file for the account and loads a persisted journal. Prepare recovers any
 * broadcast left by an earlier run and resolves the selected source's secure ingest address. Start
 * runs Publish in the background and then polls the broadcast state, while End and the cleanup
 * paths take the broadcast down and release the session and lock. The journal's Pending marker and
 * broadcast ID are saved around the create, publish and end calls, so an interrupted run leaves
 * enough to reconcile on the next Prepare or End.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using BriviRa.Xsplit.AddinFramework;

namespace XLive
{
    /// <summary>
    /// Prepare, Publish and End are serialized by one semaphore. A separate lock guards the
    /// transitions between publishing, stopping, cleanup and disposal, and Cancel trips one token
    /// that every operation links to.
    /// </summary>
    internal sealed class LiveRuntime : IDisposable
    {
        /// <summary>
        /// Delegates captured from the API client and store in the constructor, so the rest of the
        /// class never holds the client itself; dispose is invoked once, from ReleaseResources.
        /// </summary>
        private readonly Func<HttpMethod, string, JObject, CancellationToken, Task<JObject>> request;
        private readonly Action<LiveJournal> save;
        private readonly Action dispose;
        private readonly Func<CancellationToken, Task> checkEligibility;
        /// <summary>
        /// The {user} placeholder is passed to request unchanged, as are the literal broadcast
        /// paths built later in the class.
        /// </summary>
        private const string SourcesPath = "users/{user}/sources";
        private const string BroadcastsPath = "users/{user}/broadcasts";
        /// <summary>
        /// Held by Prepare, Publish and End for their whole run, and by the final ReleaseResources
        /// call. As a result, the API session is never disposed while one of them is mid-request.
        /// </summary>
        private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Guards publishing, cleanup, disposed and the write of stopRequested, so that Start,
        /// BeginCleanup and Dispose cannot both create a task.
        /// </summary>
        private readonly object stateSync = new object();
        /// <summary>
        /// Cancelled by Cancel and linked into the Prepare, Publish and running tokens; it is never
        /// reset, so a runtime cannot be restarted after a stop.
        /// </summary>
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        private readonly string selectedSourceId;
        private readonly BroadcastSettings settings;
        private readonly LiveJournal journal;
        /// <summary>
        /// Kept open with FileShare.None for the runtime's lifetime; a second runtime for the same
        /// account fails to open it.
        /// </summary>
        private FileStream lease;
        /// <summary>
        /// Times out the publish phase, then serves as the monitor loop's token once the timeout is
        /// lifted.
        /// </summary>
        private CancellationTokenSource running;
        private volatile bool stopRequested;
        private Task publishing;
        private Task cleanup;
        private bool disposed;
        /// <summary>
        /// Set just before the create request, so cleanup contacts X only when a broadcast may
        /// exist.
        /// </summary>
        private bool broadcastAttempted;
        private string region;
        private volatile string error;
        private volatile bool isLive;
        internal string Account { get; private set; }
        internal string Url { get; private set; }
        internal string Key { get; private set; }
        internal string Error { get { return error; } private set { error = value; } }
        internal bool IsLive { get { return isLive; } private set { isLive = value; } }
        internal string Warning { get; private set; }
        internal string CleanupError { get; private set; }
        /// <summary>
        /// Invoked from Fail only when no stop was requested; Notice receives the cleanup error
        /// text.
        /// </summary>
        internal Action Failed;
        internal Action<string> Notice;
        /// <summary>
        /// Mutable so callers can shorten the waits; Start adds IngestDelay to ActivationTimeout
        /// for the whole publish phase.
        /// </summary>
        internal TimeSpan PollInterval = TimeSpan.FromSeconds(2);
        internal TimeSpan SourceInactiveTimeout = TimeSpan.FromSeconds(15);
        internal TimeSpan ActivationTimeout = TimeSpan.FromSeconds(90);
        internal TimeSpan CompatibilityTimeout = TimeSpan.FromSeconds(30);
        internal TimeSpan IngestDelay = TimeSpan.Zero;

        /// <summary>
        /// Acquires the session, then the lock, then the journal. Each later failure releases what
        /// was already taken, and every caught failure is rethrown.
        /// </summary>
        internal LiveRuntime(IAddinHost host, string userId, string account, BroadcastSettings settings,
            string encryptedSelection = null)
        {
            Account = account;
            var api = new XApi { AccountReference = account };
            // The API client is disposed on every failure path before the exception propagates,
            // because the constructor does not complete and Dispose will never be called.
            try
            {
                api.Bind(host, userId);
                if (api.Session == null)
                    throw new InvalidOperationException("Select an X Live account before streaming.");
            }
            catch
            {
                api.Dispose();
                throw;
            }
            string path;
            try
            {
                // The lock file sits beside the output's storage path with a .lock suffix; its
                // directory is created first so the open below can succeed.
                path = OutputStorage.PathFor(account) + ".lock";
                Directory.CreateDirectory(Path.GetDirectoryName(path));
            }
            catch
            {
                api.Dispose();
                throw;
            }
            try
            {
                lease = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch
            {
                // Any failure to open the lock is reported as a busy output, whatever the
                // underlying cause.
                api.Dispose();
                throw new InvalidOperationException("This X Live output is already starting or streaming.");
            }
            try
            {
                var selection = SourceSelection.Decode(encryptedSelection);
                // A selection made under one X user is refused after switching accounts. A null
                // selection falls through to the next check and fails there too.
                if (selection != null && selection.UserId != api.Session.UserId)
                    throw new InvalidOperationException(
                        "The selected X source belongs to another account. Open X Live properties and select a source again.");
                selectedSourceId = selection == null ? null : selection.Id;
                if (selectedSourceId == null)
                    throw new InvalidOperationException(
                        "Open X Live properties and create or select a source before streaming.");

                // The loaded journal may carry a Pending marker or BroadcastId from an interrupted
                // run; Prepare and End act on them.
                var store = new LiveStore(account, api.Session.UserId);
                journal = store.Load();
                journal.UserId = api.Session.UserId;
                request = api.LiveRequest;
                save = store.Save;
                dispose = api.Dispose;
                checkEligibility = api.CheckStreamingEligibility;
                // Validation runs on the caller's instance, and the result of Copy is stored
                // instead of that instance.
                settings.Validate();
                this.settings = settings.Copy();
            }
            catch
            {
                lease.Dispose();
                api.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Every change to Pending is written through to the store at once, together with the rest
        /// of the journal.
        /// </summary>
        private void Persist(string pending)
        {
            journal.Pending = pending;
            save(journal);
        }

        /// <summary>
        /// Cancellation of ct is never transient. An OperationCanceledException that did not come
        /// from ct counts as transient, as do HTTP failures and API errors flagged transient.
        /// </summary>
        private static bool IsTransient(Exception ex, CancellationToken ct)
        {
            var api = ex as LiveApiException;
            return !ct.IsCancellationRequested &&
                (ex is HttpRequestException || ex is OperationCanceledException ||
                 (api != null && api.IsTransient));
        }

        private async Task<JObject> Get(string path, CancellationToken ct)
        {
            // Makes at most three attempts. After transient failures on attempts 0 and 1 it waits
            // 1 s and then 2 s (1 << attempt). A third failure, or any non-transient one, is
            // rethrown. The backoff delay also observes ct.
            for (var attempt = 0;; attempt++)
                try
                {
                    return await request(HttpMethod.Get, path, null, ct).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    if (attempt >= 2 || !IsTransient(ex, ct)) throw;
                    await Task.Delay(TimeSpan.FromSeconds(1 << attempt), ct).ConfigureAwait(false);
                }
        }

        /// <summary>
        /// State-changing calls are never retried. When X definitely rejected one, the Pending
        /// marker is cleared, since that request left nothing to reconcile.
        /// </summary>
        private async Task<JObject> Mutate(HttpMethod method, string path, JObject body, CancellationToken ct)
        {
            try
            {
                return await request(method, path, body, ct).ConfigureAwait(false);
            }
            catch (LiveApiException ex)
            {
                if (ex.DefinitelyRejected) Persist(null);
                throw;
            }
        }

        private Task<JObject> GetBroadcast(CancellationToken ct)
        {
            // Only the state field is requested; callers read data.state.
            return Get("broadcasts/" + Escape(journal.BroadcastId) + "?broadcast.fields=state", ct);
        }

        /// <summary>
        /// A 404 on the direct lookup switches to a scan of up to five pages of 100 broadcasts.
        /// Other errors propagate. The result always has the same data.state shape as GetBroadcast.
        /// </summary>
        private async Task<JObject> GetBroadcastForRecovery(CancellationToken ct)
        {
            try
            {
                return await GetBroadcast(ct).ConfigureAwait(false);
            }
            catch (LiveApiException ex)
            {
                if (ex.StatusCode != 404) throw;
            }
            string page = null;
            for (var i = 0; i < 5; i++)
            {
                var response = await Get("broadcasts?max_results=100&broadcast.fields=id,state" +
                    (page == null ? "" : "&pagination_token=" + Escape(page)), ct).ConfigureAwait(false);
                var errors = response["errors"];
                // A non-null errors value that is a scalar, an object or a non-empty array aborts
                // recovery rather than risk treating an unseen broadcast as gone.
                if (errors != null && errors.Type != JTokenType.Null && (!(errors is JArray) || errors.HasValues))
                    throw new InvalidOperationException(
                        "X could not confirm access to the previous broadcast. Its recovery record has been retained.");
                var items = response["data"] as JArray;
                // A missing data array is accepted only when meta.result_count is exactly 0; a
                // missing meta or any other count is an error.
                if (items == null && (response["meta"] == null ||
                    ((int?)response["meta"]["result_count"]) != 0))
                    throw new InvalidOperationException(
                        "X returned an incomplete broadcast list. Its recovery record has been retained.");
                var found = items == null ? null :
                    items.OfType<JObject>().FirstOrDefault(item => (string)item["id"] == journal.BroadcastId);
                // The matching item is wrapped in a data property so callers read its state the
                // same way as a direct lookup.
                if (found != null) return new JObject(new JProperty("data", found));
                page = (string)(response["meta"] == null ? null : response["meta"]["next_token"]);
                // When the listing ends without a match, a synthetic DELETED state is returned.
                // IsTerminal accepts it, so FinishBroadcast simply clears the journal.
                if (string.IsNullOrEmpty(page))
                    return new JObject(new JProperty("data", new JObject(new JProperty("state", "DELETED"))));
            }
            throw new InvalidOperationException(
                "X broadcast recovery exceeded the lookup limit. Its recovery record has been retained.");
        }

        private static string Escape(string id)
        {
            return Uri.EscapeDataString(id);
        }

        /// <summary>
        /// These states need no end request; FinishBroadcast only clears the journal for them.
        /// </summary>
        internal static bool IsTerminal(string state)
        {
            return state == "ENDED" || state == "CANCELED" || state == "TIMED_OUT" || state == "DELETED";
        }

        /// <summary>
        /// Resolves a create whose response was lost by scanning up to five pages for broadcasts on
        /// the journal's source created at or after AttemptStartedMs. Exactly one match is adopted
        /// and marked "publish"; none or several stop with an error and leave the journal as it is.
        /// </summary>
        private async Task ReconcileCreate(CancellationToken ct)
        {
            string page = null, found = null;
            for (var i = 0; i < 5; i++)
            {
                var response = await Get("broadcasts?max_results=100&broadcast.fields=id,source_id,state,created_at_ms" +
                    (page == null ? "" : "&pagination_token=" + Escape(page)), ct).ConfigureAwait(false);
                if (HasCompatibilityMessages(response["errors"]))
                    throw new InvalidOperationException(
                        "X could not return a complete broadcast list. Retry after access is restored.");
                var items = response["data"] as JArray;
                if (items == null && response["meta"] != null &&
                    ((int?)response["meta"]["result_count"]) == 0)
                    items = new JArray();
                if (items == null)
                    throw new InvalidOperationException("X returned an invalid broadcast list during recovery.");
                foreach (var item in items.OfType<JObject>())
                {
                    long created;
                    // Items with another source, an unparsable creation time or a time earlier
                    // than the attempt start are skipped.
                    if ((string)item["source_id"] != journal.SourceId ||
                        !long.TryParse((string)item["created_at_ms"], out created) ||
                        created < journal.AttemptStartedMs) continue;
                    if (found != null)
                        throw new InvalidOperationException(
                            "Multiple X broadcasts match an interrupted start. Developer reconciliation is required before retrying.");
                    found = (string)item["id"];
                }
                page = (string)(response["meta"] == null ? null : response["meta"]["next_token"]);
                if (string.IsNullOrEmpty(page)) break;
                // Only reached when page 5 still has a next_token, so an unchecked remainder
                // counts as a failure instead of "not found".
                if (i == 4)
                    throw new InvalidOperationException(
                        "X broadcast recovery exceeded the lookup limit. Developer reconciliation is required.");
            }
            if (string.IsNullOrWhiteSpace(found))
                throw new InvalidOperationException(
                    "X has not confirmed the previous broadcast creation result. Retry later or reconcile its encrypted lifecycle journal; no duplicate was created.");
            journal.BroadcastId = found;
            Persist("publish");
        }

        /// <summary>
        /// Recovery comes first. An interrupted create is reconciled, and any broadcast in the
        /// journal is looked up and finished before the new source is fetched.
        /// </summary>
        internal async Task Prepare(CancellationToken ct)
        {
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, stop.Token))
            {
                ct = linked.Token;
                await gate.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    // Pending "create" without an ID means the create request may or may not have
                    // reached X.
                    if (journal.Pending == "create" && string.IsNullOrEmpty(journal.BroadcastId))
                        await ReconcileCreate(ct).ConfigureAwait(false);
                    if (!string.IsNullOrEmpty(journal.BroadcastId))
                    {
                        var old = await GetBroadcastForRecovery(ct).ConfigureAwait(false);
                        var oldState = (string)(old["data"] == null ? null : old["data"]["state"]);
                        await FinishBroadcast(oldState, ct).ConfigureAwait(false);
                    }
                    // After recovery, any marker other than "source" means a request with an
                    // unknown outcome remains, so no new broadcast is attempted.
                    if (!string.IsNullOrEmpty(journal.Pending) && journal.Pending != "source")
                        throw new InvalidOperationException(
                            "The previous X request has an uncertain result. Reconcile the broadcast on X before retrying; no duplicate broadcast was created.");

                    if (checkEligibility != null)
                        await checkEligibility(ct).ConfigureAwait(false);

                    var response = await Get(SourcesPath, ct).ConfigureAwait(false);
                    var sources = response["sources"] as JArray;
                    if (sources == null) throw new InvalidOperationException("X returned an invalid source list.");
                    // Matches by the selection's ID only. Several entries with the same ID are
                    // refused instead of picking one.
                    var matching = sources.OfType<JObject>().Where(s => selectedSourceId != null &&
                        (string)s["id"] == selectedSourceId).ToArray();
                    if (matching.Length > 1)
                        throw new InvalidOperationException(
                            "Multiple sources match this output. Resolve them on X before streaming.");
                    var source = matching.SingleOrDefault();
                    if (source == null)
                        throw new InvalidOperationException(
                            "The selected X source is no longer available. Open X Live properties and refresh the source list.");
                    if (source == null || string.IsNullOrWhiteSpace((string)source["id"]))
                        throw new InvalidOperationException("X returned an invalid source.");
                    journal.SourceId = (string)source["id"];
                    // Saving the source ID also clears any leftover "source" marker.
                    Persist(null);
                    if ((bool?)source["is_stream_active"] == true)
                    {
                        // An encoder still feeding the source from an earlier session would make
                        // the new broadcast attach to the wrong stream, so the wait is bounded by
                        // SourceInactiveTimeout.
                        var inactiveWait = Stopwatch.StartNew();
                        for (;;)
                        {
                            if (inactiveWait.Elapsed >= SourceInactiveTimeout)
                                throw new InvalidOperationException(
                                    "X still reports this source active. Wait for a recent stop to take effect, or stop any other encoder before starting this output.");
                            var remaining = SourceInactiveTimeout - inactiveWait.Elapsed;
                            // The last sleep is trimmed to the time left. With 15 s and 2 s, a
                            // check at 14 s sleeps 1 s, and the check at 15 s throws.
                            var delay = remaining < PollInterval ? remaining : PollInterval;
                            if (delay > TimeSpan.Zero)
                                await Task.Delay(delay, ct).ConfigureAwait(false);
                            ct.ThrowIfCancellationRequested();
                            response = await Get(SourcesPath, ct).ConfigureAwait(false);
                            var refreshedSources = response["sources"] as JArray;
                            if (refreshedSources == null)
                                throw new InvalidOperationException(
                                    "X returned an invalid source list while waiting for the source to stop.");
                            source = refreshedSources.OfType<JObject>().SingleOrDefault(
                                s => (string)s["id"] == journal.SourceId);
                            if (source == null)
                                throw new InvalidOperationException(
                                    "The X source disappeared while waiting for its previous stream to stop.");
                            if ((bool?)source["is_stream_active"] != true) break;
                        }
                    }
                    Url = (string)source["rtmps_url"];
                    Key = (string)source["rtmp_stream_key"];
                    region = (string)source["rtmp_region"];
                    Uri ingest;
                    // The ingest URL must be absolute with the rtmps scheme, and the key and
                    // region must be non-blank; region is later sent in the create body.
                    if (!Uri.TryCreate(Url, UriKind.Absolute, out ingest) || ingest.Scheme != "rtmps" ||
                        string.IsNullOrWhiteSpace(Key) || string.IsNullOrWhiteSpace(region))
                        throw new InvalidOperationException("X did not return a valid secure ingest destination.");
                }
                finally
                {
                    gate.Release();
                }
            }
        }

        /// <summary>
        /// Does nothing once publishing has started, a stop was requested, or cleanup or disposal
        /// has begun. Errors are reported through Error and Failed, never thrown to the caller.
        /// </summary>
        internal void Start()
        {
            lock (stateSync)
            {
                if (publishing != null || stopRequested || disposed || cleanup != null) return;
                // The activation timer covers the whole publish phase, including the wait for the
                // encoder to reach X.
                running = CancellationTokenSource.CreateLinkedTokenSource(new[] { stop.Token });
                running.CancelAfter(ActivationTimeout + IngestDelay);
                publishing = Task.Run(async () =>
                {
                    try
                    {
                        await Publish(running.Token).ConfigureAwait(false);
                        // CancelAfter(-1) cancels the activation timer, so the monitor loop runs
                        // until Cancel.
                        running.CancelAfter(-1);
                        while (!running.IsCancellationRequested)
                        {
                            await Task.Delay(TimeSpan.FromSeconds(10), running.Token).ConfigureAwait(false);
                            try
                            {
                                var state = await GetBroadcastForRecovery(running.Token).ConfigureAwait(false);
                                // The recovery notice is logged only when the last warning was the
                                // unavailability message.
                                if (Warning == "X status checks are temporarily unavailable. Video transmission continues.")
                                    LogAdvisory("X status checks have recovered.");
                                var current = (string)(state["data"] == null ? null : state["data"]["state"]);
                                if (IsTerminal(current))
                                {
                                    Fail("The broadcast ended on X. This output has stopped.");
                                    break;
                                }
                            }
                            catch (Exception ex)
                            {
                                if (!IsTransient(ex, running.Token)) throw;
                                LogAdvisory(
                                    "X status checks are temporarily unavailable. Video transmission continues.");
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // A cancellation after a stop is expected. Without a stop it can only be
                        // the activation timer, because the monitor loop rethrows only
                        // non-transient errors.
                        if (!stopRequested) Fail("X Live startup timed out before publication was confirmed.");
                    }
                    catch (Exception ex)
                    {
                        // InvalidOperationException messages are written for users and are shown
                        // as they are; other failures get a generic message that depends on
                        // whether the broadcast went live.
                        Fail(ex is InvalidOperationException ? ex.Message :
                            (IsLive ? "X broadcast monitoring failed. Check X before restarting." :
                                "X broadcast startup failed. Check source access and connection."));
                    }
                });
            }
        }

        /// <summary>
        /// Error is recorded even after a stop, but the Failed callback is suppressed then.
        /// </summary>
        private void Fail(string message)
        {
            Error = message;
            if (!stopRequested && Failed != null) Failed();
        }

        /// <summary>
        /// Repeats of the current warning are dropped, so a poll loop logs each message once until
        /// it changes. Debug output failures are ignored.
        /// </summary>
        private void LogAdvisory(string message)
        {
            if (Warning == message) return;
            Warning = message;
            try { Utils.WriteToDebugView("[XLive] " + message); }
            catch { }
        }

        /// <summary>
        /// Keeps at most eight entries and only scalar param_name and violation values. The result
        /// is passed to ApiDiagnostics.Describe along with the source ID, user ID, key and URL.
        /// </summary>
        private string CompatibilityDetails(JToken messages)
        {
            var details = new JArray();
            var list = messages as JArray;
            if (list != null)
                foreach (var item in list.OfType<JObject>().Take(8))
                    details.Add(new JObject {
                        new JProperty("parameter", item["param_name"] is JValue ? item["param_name"].DeepClone() : null),
                        new JProperty("detail", item["violation"] is JValue ? item["violation"].DeepClone() : null),
                    });
            return ApiDiagnostics.Describe("GET", SourcesPath,
                new JObject { new JProperty("errors", details) }.ToString(),
                journal.SourceId, journal.UserId, Key, Url);
        }

        /// <summary>
        /// An empty array or object counts as no messages, as does a blank string.
        /// </summary>
        private static bool HasCompatibilityMessages(JToken value)
        {
            if (value == null || value.Type == JTokenType.Null) return false;
            if (value is JContainer) return value.HasValues;
            return !string.IsNullOrWhiteSpace((string)value);
        }

        /// <summary>
        /// Takes at most six scalar violations. It keeps only the descriptions carrying the
        /// expected prefix, strips that prefix and drops duplicates.
        /// </summary>
        private string CompatibilityFailure(JToken messages)
        {
            var details = new List<string>();
            var list = messages as JArray;
            if (list != null)
                foreach (var item in list.OfType<JObject>().Take(6))
                {
                    if (!(item["violation"] is JValue)) continue;
                    var detail = ApiDiagnostics.Describe("GET", "sources",
                        new JObject { new JProperty("detail", item["violation"].DeepClone()) }.ToString(),
                        journal.SourceId, journal.UserId, Key, Url);
                    if (detail.StartsWith("GET sources: detail=", StringComparison.Ordinal))
                        details.Add(detail.Substring("GET sources: detail=".Length));
                }
            return "Broadcast not published. " + (details.Count == 0 ?
                "X could not confirm compatible encoder settings." :
                "X reported:\n" + string.Join("\n", details.Distinct()));
        }

        /// <summary>
        /// Waits for the encoder's stream to reach X with no compatibility errors, then creates and
        /// publishes the broadcast. The journal is saved before each remote call so an interruption
        /// can be reconciled later.
        /// </summary>
        internal async Task Publish(CancellationToken ct)
        {
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, stop.Token))
            {
                ct = linked.Token;
                await gate.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    Stopwatch compatibilityWait = null;
                    JObject response;
                    for (;;)
                    {
                        response = await Get(SourcesPath, ct).ConfigureAwait(false);
                        var list = response["sources"] as JArray;
                        var source = list == null ? null :
                            list.OfType<JObject>().SingleOrDefault(s => (string)s["id"] == journal.SourceId);
                        if (source == null) throw new InvalidOperationException("The X source disappeared before publishing.");
                        // An inactive source is polled again at PollInterval; only the activation
                        // timer in Start bounds that wait.
                        if ((bool?)source["is_stream_active"] == true)
                        {
                            var compatibility = source["compatibility_info"];
                            if (HasCompatibilityMessages(compatibility == null ? null : compatibility["errors"]))
                            {
                                // The compatibility timer starts at the first error report and is
                                // not reset, so errors that come and go still count from the first
                                // one.
                                if (compatibilityWait == null) compatibilityWait = Stopwatch.StartNew();
                                if (compatibilityWait.Elapsed >= CompatibilityTimeout)
                                    throw new InvalidOperationException(
                                        CompatibilityFailure(compatibility["errors"]));
                                LogAdvisory(
                                    "Waiting for X to detect compatible video and audio before publishing. " +
                                    CompatibilityDetails(compatibility["errors"]));
                                await Task.Delay(PollInterval, ct).ConfigureAwait(false);
                                continue;
                            }
                            if (compatibilityWait != null)
                                LogAdvisory("X has confirmed compatible incoming video and audio.");
                            if (HasCompatibilityMessages(compatibility == null ? null : compatibility["warnings"]))
                                LogAdvisory("X encoder recommendations (non-blocking). " +
                                    CompatibilityDetails(compatibility["warnings"]));
                            break;
                        }
                        await Task.Delay(PollInterval, ct).ConfigureAwait(false);
                    }
                    ct.ThrowIfCancellationRequested();
                    // The start time is recorded before the create so ReconcileCreate can match
                    // only broadcasts created by this attempt.
                    journal.AttemptStartedMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    broadcastAttempted = true;
                    // "create" is saved before the POST. If the process stops before the response,
                    // the next Prepare or End finds a create with no ID and reconciles it.
                    Persist("create");
                    var created = await Mutate(HttpMethod.Post, BroadcastsPath, settings.CreateBody(journal.SourceId, region), ct).ConfigureAwait(false);
                    journal.BroadcastId = (string)(created["broadcast"] == null ? null : created["broadcast"]["id"]);
                    if (string.IsNullOrWhiteSpace(journal.BroadcastId))
                        throw new InvalidOperationException("X returned no broadcast identifier. Check X before retrying.");
                    // From here a broadcast exists. An interruption leaves "publish" with an ID,
                    // which recovery looks up and ends or deletes.
                    Persist("publish");
                    ct.ThrowIfCancellationRequested();
                    var published = await Mutate(HttpMethod.Put, "users/{user}/broadcasts/" + Escape(journal.BroadcastId) + "/state",
                        settings.PublishBody(), ct).ConfigureAwait(false);
                    // Only a RUNNING state in the response counts as live; anything else fails and
                    // leaves "publish" in the journal.
                    if ((string)(published["broadcast"] == null ? null : published["broadcast"]["state"]) != "RUNNING")
                        throw new InvalidOperationException("X did not confirm that the broadcast is live.");
                    Persist(null);
                    IsLive = true;
                }
                finally
                {
                    gate.Release();
                }
            }
        }

        /// <summary>
        /// The flag is set under the lock so Start cannot begin after it; the token is cancelled
        /// outside the lock.
        /// </summary>
        internal void Cancel()
        {
            lock (stateSync) { stopRequested = true; }
            stop.Cancel();
        }

        /// <summary>
        /// Cancel runs first so an active Prepare or Publish aborts and frees the gate. Only the
        /// caller's token bounds the wait, since stop is already cancelled.
        /// </summary>
        internal async Task End(CancellationToken ct)
        {
            Cancel();
            // If the gate wait is cancelled, the method throws before entering the try, so it
            // never releases a gate it did not acquire.
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                if (journal.Pending == "create" && string.IsNullOrEmpty(journal.BroadcastId))
                    await ReconcileCreate(ct).ConfigureAwait(false);
                if (string.IsNullOrEmpty(journal.BroadcastId)) return;
                var current = await GetBroadcastForRecovery(ct).ConfigureAwait(false);
                var state = (string)(current["data"] == null ? null : current["data"]["state"]);
                await FinishBroadcast(state, ct).ConfigureAwait(false);
            }
            finally
            {
                gate.Release();
            }
        }

        /// <summary>
        /// Brings a broadcast to a terminal outcome. NOT_STARTED is deleted, RUNNING is ended,
        /// terminal states are only cleared, and anything else, including a missing state, throws
        /// with the ID kept.
        /// </summary>
        private async Task FinishBroadcast(string state, CancellationToken ct)
        {
            if (!IsTerminal(state))
            {
                // The delete goes through request directly, with no Pending marker. A failure
                // propagates and keeps the ID for the next attempt.
                if (state == "NOT_STARTED")
                {
                    await request(HttpMethod.Delete, "users/{user}/broadcasts/" + Escape(journal.BroadcastId),
                        null, ct).ConfigureAwait(false);
                    journal.BroadcastId = null;
                    Persist(null);
                    return;
                }
                if (state != "RUNNING")
                    throw new InvalidOperationException("X broadcast is not running or ended. Reconcile it on X before retrying.");
                // "end" is saved before the request so an interrupted end shows as uncertain. A
                // definite rejection clears it through Mutate.
                Persist("end");
                var ended = await Mutate(HttpMethod.Put, "users/{user}/broadcasts/" + Escape(journal.BroadcastId) + "/state",
                    new JObject(new JProperty("state", "END")), ct).ConfigureAwait(false);
                if ((bool?)ended["success"] != true)
                    throw new InvalidOperationException("X did not confirm that the broadcast ended.");
            }
            // Reached after a successful end or for an already terminal state; IsLive is reset
            // here only.
            journal.BroadcastId = null;
            Persist(null);
            IsLive = false;
        }

        /// <summary>
        /// Repeated calls return the same task. After disposal it returns a completed task, so no
        /// cleanup starts twice.
        /// </summary>
        internal Task BeginCleanup()
        {
            Cancel();
            lock (stateSync)
            {
                if (cleanup != null) return cleanup;
                if (disposed) return Task.CompletedTask;
                cleanup = Task.Run(() => CleanupAsync(true));
                LiveCleanup.Track(this, cleanup);
                return cleanup;
            }
        }

        /// <summary>
        /// Waits for the publish and monitor task to finish before acting. Failures are recorded in
        /// CleanupError and reported through Notice, but never prevent the release below.
        /// </summary>
        private async Task CleanupAsync(bool endRemote)
        {
            try
            {
                var monitor = publishing;
                // The publishing task catches its own exceptions, so this await waits for it to
                // stop after the earlier cancel.
                if (monitor != null) await monitor.ConfigureAwait(false);
                if (endRemote && broadcastAttempted)
                    using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                        await End(timeout.Token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                CleanupError = ex is InvalidOperationException ? ex.Message :
                    "X did not confirm cleanup completed. Check X before restarting this output.";
                try { if (Notice != null) Notice(CleanupError); } catch { }
            }
            // Waits on the gate without a timeout so ReleaseResources never runs while another
            // gated call is still using the session.
            await gate.WaitAsync().ConfigureAwait(false);
            try { ReleaseResources(); } finally { gate.Release(); }
        }

        /// <summary>
        /// Idempotent: the disposed flag, under the lock, makes the API session, lock file and
        /// running token be released once.
        /// </summary>
        private void ReleaseResources()
        {
            lock (stateSync)
            {
                if (disposed) return;
                disposed = true;
                if (dispose != null) dispose();
                if (lease != null) lease.Dispose();
                if (running != null) running.Dispose();
            }
        }

        /// <summary>
        /// Never ends the remote broadcast; only BeginCleanup does. Returns at once if disposal is
        /// done or a cleanup task already owns it.
        /// </summary>
        public void Dispose()
        {
            Cancel();
            lock (stateSync)
            {
                if (disposed || cleanup != null) return;
                // Releases synchronously only when no publish task is active and the gate is free
                // at once. Otherwise the release is deferred to a background task.
                if ((publishing == null || publishing.IsCompleted) && gate.Wait(0))
                {
                    try { ReleaseResources(); }
                    finally { gate.Release(); }
                    return;
                }
                // Cleanup with endRemote false waits for the publish task and the gate, then
                // releases local resources only.
                cleanup = Task.Run(() => CleanupAsync(false));
                LiveCleanup.Track(this, cleanup);
            }
        }
    }
}
