// Stand-in for the Vimeo API and its sign-in (under /vimeo): authorize, token and verify; the user
// with its live capability, its team memberships; the live events of an owner (create, update,
// get with the RTMP, RTMPS and SRT ingest addresses, key and passphrase, end, delete, list).
// Accounts come from settings: VIMEO_STANDIN_USER (the user who signs in), VIMEO_STANDIN_LIVE
// (1/0: whether that user has a live subscription) and VIMEO_STANDIN_TEAMS ("owner:role:live|nolive"
// separated by ";": the other teams the user belongs to). Everything else is kept in memory.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace ServiceStandIn;

/// <summary>
/// Answers from accounts that LoadAccounts builds once, when Map runs: the signed-in user at id
/// 1001, plus one team owner per VIMEO_STANDIN_TEAMS entry, numbered upward from 2001 and each
/// given a membership. Authorize hands out a single-use code for that user whatever client asked,
/// and access_token turns the code into a bearer token that never expires. Caller resolves that
/// token on every later route. Live-event routes go through Access, and single-event routes go
/// through Find, which supplies the 401, 403 or 404 result. An event's status is computed on each
/// read from Ended and from whether Push has its key live.
/// </summary>
public static class VimeoService
{
    class Account { public long Id; public string Name; public bool Live; }
    class Membership { public Account Owner; public string Role; }
    class LiveEvent
    {
        public long Id, OwnerId;
        public string Title, StreamTitle, Privacy, IngestType, Key, Passphrase;
        public bool AutoStop, ChatEnabled, SrtEncrypted, Ended;
    }

    static readonly Dictionary<long, Account> accounts = new();
    static Account me;
    static readonly List<Membership> memberships = new();
    static readonly ConcurrentDictionary<string, long> codes = new(), tokens = new();
    static readonly ConcurrentDictionary<long, LiveEvent> events = new();
    static long nextEventId = 5000;

    static string Random(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
    static string Slug(string name) => new string(name.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
    static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);

    static void LoadAccounts()
    {
        me = new Account { Id = 1001, Name = Environment.GetEnvironmentVariable("VIMEO_STANDIN_USER") ?? "Vimeo Tester", Live = (Environment.GetEnvironmentVariable("VIMEO_STANDIN_LIVE") ?? "1") == "1" };
        accounts[me.Id] = me;
        memberships.Add(new Membership { Owner = me, Role = "owner" });
        long id = 2001;
        foreach (var team in (Environment.GetEnvironmentVariable("VIMEO_STANDIN_TEAMS") ?? "Studio B:admin:live;Corner Shop:contributor:nolive").Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = team.Split(':');
            var owner = new Account { Id = id++, Name = parts[0], Live = parts.Length < 3 || parts[2] == "live" };
            accounts[owner.Id] = owner;
            memberships.Add(new Membership { Owner = owner, Role = parts.Length > 1 ? parts[1] : "contributor" });
        }
    }

    /// <summary>
    /// A team role may create live events when it is above viewer and the team's owner has a
    /// live subscription.
    /// </summary>
    static bool CanCreateLive(Membership m) => m.Role != "viewer" && m.Owner.Live;

    static Account Caller(HttpRequest req)
    {
        var auth = req.Headers.Authorization.ToString();
        var token = auth.StartsWith("bearer ", StringComparison.OrdinalIgnoreCase) ? auth.Substring(7).Trim() : null;
        return token != null && tokens.TryGetValue(token, out var id) ? accounts[id] : null;
    }

    static object UserJson(HttpRequest req, Account a) => new
    {
        uri = $"/users/{a.Id}",
        name = a.Name,
        link = $"{req.Scheme}://{req.Host}/vimeo/{Slug(a.Name)}",
        capabilities = new { hasLiveSubscription = a.Live },
    };

    static Dictionary<string, object> EventJson(HttpRequest req, LiveEvent e)
    {
        var host = $"127.0.0.1:{Push.Port}";
        var json = new Dictionary<string, object>
        {
            ["uri"] = $"/users/{e.OwnerId}/live_events/{e.Id}",
            ["title"] = e.Title,
            ["stream_title"] = e.StreamTitle,
            ["stream_privacy"] = new { view = e.Privacy },
            ["auto_stop"] = e.AutoStop,
            ["chat_enabled"] = e.ChatEnabled,
            ["ingest_type"] = e.IngestType,
            ["status"] = e.Ended ? "done" : Push.IsLive(e.Key) ? "streaming" : "ready",
            ["rtmp_link"] = $"rtmp://{host}/live",
            ["rtmps_link"] = $"rtmps://{host}/live",
            ["stream_key"] = e.Key,
            ["srt_link"] = e.IngestType == "srt" ? $"srt://{host}" : null,
            ["srt_encryption_enabled"] = e.IngestType == "srt" && e.SrtEncrypted,
            ["srt_passphrase"] = e.IngestType == "srt" && e.SrtEncrypted ? e.Passphrase : null,
            ["streamable_clip"] = new { uri = $"/videos/{e.Id + 900000}", link = $"{req.Scheme}://{req.Host}/vimeo/event/{e.Id}" },
        };
        // A dotted name such as stream_privacy.view matches no top-level key here, so the whole
        // stream_privacy entry is dropped, whereas Vimeo's fields parameter keeps the nested
        // value.
        var fields = req.Query["fields"].ToString();
        if (fields.Length > 0)
        {
            var keep = fields.Split(',');
            foreach (var key in json.Keys.Where(k => !keep.Contains(k)).ToList())
                json.Remove(key);
        }
        return json;
    }

    /// <summary>
    /// The owner whose events the caller reaches: the caller itself or a team it belongs to.
    /// </summary>
    static Membership Access(Account caller, long ownerId) => memberships.FirstOrDefault(m => m.Owner.Id == ownerId && caller == me);

    static void Apply(LiveEvent e, JsonElement body)
    {
        string Str(string name) => body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        bool? Bool(string name) => body.TryGetProperty(name, out var v) && (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False) ? v.GetBoolean() : null;
        e.Title = Str("title") ?? e.Title;
        e.StreamTitle = Str("stream_title") ?? e.StreamTitle;
        if (body.TryGetProperty("stream_privacy", out var p) && p.ValueKind == JsonValueKind.Object && p.TryGetProperty("view", out var view))
            e.Privacy = view.GetString();
        e.AutoStop = Bool("auto_stop") ?? e.AutoStop;
        e.ChatEnabled = Bool("chat_enabled") ?? e.ChatEnabled;
        e.IngestType = Str("ingest_type") ?? e.IngestType;
        e.SrtEncrypted = Bool("srt_encryption_enabled") ?? e.SrtEncrypted;
        if (e.SrtEncrypted && e.Passphrase == null)
            e.Passphrase = Random(12);
    }

    public static void Map(WebApplication app)
    {
        LoadAccounts();

        app.MapGet("/vimeo/oauth/authorize", (string redirect_uri, string state) =>
        {
            if (string.IsNullOrEmpty(redirect_uri))
                return Error(400, "redirect_uri is required");
            var code = Random(16);
            codes[code] = me.Id;
            var sep = redirect_uri.Contains('?') ? '&' : '?';
            return Results.Redirect($"{redirect_uri}{sep}code={code}&state={Uri.EscapeDataString(state ?? "")}");
        });

        app.MapPost("/vimeo/oauth/access_token", async (HttpRequest req) =>
        {
            var form = await req.ReadFormAsync();
            // This stub checks only grant_type and the code, unlike Vimeo, whose token exchange
            // also requires the app's client credentials and the matching redirect_uri.
            if (form["grant_type"] != "authorization_code" || !codes.TryRemove(form["code"].ToString(), out var userId))
                return Error(400, "The authorization code is invalid or has already been used.");
            var token = Random(20);
            tokens[token] = userId;
            return Results.Json(new { access_token = token, token_type = "bearer", scope = "public private create edit delete interact video_files", user = UserJson(req, accounts[userId]) });
        });

        app.MapGet("/vimeo/oauth/verify", (HttpRequest req) =>
            Caller(req) is Account a ? Results.Json(new { user = UserJson(req, a) }) : Error(401, "The access token is invalid."));

        app.MapGet("/vimeo/me", (HttpRequest req) =>
            Caller(req) is Account a ? Results.Json(UserJson(req, a)) : Error(401, "The access token is invalid."));

        app.MapGet("/vimeo/users/{id:long}", (HttpRequest req, long id) =>
            Caller(req) == null ? Error(401, "The access token is invalid.")
            : accounts.TryGetValue(id, out var a) ? Results.Json(UserJson(req, a)) : Error(404, "The user couldn't be found."));

        app.MapGet("/vimeo/users/{id:long}/teams", (HttpRequest req, long id) =>
        {
            var caller = Caller(req);
            if (caller == null)
                return Error(401, "The access token is invalid.");
            if (caller.Id != id)
                return Error(403, "You can only see your own team memberships.");
            return Results.Json(new
            {
                data = memberships.Select(m => new
                {
                    uri = $"/users/{id}/teams/{m.Owner.Id}",
                    permission_level = m.Role,
                    can_create_live = CanCreateLive(m),
                    team_data = new { owner_id = m.Owner.Id, name = m.Owner.Name + "'s team" },
                    owner = new { name = m.Owner.Name },
                }),
            });
        });

        app.MapGet("/vimeo/users/{owner:long}/live_events", (HttpRequest req, long owner) =>
        {
            var caller = Caller(req);
            if (caller == null)
                return Error(401, "The access token is invalid.");
            if (Access(caller, owner) == null)
                return Error(403, "You don't have access to this account's events.");
            var list = events.Values.Where(e => e.OwnerId == owner).OrderByDescending(e => e.Id).Select(e => EventJson(req, e)).ToList();
            return Results.Json(new { total = list.Count, data = list });
        });

        app.MapPost("/vimeo/users/{owner:long}/live_events", async (HttpRequest req, long owner) =>
        {
            var caller = Caller(req);
            if (caller == null)
                return Error(401, "The access token is invalid.");
            var m = Access(caller, owner);
            if (m == null || !CanCreateLive(m))
                return Error(403, "You can't create live events for this account.");
            var body = await JsonSerializer.DeserializeAsync<JsonElement>(req.Body);
            var e = new LiveEvent { Id = Interlocked.Increment(ref nextEventId), OwnerId = owner, Key = Random(10), Privacy = "anybody", IngestType = "rtmps" };
            Apply(e, body);
            if (string.IsNullOrWhiteSpace(e.Title))
                return Error(400, "The event needs a title.");
            events[e.Id] = e;
            return Results.Json(EventJson(req, e), statusCode: 201);
        });

        // One event: the caller must reach its owner, and the event must belong to that owner.
        LiveEvent Find(HttpRequest req, long owner, long id, out IResult error)
        {
            var caller = Caller(req);
            error = caller == null ? Error(401, "The access token is invalid.")
                : Access(caller, owner) == null ? Error(403, "You don't have access to this account's events.")
                : !events.TryGetValue(id, out var found) || found.OwnerId != owner ? Error(404, "The live event couldn't be found.")
                : null;
            return error == null ? events[id] : null;
        }

        app.MapGet("/vimeo/users/{owner:long}/live_events/{id:long}", (HttpRequest req, long owner, long id) =>
            Find(req, owner, id, out var error) is LiveEvent e ? Results.Json(EventJson(req, e)) : error);

        app.MapMethods("/vimeo/users/{owner:long}/live_events/{id:long}", new[] { "PATCH" }, async (HttpRequest req, long owner, long id) =>
        {
            if (!(Find(req, owner, id, out var error) is LiveEvent e))
                return error;
            Apply(e, await JsonSerializer.DeserializeAsync<JsonElement>(req.Body));
            return Results.Json(EventJson(req, e));
        });

        app.MapPost("/vimeo/users/{owner:long}/live_events/{id:long}/end", (HttpRequest req, long owner, long id) =>
        {
            if (!(Find(req, owner, id, out var error) is LiveEvent e))
                return error;
            e.Ended = true;
            return Results.NoContent();
        });

        app.MapDelete("/vimeo/users/{owner:long}/live_events/{id:long}", (HttpRequest req, long owner, long id) =>
            Find(req, owner, id, out var error) is LiveEvent e && events.TryRemove(e.Id, out _) ? Results.NoContent() : error);
    }
}
