// Stand-in for Kick's sign-in (OAuth 2.1 with PKCE) and its public API, under /kick/id and
// /kick/api/public/v1, plus /kick/callback, which stands in for the web page that hands the
// sign-in code on to the plug-in's local port named in the state parameter. One account with one
// channel; tokens are random, refresh tokens issue new access tokens, and the channel's
// livestream exists while the example host pushes the channel's stream key.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ServiceStandIn;

/// <summary>
/// Serves the sign-in and API routes from in-memory state that lasts as long as the process.
/// Authorize stores a five-minute code with its client, redirect URI and challenge, and the token
/// endpoint consumes that code once and checks the verifier against it. Issue keeps each refresh
/// token mapped to one current access token. Every API route first looks up the bearer through
/// Bearer, which rejects unknown and expired tokens, so refreshing or revoking takes effect on the
/// next call. Channel reads and the livestream list work out liveness and viewers from Push on each
/// call.
/// </summary>
public static class KickService
{
    class Account
    {
        public long Id;
        public string Name, StreamKey, Title = "";
        public int? CategoryId;
        public string[] Tags = [];
        public DateTime? LiveSince;
    }

    record Code(string ClientId, string RedirectUri, string Challenge, DateTime Expires);
    record Token(string ClientId, string Scope, string Refresh, DateTime Expires);

    static readonly Account account = new() { Id = 4711, Name = Environment.GetEnvironmentVariable("KICK_STANDIN_USER") ?? "kickstreamer", StreamKey = "sk_" + Random(12) };
    static readonly ConcurrentDictionary<string, Code> codes = new();
    static readonly ConcurrentDictionary<string, Token> accessTokens = new();
    static readonly ConcurrentDictionary<string, (string ClientId, string Scope)> refreshTokens = new();
    static readonly int lifetime = int.TryParse(Environment.GetEnvironmentVariable("KICK_STANDIN_TOKEN_SECONDS"), out var s) ? s : 3600;
    static readonly (int Id, string Name)[] categories =
    [
        (15, "Just Chatting"), (28, "Slots & Casino"), (8549, "IRL"), (12, "Music"), (5, "Fortnite"), (9, "Grand Theft Auto V"),
        (10, "Counter-Strike 2"), (11, "Minecraft"), (13, "League of Legends"), (14, "Valorant"), (16, "Art"), (17, "Chess"),
    ];

    static string Random(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

    static string Challenge(string verifier) =>
        Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    static IResult Error(int status, string message) => Results.Json(new { message }, statusCode: status);

    static IResult OAuthError(string error, string description) => Results.Json(new { error, error_description = description }, statusCode: 400);

    static object Issue(string clientId, string scope, string refresh = null)
    {
        refresh ??= Random(24);
        refreshTokens[refresh] = (clientId, scope);
        foreach (var old in accessTokens.Where(t => t.Value.Refresh == refresh).Select(t => t.Key).ToList())
            accessTokens.TryRemove(old, out _);
        var access = Random(24);
        accessTokens[access] = new Token(clientId, scope, refresh, DateTime.UtcNow.AddSeconds(lifetime));
        return new { access_token = access, token_type = "Bearer", refresh_token = refresh, expires_in = lifetime, scope };
    }

    static Token Bearer(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ") && accessTokens.TryGetValue(header[7..], out var t) && t.Expires > DateTime.UtcNow ? t : null;
    }

    static object Category(int? id) => categories.Where(c => c.Id == id).Select(c => new { id = c.Id, name = c.Name, thumbnail = "" }).FirstOrDefault();

    // The livestream is there while the channel's key is pushed; viewers join one every 5 seconds.
    static int? Viewers()
    {
        if (!Push.IsLive(account.StreamKey)) { account.LiveSince = null; return null; }
        account.LiveSince ??= DateTime.UtcNow;
        return 1 + (int)(DateTime.UtcNow - account.LiveSince.Value).TotalSeconds / 5;
    }

    public static void Map(WebApplication app)
    {
        app.MapGet("/kick/id/oauth/authorize", (HttpRequest r) =>
        {
            var q = r.Query;
            if (q["response_type"] != "code" || string.IsNullOrEmpty(q["client_id"]) || string.IsNullOrEmpty(q["redirect_uri"]))
                return OAuthError("invalid_request", "response_type, client_id and redirect_uri are required");
            if (q["code_challenge_method"] != "S256" || string.IsNullOrEmpty(q["code_challenge"]))
                return OAuthError("invalid_request", "a S256 code challenge is required");
            var code = Random(16);
            codes[code] = new Code(q["client_id"], q["redirect_uri"], q["code_challenge"], DateTime.UtcNow.AddMinutes(5));
            var to = q["redirect_uri"] + (q["redirect_uri"].ToString().Contains('?') ? "&" : "?") + "code=" + code;
            if (!string.IsNullOrEmpty(q["state"])) to += "&state=" + Uri.EscapeDataString(q["state"]);
            return Results.Redirect(to);
        });

        app.MapPost("/kick/id/oauth/token", async (HttpRequest r) =>
        {
            var f = await r.ReadFormAsync();
            switch (f["grant_type"].ToString())
            {
                case "authorization_code":
                    if (!codes.TryRemove(f["code"].ToString(), out var code) || code.Expires < DateTime.UtcNow)
                        return OAuthError("invalid_grant", "unknown or expired code");
                    if (code.ClientId != f["client_id"] || code.RedirectUri != f["redirect_uri"])
                        return OAuthError("invalid_grant", "client_id or redirect_uri do not match the authorization");
                    if (string.IsNullOrEmpty(f["code_verifier"]) || Challenge(f["code_verifier"]) != code.Challenge)
                        return OAuthError("invalid_grant", "code_verifier does not match the code challenge");
                    return Results.Json(Issue(code.ClientId, "user:read channel:read channel:write"));
                case "refresh_token":
                    var refresh = f["refresh_token"].ToString();
                    if (!refreshTokens.TryGetValue(refresh, out var owner) || owner.ClientId != f["client_id"])
                        return OAuthError("invalid_grant", "unknown refresh token");
                    return Results.Json(Issue(owner.ClientId, owner.Scope, refresh));
                default:
                    return OAuthError("unsupported_grant_type", "unsupported grant_type");
            }
        });

        app.MapPost("/kick/id/oauth/revoke", (HttpRequest r) =>
        {
            var token = r.Query["token"].ToString();
            accessTokens.TryRemove(token, out _);
            if (refreshTokens.TryRemove(token, out _))
                foreach (var t in accessTokens.Where(t => t.Value.Refresh == token).Select(t => t.Key).ToList())
                    accessTokens.TryRemove(t, out _);
            return Results.Ok();
        });

        app.MapGet("/kick/callback", (HttpRequest r) =>
        {
            using var state = JsonDocument.Parse(Convert.FromBase64String(r.Query["state"].ToString()));
            return Results.Redirect($"http://127.0.0.1:{state.RootElement.GetProperty("cbport").GetInt32()}/{r.QueryString}");
        });

        const string api = "/kick/api/public/v1";
        app.MapPost(api + "/token/introspect", (HttpRequest r) =>
        {
            var t = Bearer(r);
            if (t == null) return Results.Json(new { data = new { active = false }, message = "Unauthorized" }, statusCode: 401);
            return Results.Json(new { data = new { active = true, client_id = t.ClientId, exp = new DateTimeOffset(t.Expires).ToUnixTimeSeconds(), scope = t.Scope, token_type = "user" }, message = "OK" });
        });

        app.MapGet(api + "/users", (HttpRequest r) => Bearer(r) == null ? Error(401, "Unauthorized")
            : Results.Json(new { data = new[] { new { user_id = account.Id, name = account.Name, email = account.Name + "@example.invalid", profile_picture = "" } }, message = "OK" }));

        app.MapGet(api + "/channels", (HttpRequest r) =>
        {
            if (Bearer(r) == null) return Error(401, "Unauthorized");
            var viewers = Viewers();
            return Results.Json(new
            {
                data = new[] { new {
                    broadcaster_user_id = account.Id, slug = account.Name, stream_title = account.Title, category = Category(account.CategoryId), custom_tags = account.Tags,
                    stream = new { url = $"rtmp://127.0.0.1:{Push.Port}/kick", key = account.StreamKey, is_live = viewers != null, viewer_count = viewers ?? 0 } } },
                message = "OK"
            });
        });

        app.MapMethods(api + "/channels", ["PATCH"], async (HttpRequest r) =>
        {
            if (Bearer(r) == null) return Error(401, "Unauthorized");
            using var body = await JsonDocument.ParseAsync(r.Body);
            var b = body.RootElement;
            int? category = b.TryGetProperty("category_id", out var c) && c.ValueKind == JsonValueKind.Number ? c.GetInt32() : null;
            if (category != null && Category(category) == null) return Error(400, "category_id: category not found");
            string[] tags = b.TryGetProperty("custom_tags", out var t) ? t.EnumerateArray().Select(e => e.GetString()).ToArray() : null;
            if (tags != null && (tags.Length > 10 || tags.Any(x => string.IsNullOrEmpty(x) || !x.All(char.IsLetterOrDigit))))
                return Error(400, "custom_tags: at most 10 tags of letters and digits");
            if (b.TryGetProperty("stream_title", out var title)) account.Title = title.GetString() ?? "";
            if (category != null) account.CategoryId = category;
            if (tags != null) account.Tags = tags;
            return Results.NoContent();
        });

        app.MapGet(api + "/categories", (HttpRequest r) =>
        {
            if (Bearer(r) == null) return Error(401, "Unauthorized");
            var q = r.Query["q"].ToString();
            var page = int.TryParse(r.Query["page"], out var p) && p > 1 ? p : 1;
            var found = categories.Where(c => c.Name.Contains(q, StringComparison.OrdinalIgnoreCase)).Skip((page - 1) * 10).Take(10);
            return Results.Json(new { data = found.Select(c => Category(c.Id)).ToArray(), message = "OK" });
        });

        app.MapGet(api + "/categories/{id}", (HttpRequest r, string id) =>
            Bearer(r) == null ? Error(401, "Unauthorized")
            : int.TryParse(id, out var n) && Category(n) is { } found ? Results.Json(new { data = found, message = "OK" }) : Error(404, "Not Found"));

        app.MapGet(api + "/livestreams", (HttpRequest r) =>
        {
            if (Bearer(r) == null) return Error(401, "Unauthorized");
            var viewers = r.Query["broadcaster_user_id"] == account.Id.ToString() ? Viewers() : null;
            var data = viewers == null ? [] : new[] { new {
                broadcaster_user_id = account.Id, slug = account.Name, stream_title = account.Title, category = Category(account.CategoryId),
                custom_tags = account.Tags, viewer_count = viewers.Value, started_at = account.LiveSince?.ToString("o") } };
            return Results.Json(new { data, message = "OK" });
        });
    }
}
