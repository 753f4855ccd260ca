// Stand-in for the Dailymotion web API (/dailymotion/api/…) and its sign-in site
// (/dailymotion/www/…). Accounts, tokens and videos live in memory. The sign-in page redirects at
// once, for the account signed in to the site, to the plug-in's local callback port (from the
// state) with a fresh code; tokens are random, expire and are refreshed by the refresh grant.
// A video is on air while the example host pushes its stream key (Push.IsLive); its audience is
// the number of visits to its watch page in the last minute while it is on air.
// Control routes that stand for what a person or time does: /dailymotion/admin/login (sign in to
// the site as an account, creating it) and /dailymotion/admin/expire (a token's time runs out).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ServiceStandIn;

public static class DailymotionService
{
    const int TokenSeconds = 3600;

    class Account
    {
        public string Id, Username;
        public bool CanCreateLive = true;
    }

    class Token
    {
        public string Access, Refresh, Username;
        public DateTime Expires;
    }

    class Video
    {
        public string Id, Owner, Title, Channel, Mode = "live", Auth;
        public bool Private, Published = true, AutoRecord;
        public DateTime Created = DateTime.UtcNow;
        public readonly List<DateTime> Visits = new();
        public string StreamKey => Id + "?auth=" + Auth;
    }

    static readonly object gate = new();
    static readonly Dictionary<string, Account> accounts = new();
    static readonly Dictionary<string, string> codes = new();
    static readonly Dictionary<string, Token> tokens = new();
    static readonly List<Video> videos = new();
    static string siteUser = "dmuser";

    static readonly (string id, string name)[] categories =
    {
        ("videogames", "Gaming"), ("music", "Music"), ("news", "News"), ("sport", "Sports"), ("tech", "Tech"),
    };

    static readonly (string id, string title)[] games =
    {
        ("g1", "Minecraft"), ("g2", "Fortnite"), ("g3", "League of Legends"), ("g4", "Rocket League"), ("g5", "Mini Metro"),
    };

    static string Random(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

    static Account AccountFor(string username)
    {
        if (!accounts.TryGetValue(username, out var a))
            accounts[username] = a = new Account { Id = "u" + Random(4), Username = username };
        return a;
    }

    public static void Map(WebApplication app)
    {
        lock (gate)
        {
            // Another account's public live video, so that the public list shows the ingests.
            var community = AccountFor("dmcommunity");
            videos.Add(new Video { Id = "x" + Random(3), Owner = community.Username, Title = "Community live", Channel = "videogames", Auth = Random(8) });
        }

        app.MapGet("/dailymotion/admin/login", (string username, bool? can_create_live) =>
        {
            lock (gate)
            {
                var a = AccountFor(username);
                if (can_create_live != null) a.CanCreateLive = can_create_live.Value;
                siteUser = username;
                return Results.Text("signed in to the site as " + username);
            }
        });

        app.MapGet("/dailymotion/admin/expire", (string access_token) =>
        {
            lock (gate)
            {
                if (!tokens.TryGetValue(access_token ?? "", out var t)) return Error(404, "ParameterMissingOrInvalid", "Unknown token");
                t.Expires = DateTime.UtcNow.AddSeconds(-1);
                return Results.Text("expired");
            }
        });

        app.MapGet("/dailymotion/www/oauth/authorize", (HttpContext ctx) =>
        {
            var q = ctx.Request.Query;
            // Any non-empty client_id is accepted, and redirect_uri and scope are ignored. The API
            // instead checks the client against a registered key and redirects to the given
            // redirect_uri.
            if (q["response_type"] != "code" || string.IsNullOrEmpty(q["client_id"]))
                return Results.BadRequest("response_type=code and client_id are required");
            int port;
            try
            {
                using var state = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(q["state"])));
                port = state.RootElement.GetProperty("cbport").GetInt32();
            }
            catch (Exception) { return Results.BadRequest("state must carry the callback port"); }
            var code = Random(12);
            lock (gate) { AccountFor(siteUser); codes[code] = siteUser; }
            // The redirect carries only the code. Under OAuth 2.0 the server would also return the
            // state it was given, so a client here cannot check the state on the callback.
            return Results.Redirect($"http://127.0.0.1:{port}/dailymotion?code={code}");
        });

        app.MapGet("/dailymotion/www/video/{id}", (string id) =>
        {
            lock (gate)
            {
                var v = videos.FirstOrDefault(x => x.Id == id);
                if (v == null) return Results.NotFound();
                if (Push.IsLive(v.StreamKey)) v.Visits.Add(DateTime.UtcNow);
                return Results.Content($"<html><body><h1>{System.Net.WebUtility.HtmlEncode(v.Title)}</h1></body></html>", "text/html");
            }
        });

        app.MapPost("/dailymotion/api/oauth/token", async (HttpContext ctx) =>
        {
            var f = await ctx.Request.ReadFormAsync();
            // Both values are only checked to be non-empty and are never matched against a
            // registered key, unlike the real token endpoint.
            if (string.IsNullOrEmpty(f["client_id"]) || string.IsNullOrEmpty(f["client_secret"]))
                return Error(400, "ParameterMissingOrInvalid", "client_id and client_secret are required");
            lock (gate)
            {
                string user;
                // Only the authorization-code and refresh grants are served; the API also accepts
                // the password grant, which gets Unsupported grant_type here.
                switch ((string)f["grant_type"])
                {
                    case "authorization_code":
                        if (!codes.Remove(f["code"].ToString() ?? "", out user))
                            return Error(400, "ParameterMissingOrInvalid", "Invalid authorization code");
                        break;
                    case "refresh_token":
                        var old = tokens.Values.FirstOrDefault(t => t.Refresh == f["refresh_token"]);
                        if (old == null)
                            return Error(400, "ParameterMissingOrInvalid", "Invalid refresh token");
                        tokens.Remove(old.Access);
                        user = old.Username;
                        break;
                    default:
                        return Error(400, "ParameterMissingOrInvalid", "Unsupported grant_type");
                }
                var token = new Token { Access = Random(16), Refresh = Random(16), Username = user, Expires = DateTime.UtcNow.AddSeconds(TokenSeconds) };
                tokens[token.Access] = token;
                return Results.Json(new { access_token = token.Access, expires_in = TokenSeconds, refresh_token = token.Refresh });
            }
        });

        app.MapGet("/dailymotion/api/logout", (HttpContext ctx) => Authorized(ctx, a =>
        {
            tokens.Remove(ctx.Request.Query["access_token"]);
            return Results.Json(new { });
        }));

        app.MapGet("/dailymotion/api/user/me", (HttpContext ctx) => Authorized(ctx, a => Results.Json(Pick(ctx, new Dictionary<string, object>
        {
            ["id"] = a.Id, ["username"] = a.Username, ["screenname"] = a.Username, ["status"] = "active",
            ["can_create_live"] = a.CanCreateLive, ["type"] = "user", ["limits"] = new { videos = 100 },
        }))));

        app.MapGet("/dailymotion/api/channels", (HttpContext ctx) =>
            Results.Json(Page(ctx, categories.Select(c => Pick(ctx, new Dictionary<string, object> { ["id"] = c.id, ["name"] = c.name })))));

        app.MapGet("/dailymotion/api/games", (HttpContext ctx) =>
        {
            var search = (string)ctx.Request.Query["search"] ?? "";
            return Results.Json(Page(ctx, games.Where(g => g.title.Contains(search, StringComparison.OrdinalIgnoreCase))
                .Select(g => Pick(ctx, new Dictionary<string, object> { ["id"] = g.id, ["title"] = g.title }))));
        });

        app.MapGet("/dailymotion/api/videos", (HttpContext ctx) =>
        {
            lock (gate)
                return Results.Json(Page(ctx, videos.Where(v => !v.Private && v.Published).Select(v => Fields(ctx, v, false))));
        });

        app.MapGet("/dailymotion/api/me/videos", (HttpContext ctx) => Authorized(ctx, a =>
        {
            var all = ctx.Request.Query["filters"] == "all-live";
            return Results.Json(Page(ctx, videos.Where(v => v.Owner == a.Username && (!all || v.Mode == "live")).Select(v => Fields(ctx, v, true))));
        }));

        app.MapPost("/dailymotion/api/me/videos", async (HttpContext ctx) =>
        {
            var f = await ctx.Request.ReadFormAsync();
            return Authorized(ctx, a =>
            {
                if (!a.CanCreateLive && f["mode"] == "live")
                    return Error(403, "ParameterMissingOrInvalid", "This account may not create live videos");
                var v = new Video { Id = "x" + Random(4), Owner = a.Username, Auth = Random(8), Mode = (string)f["mode"] ?? "vod" };
                Apply(v, f);
                videos.Add(v);
                return Results.Json(Fields(ctx, v, true, f));
            }, f["access_token"]);
        });

        app.MapGet("/dailymotion/api/video/{id}", (HttpContext ctx, string id) =>
        {
            lock (gate)
            {
                var v = videos.FirstOrDefault(x => x.Id == id);
                if (v == null) return Error(404, "ParameterMissingOrInvalid", "This video does not exist");
                string token = ctx.Request.Query["access_token"];
                if (string.IsNullOrEmpty(token))
                    return v.Private ? Error(403, "ParameterMissingOrInvalid", "This video is private") : Results.Json(Fields(ctx, v, false));
            }
            return Authorized(ctx, a => Owned(id, a, v => Results.Json(Fields(ctx, v, true))));
        });

        app.MapPost("/dailymotion/api/video/{id}", async (HttpContext ctx, string id) =>
        {
            var f = await ctx.Request.ReadFormAsync();
            return Authorized(ctx, a => Owned(id, a, v =>
            {
                Apply(v, f);
                return Results.Json(Fields(ctx, v, true, f));
            }), f["access_token"]);
        });

        app.MapDelete("/dailymotion/api/video/{id}", (HttpContext ctx, string id) => Authorized(ctx, a => Owned(id, a, v =>
        {
            videos.Remove(v);
            return Results.Json(new { });
        })));
    }

    static IResult Error(int status, string code, string message) =>
        Results.Json(new { error = new { code, message } }, statusCode: status);

    /// <summary>
    /// Runs the call for the token's account (under the lock), or answers the token's error.
    /// </summary>
    static IResult Authorized(HttpContext ctx, Func<Account, IResult> call, string formToken = null)
    {
        // The token is read only from the form or the access_token query parameter. The real API
        // also accepts it in an Authorization: Bearer header, which this stub answers with 401.
        var access = formToken ?? (string)ctx.Request.Query["access_token"];
        lock (gate)
        {
            if (string.IsNullOrEmpty(access) || !tokens.TryGetValue(access, out var t))
                return Error(401, "ParameterMissingOrInvalid", "Invalid or missing access token");
            if (t.Expires < DateTime.UtcNow)
                return Error(401, "AccessTokenExpired", "The access token has expired");
            return call(accounts[t.Username]);
        }
    }

    static IResult Owned(string id, Account a, Func<Video, IResult> call)
    {
        var v = videos.FirstOrDefault(x => x.Id == id);
        if (v == null) return Error(404, "ParameterMissingOrInvalid", "This video does not exist");
        if (v.Owner != a.Username) return Error(403, "ParameterMissingOrInvalid", "This video belongs to another account");
        return call(v);
    }

    static void Apply(Video v, IFormCollection f)
    {
        if (f.ContainsKey("title")) v.Title = f["title"];
        if (f.ContainsKey("channel")) v.Channel = f["channel"];
        if (f.ContainsKey("private")) v.Private = f["private"] == "true";
        if (f.ContainsKey("published")) v.Published = f["published"] == "true";
        if (f.ContainsKey("live_auto_record")) v.AutoRecord = f["live_auto_record"] == "true";
    }

    /// <summary>
    /// The video's fields that the request asks for; the owner also sees the publish address.
    /// </summary>
    static Dictionary<string, object> Fields(HttpContext ctx, Video v, bool owner, IFormCollection form = null)
    {
        var host = $"{ctx.Request.Scheme}://{ctx.Request.Host}";
        var live = Push.IsLive(v.StreamKey);
        var all = new Dictionary<string, object>
        {
            ["id"] = v.Id, ["title"] = v.Title, ["channel"] = v.Channel, ["mode"] = v.Mode, ["private"] = v.Private,
            ["published"] = v.Published, ["live_auto_record"] = v.AutoRecord, ["status"] = live ? "published" : "ready",
            ["created_time"] = new DateTimeOffset(v.Created).ToUnixTimeSeconds(), ["url"] = $"{host}/dailymotion/www/video/{v.Id}",
            ["access_error"] = new Dictionary<string, string>(), ["partner"] = false,
            ["live_ingests"] = new Dictionary<string, string>
            {
                ["Europe"] = $"rtmp://127.0.0.1:{Push.Port}/publish-dm-eu",
                ["North America"] = $"rtmp://127.0.0.1:{Push.Port}/publish-dm-na",
            },
            ["audience"] = live ? v.Visits.Count(t => t > DateTime.UtcNow.AddMinutes(-1)) : 0,
        };
        if (owner && v.Mode == "live")
            all["live_publish_url"] = $"rtmp://127.0.0.1:{Push.Port}/publish-dm/{v.StreamKey}";
        return Pick(ctx, all, form);
    }

    static Dictionary<string, object> Pick(HttpContext ctx, Dictionary<string, object> all, IFormCollection form = null)
    {
        string fields = form?["fields"].ToString() is { Length: > 0 } ff ? ff : ctx.Request.Query["fields"];
        if (string.IsNullOrEmpty(fields)) return new Dictionary<string, object> { ["id"] = all.GetValueOrDefault("id") };
        return fields.Split(',').Where(all.ContainsKey).ToDictionary(k => k, k => all[k]);
    }

    static object Page(HttpContext ctx, IEnumerable<object> items)
    {
        int.TryParse(ctx.Request.Query["limit"], out var limit);
        int.TryParse(ctx.Request.Query["page"], out var page);
        // The limit has no upper bound here, whereas the API caps it at 100. For example,
        // limit=500 returns up to 500 items on one page.
        limit = limit <= 0 ? 10 : limit;
        page = page <= 0 ? 1 : page;
        var list = items.ToList();
        return new { page, limit, has_more = list.Count > page * limit, list = list.Skip((page - 1) * limit).Take(limit).ToList() };
    }
}
