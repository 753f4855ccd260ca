// Stand-in for YouTube's sign-in (OAuth 2 code flow) and the YouTube Data API calls that the
// YouTube Live plug-in makes, under /youtube. One channel; it keeps its live broadcasts and live
// streams in memory (a persistent "default" broadcast bound to a default stream from the start,
// others inserted through the API and updated, bound and given a thumbnail) and answers the lists
// from them. A broadcast is live while the example host pushes its bound stream's key
// (Push.IsLive). The insert calls keep a publishedAt that the caller sends, so entries of any age
// can be set up.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace ServiceStandIn;

/// <summary>
/// Keeps codes, tokens, broadcasts and streams in concurrent dictionaries that every route reads
/// and changes without a further lock. The token route turns a code from the sign-in page into an
/// access and refresh pair, and the filter on the /youtube/v3 group turns away requests without an
/// unexpired access token. Broadcast and stream JSON is built per request, so lifeCycleStatus and
/// streamStatus follow Push.IsLive at the time of the call.
/// </summary>
public static class YouTubeService
{
    class Broadcast
    {
        public string Id, Title, Description, CategoryId = "20", PublishedAt, ScheduledStart, ScheduledEnd;
        public string Privacy = "private", BoundStreamId, LatencyPreference = "normal", Projection = "rectangular", ClosedCaptionsType = "closedCaptionsDisabled";
        public List<string> Tags = new();
        public bool Persistent, EnableDvr = true, EnableEmbed = true, RecordFromStart = true, EnableMonitorStream = true, EnableLowLatency;
        public bool EnableAutoStart, EnableAutoStop;
        public byte[] Thumbnail;
    }

    class LiveStream
    {
        public string Id, Title, Key, IngestionType = "rtmp", PublishedAt;
    }

    static readonly ConcurrentDictionary<string, bool> codes = new();
    static readonly ConcurrentDictionary<string, DateTime> accessTokens = new();
    static readonly ConcurrentDictionary<string, bool> refreshTokens = new();
    static readonly ConcurrentDictionary<string, Broadcast> broadcasts = new();
    static readonly ConcurrentDictionary<string, LiveStream> streams = new();
    static readonly string channelId = "UC" + Random(22);
    static readonly (string id, string title)[] categories =
    {
        ("1", "Film & Animation"), ("10", "Music"), ("17", "Sports"), ("20", "Gaming"),
        ("22", "People & Blogs"), ("24", "Entertainment"), ("27", "Education"), ("28", "Science & Technology"),
    };

    static YouTubeService()
    {
        var stream = new LiveStream { Id = Random(24), Title = "Default stream", Key = Random(20), PublishedAt = Now() };
        streams[stream.Id] = stream;
        var broadcast = new Broadcast { Id = Random(11), Title = "Default broadcast", Description = "", PublishedAt = Now(), Persistent = true, Privacy = "public", BoundStreamId = stream.Id };
        broadcasts[broadcast.Id] = broadcast;
    }

    static string Random(int n) => Convert.ToHexString(RandomNumberGenerator.GetBytes(n)).ToLowerInvariant()[..n];
    static string Now() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");

    public static void Map(WebApplication app)
    {
        // Sign-in page: sends the browser on at once to the callback with a fresh code.
        app.MapGet("/youtube/o/oauth2/auth", (string redirect_uri, string state) =>
        {
            var code = Random(32);
            codes[code] = true;
            var sep = redirect_uri.Contains('?') ? "&" : "?";
            return Results.Redirect(redirect_uri + sep + "code=" + code + (state == null ? "" : "&state=" + Uri.EscapeDataString(state)));
        });

        app.MapPost("/youtube/o/oauth2/token", async (HttpRequest req) =>
        {
            var form = await req.ReadFormAsync();
            string grant = form["grant_type"];
            // Client id, client secret and redirect_uri are never read here, while Google's token
            // endpoint checks all three and wants the redirect_uri that the code was issued for.
            if (grant == "authorization_code" ? !codes.TryRemove((string)form["code"] ?? "", out _)
                : grant != "refresh_token" || !refreshTokens.ContainsKey((string)form["refresh_token"] ?? ""))
                return Results.Json(new { error = "invalid_grant" }, statusCode: 400);
            var access = "ya29." + Random(40);
            accessTokens[access] = DateTime.UtcNow.AddHours(1);
            if (grant == "refresh_token")
                return Results.Json(new { access_token = access, expires_in = 3600, token_type = "Bearer" });
            var refresh = "1//" + Random(40);
            refreshTokens[refresh] = true;
            return Results.Json(new { access_token = access, expires_in = 3600, refresh_token = refresh, token_type = "Bearer" });
        });

        // Only the given token is removed here, while Google also revokes the refresh token that
        // goes with a revoked access token.
        app.MapPost("/youtube/o/oauth2/revoke", (string token) =>
            accessTokens.TryRemove(token ?? "", out _) | refreshTokens.TryRemove(token ?? "", out _)
                ? Results.Ok() : Results.Json(new { error = "invalid_token" }, statusCode: 400));

        var api = app.MapGroup("/youtube/v3").AddEndpointFilter(async (ctx, next) =>
        {
            var auth = ctx.HttpContext.Request.Headers.Authorization.ToString();
            var token = auth.StartsWith("Bearer ") ? auth[7..] : "";
            if (!accessTokens.TryGetValue(token, out var expires) || expires < DateTime.UtcNow)
                return Results.Json(new { error = new { code = 401, message = "Invalid Credentials" } }, statusCode: 401);
            return await next(ctx);
        });

        // The part parameter is ignored and all matches come back in one page, while the Data API
        // requires part, returns only the parts asked for, and pages at five items unless
        // maxResults says otherwise; broadcastStatus completed gives an empty list here.
        api.MapGet("/liveBroadcasts", (string id, string broadcastStatus, string broadcastType) =>
        {
            var type = broadcastType ?? "event";
            var list = broadcasts.Values.Where(b =>
                (id == null || id.Split(',').Contains(b.Id)) &&
                (id != null || type == "all" || (type == "persistent") == b.Persistent) &&
                (broadcastStatus == null || broadcastStatus == "all" ||
                 (broadcastStatus == "active") == (LifeCycle(b) == "live") && broadcastStatus != "completed"));
            return Items(list.OrderBy(b => b.PublishedAt).Select(BroadcastJson));
        });

        api.MapPost("/liveBroadcasts", async (HttpRequest req) =>
        {
            var b = Apply(new Broadcast { Id = Random(11), Title = "", Description = "", PublishedAt = Now() }, JsonNode.Parse(await new StreamReader(req.Body).ReadToEndAsync()));
            broadcasts[b.Id] = b;
            return Results.Json(BroadcastJson(b));
        });

        api.MapPut("/liveBroadcasts", async (HttpRequest req) =>
        {
            var body = JsonNode.Parse(await new StreamReader(req.Body).ReadToEndAsync());
            if (!broadcasts.TryGetValue((string)body?["id"] ?? "", out var b)) return NotFound("liveBroadcastNotFound");
            return Results.Json(BroadcastJson(Apply(b, body)));
        });

        api.MapPost("/liveBroadcasts/bind", (string id, string streamId) =>
        {
            if (!broadcasts.TryGetValue(id ?? "", out var b)) return NotFound("liveBroadcastNotFound");
            if (streamId != null && !streams.ContainsKey(streamId)) return NotFound("liveStreamNotFound");
            b.BoundStreamId = streamId;
            return Results.Json(BroadcastJson(b));
        });

        api.MapGet("/liveStreams", (string id) =>
            Items(streams.Values.Where(s => id == null || id.Split(',').Contains(s.Id)).Select(StreamJson)));

        api.MapPost("/liveStreams", async (HttpRequest req) =>
        {
            var body = JsonNode.Parse(await new StreamReader(req.Body).ReadToEndAsync());
            var s = new LiveStream
            {
                Id = Random(24),
                Key = Random(20),
                Title = (string)body?["snippet"]?["title"] ?? "",
                PublishedAt = (string)body?["snippet"]?["publishedAt"] ?? Now(),
                IngestionType = (string)body?["cdn"]?["ingestionType"] ?? "rtmp",
            };
            streams[s.Id] = s;
            return Results.Json(StreamJson(s));
        });

        // A broadcast is also a video: its tags, category and thumbnail.
        api.MapGet("/videos", (string id, HttpRequest req) =>
            Items(broadcasts.Values.Where(b => id != null && id.Split(',').Contains(b.Id)).Select(b => new
            {
                id = b.Id,
                snippet = new
                {
                    title = b.Title, description = b.Description, tags = b.Tags, categoryId = b.CategoryId, channelId,
                    thumbnails = b.Thumbnail == null ? null : new { @default = new { url = ThumbnailUrl(req, b) } },
                },
            })));

        api.MapPut("/videos", async (HttpRequest req) =>
        {
            var body = JsonNode.Parse(await new StreamReader(req.Body).ReadToEndAsync());
            if (!broadcasts.TryGetValue((string)body?["id"] ?? "", out var b)) return NotFound("videoNotFound");
            // Omitted snippet values are kept here and none is required, while videos.update in
            // the Data API clears mutable snippet properties that are left out, such as tags, and
            // needs title and categoryId.
            var s = body["snippet"];
            b.Title = (string)s?["title"] ?? b.Title;
            b.Description = (string)s?["description"] ?? b.Description;
            b.CategoryId = (string)s?["categoryId"] ?? b.CategoryId;
            b.Tags = s?["tags"]?.AsArray().Select(t => (string)t).ToList() ?? b.Tags;
            return Results.Json(new { id = b.Id, snippet = new { title = b.Title, description = b.Description, tags = b.Tags, categoryId = b.CategoryId } });
        });

        api.MapPost("/thumbnails/set", async (string videoId, HttpRequest req) =>
        {
            if (!broadcasts.TryGetValue(videoId ?? "", out var b)) return NotFound("videoNotFound");
            var image = new MemoryStream();
            await req.Body.CopyToAsync(image);
            b.Thumbnail = image.ToArray();
            return Results.Json(new { items = new[] { new { @default = new { url = ThumbnailUrl(req, b) } } } });
        });

        // Thumbnails go out as application/octet-stream here, while YouTube serves them as
        // image/jpeg.
        app.MapGet("/youtube/vi/{id}/default.jpg", (string id) =>
            broadcasts.TryGetValue(id, out var b) && b.Thumbnail != null ? Results.Bytes(b.Thumbnail, "application/octet-stream") : Results.NotFound());

        api.MapGet("/videoCategories", () =>
            Items(categories.Select(c => new { id = c.id, snippet = new { title = c.title, assignable = true, channelId } })));
    }

    /// <summary>
    /// Takes the snippet, status and content details that the body holds; what it leaves out is kept.
    /// </summary>
    static Broadcast Apply(Broadcast b, JsonNode body)
    {
        // liveBroadcasts.update in the Data API clears mutable properties that a sent part leaves
        // out.
        var s = body?["snippet"];
        var c = body?["contentDetails"];
        b.Title = (string)s?["title"] ?? b.Title;
        b.Description = (string)s?["description"] ?? b.Description;
        b.PublishedAt = (string)s?["publishedAt"] ?? b.PublishedAt;
        b.ScheduledStart = (string)s?["scheduledStartTime"] ?? b.ScheduledStart;
        b.ScheduledEnd = (string)s?["scheduledEndTime"] ?? b.ScheduledEnd;
        b.Privacy = (string)body?["status"]?["privacyStatus"] ?? b.Privacy;
        b.LatencyPreference = (string)c?["latencyPreference"] ?? b.LatencyPreference;
        b.Projection = (string)c?["projection"] ?? b.Projection;
        b.EnableDvr = (bool?)c?["enableDvr"] ?? b.EnableDvr;
        b.EnableMonitorStream = (bool?)c?["monitorStream"]?["enableMonitorStream"] ?? b.EnableMonitorStream;
        b.EnableAutoStart = (bool?)c?["enableAutoStart"] ?? b.EnableAutoStart;
        b.EnableAutoStop = (bool?)c?["enableAutoStop"] ?? b.EnableAutoStop;
        b.ClosedCaptionsType = (string)c?["closedCaptionsType"] ?? b.ClosedCaptionsType;
        return b;
    }

    static string ThumbnailUrl(HttpRequest req, Broadcast b) => $"{req.Scheme}://{req.Host}/youtube/vi/{b.Id}/default.jpg";

    static IResult Items<T>(IEnumerable<T> items) => Results.Json(new { items = items.ToList() });

    static IResult NotFound(string reason) =>
        Results.Json(new { error = new { code = 404, message = reason, errors = new[] { new { reason } } } }, statusCode: 404);

    static string LifeCycle(Broadcast b) =>
        b.BoundStreamId != null && streams.TryGetValue(b.BoundStreamId, out var s) && Push.IsLive(s.Key) ? "live"
        : b.BoundStreamId != null ? "ready" : "created";

    static object BroadcastJson(Broadcast b) => new
    {
        id = b.Id,
        snippet = new
        {
            title = b.Title, description = b.Description, publishedAt = b.PublishedAt, channelId,
            scheduledStartTime = b.ScheduledStart, scheduledEndTime = b.ScheduledEnd, isDefaultBroadcast = b.Persistent,
        },
        status = new { lifeCycleStatus = LifeCycle(b), privacyStatus = b.Privacy },
        contentDetails = new
        {
            boundStreamId = b.BoundStreamId, enableEmbed = b.EnableEmbed, enableDvr = b.EnableDvr,
            recordFromStart = b.RecordFromStart, enableLowLatency = b.EnableLowLatency,
            latencyPreference = b.LatencyPreference, projection = b.Projection,
            monitorStream = new { enableMonitorStream = b.EnableMonitorStream },
            enableAutoStart = b.EnableAutoStart, enableAutoStop = b.EnableAutoStop, closedCaptionsType = b.ClosedCaptionsType,
        },
    };

    static object StreamJson(LiveStream s) => new
    {
        id = s.Id,
        snippet = new { title = s.Title, publishedAt = s.PublishedAt, channelId },
        cdn = new
        {
            ingestionType = s.IngestionType,
            ingestionInfo = new
            {
                streamName = s.Key, ingestionAddress = $"{s.IngestionType}://127.0.0.1:{Push.Port}/live2",
                backupIngestionAddress = $"{s.IngestionType}://127.0.0.1:{Push.Port}/live2?backup=1",
            },
        },
        status = new { streamStatus = Push.IsLive(s.Key) ? "active" : "ready" },
    };
}
