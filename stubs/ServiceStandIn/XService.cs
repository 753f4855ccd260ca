// Stand-in for X's API v2 (accounts, livestream sources, broadcasts, region) and its OAuth 2.0
// sign-in with PKCE, under /x. The sign-in page signs in whoever is signed in to X in the browser:
// by default the account from the settings XLIVE_STANDIN_USERNAME and XLIVE_STANDIN_VERIFIED_TYPE
// ("blue" unless set), else the one last set through PUT /x/standin/browser-user. A source is
// receiving video while the example host pushes its stream key (Push.IsLive).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace ServiceStandIn;

/// <summary>
/// Keeps every account, code, token, source and broadcast in static collections behind one lock,
/// and Map must run before any request so that a browser account exists. The authorize route
/// records a code for that account, the token route trades the code for an access and refresh pair,
/// and the filter on the /x/2 group turns the bearer token into the calling user and refuses a
/// {user} route value naming anyone else.
/// </summary>
public static class XService
{
    sealed class User { public string Id, Username, Name, VerifiedType; }
    sealed class Grant { public string ClientId, RedirectUri, Challenge, Method, Scope, UserId; public DateTime Expires; }
    sealed class Token { public string UserId, Scope, ClientId; public DateTime Expires; }
    sealed class Source { public string Id, UserId, Name, Region, Key; }
    sealed class Broadcast
    {
        public string Id, UserId, SourceId, State = "NOT_STARTED", Title;
        public long CreatedAtMs;
    }

    static readonly object sync = new();
    static readonly Dictionary<string, User> users = new();
    static readonly Dictionary<string, Grant> codes = new();
    static readonly Dictionary<string, Token> accessTokens = new(), refreshTokens = new();
    static readonly List<Source> sources = new();
    static readonly List<Broadcast> broadcasts = new();
    static readonly string[] regions = { "ap-south-1", "ap-northeast-2", "ap-southeast-1", "ap-southeast-2", "ap-northeast-1",
        "eu-central-1", "eu-west-1", "eu-west-3", "sa-east-1", "us-east-1", "us-west-1", "us-west-2" };
    static User browserUser;

    static string Setting(string name, string def) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v : def;
    static string Random(int bytes) => Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    static string Digits() => (1000000000000000000L + System.Random.Shared.NextInt64(1000000000000000000L)).ToString();
    /// <summary>
    /// Error bodies here hold title, detail and status, while X's API v2 problem responses also
    /// carry a type field, such as about:blank.
    /// </summary>
    static IResult Error(int status, string title, string detail) =>
        Results.Json(new JsonObject { ["title"] = title, ["detail"] = detail, ["status"] = status }, statusCode: status);

    /// <summary>
    /// The account that the browser is signed in with; an unknown username becomes a new account.
    /// </summary>
    static User SignIn(string username, string verifiedType)
    {
        var user = users.Values.FirstOrDefault(u => u.Username == username);
        if (user == null) users[(user = new User { Id = Digits(), Username = username, Name = username }).Id] = user;
        user.VerifiedType = verifiedType;
        return browserUser = user;
    }

    static JsonObject Issue(string userId, string scope, string clientId)
    {
        // X's access tokens last two hours, as the default of 7200 seconds does here;
        // XLIVE_STANDIN_TOKEN_SECONDS changes that lifetime here, which X does not offer.
        var expires = int.Parse(Setting("XLIVE_STANDIN_TOKEN_SECONDS", "7200"));
        string access = Random(32), refresh = Random(32);
        accessTokens[access] = new Token { UserId = userId, Scope = scope, ClientId = clientId, Expires = DateTime.UtcNow.AddSeconds(expires) };
        refreshTokens[refresh] = new Token { UserId = userId, Scope = scope, ClientId = clientId };
        return new JsonObject { ["token_type"] = "bearer", ["expires_in"] = expires, ["access_token"] = access, ["scope"] = scope, ["refresh_token"] = refresh };
    }

    static User Caller(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ")) return null;
        return accessTokens.TryGetValue(header.Substring(7), out var token) && token.Expires > DateTime.UtcNow ? users[token.UserId] : null;
    }

    static JsonObject SourceJson(Source s) => new()
    {
        ["id"] = s.Id, ["name"] = s.Name, ["is_stream_active"] = Push.IsLive(s.Key),
        ["rtmps_url"] = "rtmps://127.0.0.1:" + Push.Port + "/x/" + s.Region, ["rtmp_stream_key"] = s.Key, ["rtmp_region"] = s.Region,
        ["compatibility_info"] = new JsonObject { ["errors"] = new JsonArray(), ["warnings"] = new JsonArray() }
    };

    static JsonObject BroadcastJson(Broadcast b, string fields)
    {
        var wanted = (fields ?? "").Split(',');
        var json = new JsonObject { ["id"] = b.Id };
        if (wanted.Contains("state")) json["state"] = b.State;
        if (wanted.Contains("source_id")) json["source_id"] = b.SourceId;
        if (wanted.Contains("created_at_ms")) json["created_at_ms"] = b.CreatedAtMs.ToString();
        if (wanted.Contains("title")) json["title"] = b.Title;
        return json;
    }

    public static void Map(WebApplication app)
    {
        lock (sync) SignIn(Setting("XLIVE_STANDIN_USERNAME", "xlive_streamer"), Setting("XLIVE_STANDIN_VERIFIED_TYPE", "blue"));

        // Who is signed in to X in the browser; the next authorization is for this account.
        app.MapPut("/x/standin/browser-user", (JsonObject body) =>
        {
            lock (sync) { var u = SignIn((string)body["username"], (string)body["verified_type"]); return Results.Json(new JsonObject { ["id"] = u.Id }); }
        });

        // The authorization page: the signed-in account approves at once and the browser goes
        // back to the client's redirect_uri with a one-time code.
        app.MapGet("/x/i/oauth2/authorize", (HttpRequest r) =>
        {
            string redirect = r.Query["redirect_uri"], clientId = r.Query["client_id"], challenge = r.Query["code_challenge"], method = r.Query["code_challenge_method"];
            // Any client_id and any absolute redirect_uri pass here, whereas X rejects an unknown
            // client and a callback that is not registered for the app.
            if (r.Query["response_type"] != "code" || string.IsNullOrEmpty(clientId) || !Uri.TryCreate(redirect, UriKind.Absolute, out _)
                || string.IsNullOrEmpty(challenge) || (method != "S256" && method != "plain"))
                return Results.BadRequest("invalid authorization request");
            var code = Random(24);
            // A code stays good for ten minutes here, while X's authorization codes expire about
            // 30 seconds after they are issued.
            lock (sync) codes[code] = new Grant { ClientId = clientId, RedirectUri = redirect, Challenge = challenge, Method = method,
                Scope = r.Query["scope"], UserId = browserUser.Id, Expires = DateTime.UtcNow.AddMinutes(10) };
            return Results.Redirect(redirect + (redirect.Contains('?') ? "&" : "?") + "state=" + Uri.EscapeDataString(r.Query["state"].ToString()) + "&code=" + code);
        });

        app.MapPost("/x/2/oauth2/token", async (HttpRequest r) =>
        {
            var form = await r.ReadFormAsync();
            lock (sync)
            {
                if (form["grant_type"] == "authorization_code")
                {
                    // Only client_id, redirect_uri and the verifier are compared here; a
                    // confidential client's secret in the Basic Authorization header, which X
                    // requires, is never read.
                    if (!codes.Remove(form["code"].ToString(), out var grant) || grant.Expires < DateTime.UtcNow || grant.ClientId != form["client_id"] || grant.RedirectUri != form["redirect_uri"])
                        return Error(400, "invalid_request", "Value passed for the authorization code was invalid.");
                    string verifier = form["code_verifier"];
                    var expected = grant.Method == "plain" ? verifier : Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier ?? ""))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                    if (string.IsNullOrEmpty(verifier) || expected != grant.Challenge)
                        return Error(400, "invalid_request", "Value passed for the code verifier did not match the challenge.");
                    return Results.Json(Issue(grant.UserId, grant.Scope, grant.ClientId));
                }
                if (form["grant_type"] == "refresh_token")
                {
                    // Each refresh token is good for one refresh; the new one replaces it.
                    if (!refreshTokens.Remove(form["refresh_token"].ToString(), out var old) || old.ClientId != form["client_id"])
                        return Error(400, "invalid_request", "Value passed for the token was invalid.");
                    return Results.Json(Issue(old.UserId, old.Scope, old.ClientId));
                }
                return Error(400, "unsupported_grant_type", "Unsupported grant type.");
            }
        });

        var api = app.MapGroup("/x/2");
        api.AddEndpointFilter(async (context, next) =>
        {
            User user;
            lock (sync) user = Caller(context.HttpContext);
            if (user == null) return Error(401, "Unauthorized", "Unauthorized");
            var owner = context.HttpContext.Request.RouteValues["user"] as string;
            if (owner != null && owner != user.Id) return Error(403, "Forbidden", "You are not permitted to act for this user.");
            context.HttpContext.Items["user"] = user;
            return await next(context);
        });
        static User Me(HttpContext c) => (User)c.Items["user"];

        api.MapGet("/users/me", (HttpContext c) =>
        {
            var u = Me(c);
            var data = new JsonObject { ["id"] = u.Id, ["name"] = u.Name, ["username"] = u.Username };
            if (c.Request.Query["user.fields"].ToString().Split(',').Contains("verified_type")) data["verified_type"] = u.VerifiedType;
            return Results.Json(new JsonObject { ["data"] = data });
        });

        // The recommended region comes from a regional address that this one redirects to; here
        // that address is plain http, which the plug-in does not follow.
        api.MapGet("/region", (HttpContext c) => Results.Redirect(c.Request.Scheme + "://" + c.Request.Host + "/x/2/region/nearest", false, true));

        api.MapGet("/users/{user}/sources", (string user) =>
        {
            lock (sync) return Results.Json(new JsonObject { ["sources"] = new JsonArray(sources.Where(s => s.UserId == user).Select(s => (JsonNode)SourceJson(s)).ToArray()) });
        });
        api.MapPost("/users/{user}/sources", (string user, JsonObject body) =>
        {
            string name = (string)body["name"], region = (string)body["region"];
            if (string.IsNullOrWhiteSpace(name) || !regions.Contains(region)) return Error(400, "Invalid Request", "A source needs a name and a valid region.");
            var source = new Source { Id = Digits(), UserId = user, Name = name, Region = region, Key = Random(18) };
            lock (sync) { sources.Add(source); return Results.Json(new JsonObject { ["source"] = SourceJson(source) }); }
        });
        api.MapDelete("/users/{user}/sources/{id}", (string user, string id) =>
        {
            lock (sync)
            {
                var source = sources.FirstOrDefault(s => s.Id == id && s.UserId == user);
                if (source == null) return Error(404, "Not Found Error", "Could not find the source.");
                if (Push.IsLive(source.Key)) return Error(409, "Conflict", "The source is receiving video.");
                sources.Remove(source);
                return Results.Json(new JsonObject { ["deleted"] = true });
            }
        });

        api.MapPost("/users/{user}/broadcasts", (string user, JsonObject body) =>
        {
            lock (sync)
            {
                var source = sources.FirstOrDefault(s => s.Id == (string)body["source_id"] && s.UserId == user);
                if (source == null) return Error(400, "Invalid Request", "Unknown source_id.");
                var b = new Broadcast { Id = Random(9), UserId = user, SourceId = source.Id, CreatedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
                broadcasts.Add(b);
                return Results.Json(new JsonObject { ["broadcast"] = new JsonObject { ["id"] = b.Id, ["state"] = b.State } });
            }
        });
        api.MapPut("/users/{user}/broadcasts/{id}/state", (string user, string id, JsonObject body) =>
        {
            lock (sync)
            {
                var b = broadcasts.FirstOrDefault(x => x.Id == id && x.UserId == user);
                if (b == null) return Error(404, "Not Found Error", "Could not find the broadcast.");
                switch ((string)body["state"])
                {
                    case "PUBLISH":
                        var source = sources.FirstOrDefault(s => s.Id == b.SourceId);
                        if (b.State != "NOT_STARTED") return Error(409, "Conflict", "The broadcast was already published.");
                        if (source == null || !Push.IsLive(source.Key)) return Error(409, "Conflict", "The source is not receiving video.");
                        var title = (string)body["title"];
                        if (string.IsNullOrWhiteSpace(title) || title.Length > 280) return Error(400, "Invalid Request", "The title must have 1 to 280 characters.");
                        b.Title = title; b.State = "RUNNING";
                        return Results.Json(new JsonObject { ["broadcast"] = new JsonObject { ["id"] = b.Id, ["state"] = b.State } });
                    case "END":
                        if (b.State != "RUNNING") return Error(409, "Conflict", "The broadcast is not running.");
                        b.State = "ENDED";
                        return Results.Json(new JsonObject { ["success"] = true });
                }
                return Error(400, "Invalid Request", "Unknown state.");
            }
        });
        api.MapDelete("/users/{user}/broadcasts/{id}", (string user, string id) =>
        {
            lock (sync)
            {
                var b = broadcasts.FirstOrDefault(x => x.Id == id && x.UserId == user);
                if (b == null) return Error(404, "Not Found Error", "Could not find the broadcast.");
                if (b.State == "RUNNING") return Error(409, "Conflict", "End the broadcast before deleting it.");
                broadcasts.Remove(b);
                return Results.Json(new JsonObject { ["deleted"] = true });
            }
        });
        api.MapGet("/broadcasts/{id}", (HttpContext c, string id) =>
        {
            lock (sync)
            {
                var b = broadcasts.FirstOrDefault(x => x.Id == id && x.UserId == Me(c).Id);
                return b == null ? Error(404, "Not Found Error", "Could not find the broadcast.")
                    : Results.Json(new JsonObject { ["data"] = BroadcastJson(b, c.Request.Query["broadcast.fields"]) });
            }
        });
        // Newest first, max_results a page; next_token is where the next page starts.
        api.MapGet("/broadcasts", (HttpContext c) =>
        {
            var q = c.Request.Query;
            int size = int.TryParse(q["max_results"], out var n) ? Math.Clamp(n, 1, 100) : 100;
            int start = 0;
            if (q.ContainsKey("pagination_token") && !int.TryParse(Encoding.ASCII.GetString(Convert.FromBase64String(q["pagination_token"].ToString())), out start))
                return Error(400, "Invalid Request", "Invalid pagination_token.");
            lock (sync)
            {
                var mine = broadcasts.Where(b => b.UserId == Me(c).Id).OrderByDescending(b => b.CreatedAtMs).ToList();
                var page = mine.Skip(start).Take(size).ToList();
                var meta = new JsonObject { ["result_count"] = page.Count };
                if (start + size < mine.Count) meta["next_token"] = Convert.ToBase64String(Encoding.ASCII.GetBytes((start + size).ToString()));
                var json = new JsonObject { ["meta"] = meta };
                if (page.Count > 0) json["data"] = new JsonArray(page.Select(b => (JsonNode)BroadcastJson(b, q["broadcast.fields"])).ToArray());
                return Results.Json(json);
            }
        });
    }
}
