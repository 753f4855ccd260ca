using BriviRa.Xsplit.AddinFramework.Classes;
using Kick.ApiBase;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Utils = BriviRa.Xsplit.AddinFramework.Utils;

namespace Kick
{
    /// <summary>
    /// The service's public API and its sign-in (authorization code with a PKCE code verifier).
    /// One account is signed in at a time; a call that the service rejects as unauthorized
    /// refreshes the access token once and is retried.
    /// </summary>
    public static class Api
    {
        private static readonly string _authBase = StaticClass.CheckConfig("KICK_AUTH", "kickauth", "https://id.kick.com");
        private static readonly string _apiBase = StaticClass.CheckConfig("KICK_API", "kickapi", "https://api.kick.com/public/v1");
        private static readonly string _clientId = StaticClass.CheckConfig("KICK_CLIENT_ID", "kickclientid", "");
        // The page that the sign-in returns to; it hands the code on to the local port named in
        // the state parameter.
        private static readonly string _redirectUri = StaticClass.CheckConfig("KICK_REDIRECT_URI", "kickredirecturi", "https://id.kick.com/oauth/callback");
        private const string scopes = "user:read channel:read channel:write";
        /// <summary>
        /// In milliseconds: 10,000 ms is 10 seconds, for both the request stream and the response.
        /// </summary>
        private const int timeout = 10 * 1000;

        // The verifier of the sign-in in progress, for a code that arrives without one.
        private static string _codeVerifier;
        // The token last cleared locally, kept so that it can still be revoked on the service.
        private static AccessToken _clearedToken;
        /// <summary>
        /// MaxValue means no known lifetime: such a token never counts as expired by time, only by
        /// an explicit flag or a 401 reply.
        /// </summary>
        private static DateTime _expiresAt = DateTime.MaxValue;

        public static AccessToken AccessTokenInstance { get; private set; }

        public static bool HasAccessToken
        {
            // A token that holds only the service's error message counts as no token.
            get { return AccessTokenInstance != null && !string.IsNullOrEmpty(AccessTokenInstance.access_token); }
        }

        public static string GetAuthUrl(string verifier)
        {
            // Kept so that GetAccessTokenFromCode without a verifier still sends the one whose
            // challenge went into this URL.
            _codeVerifier = verifier;
            // The S256 method has to match how GetCodeChallenge derives the challenge.
            return string.Format("{0}/oauth/authorize?response_type=code&client_id={1}&redirect_uri={2}&scope={3}&code_challenge={4}&code_challenge_method=S256",
                _authBase, Uri.EscapeDataString(_clientId), Uri.EscapeDataString(_redirectUri), Uri.EscapeDataString(scopes), Utility.GetCodeChallenge(verifier));
        }

        /// <summary>
        /// On failure the token holds only the service's message and false is returned.
        /// </summary>
        public static bool GetAccessTokenFromCode(string code, string verifier)
        {
            return requestToken(string.Format("grant_type=authorization_code&code={0}&client_id={1}&redirect_uri={2}&code_verifier={3}",
                Uri.EscapeDataString(code), Uri.EscapeDataString(_clientId), Uri.EscapeDataString(_redirectUri), Uri.EscapeDataString(verifier ?? _codeVerifier ?? "")), null);
        }

        private static bool requestToken(string form, string keptRefreshToken)
        {
            HttpStatusCode status;
            // No bearer: the token endpoint gets the client_id in the form instead.
            var text = send("POST", _authBase + "/oauth/token", form, "application/x-www-form-urlencoded", null, out status);
            var reply = parse(text);
            // A 200 reply without an access_token is a failure too.
            if (status != HttpStatusCode.OK || !reply.ContainsKey("access_token"))
            {
                // A failure replaces the current token, so HasAccessToken is false afterwards,
                // also after a failed refresh.
                AccessTokenInstance = new AccessToken { message = messageOf(reply, status) };
                return false;
            }
            AccessTokenInstance = new AccessToken
            {
                access_token = valueOf(reply, "access_token"),
                refresh_token = valueOf(reply, "refresh_token") ?? keptRefreshToken,
                expires_in = valueOf(reply, "expires_in"),
                scope = valueOf(reply, "scope"),
                token_type = valueOf(reply, "token_type")
            };
            int seconds;
            // E.g. expires_in "3600" expires one hour from now (UTC). A missing or non-numeric
            // value means no known lifetime.
            _expiresAt = int.TryParse(AccessTokenInstance.expires_in, out seconds) ? DateTime.UtcNow.AddSeconds(seconds) : DateTime.MaxValue;
            return true;
        }

        public static void SetAccessToken(string access_token, string refresh_token, string expires_in, string scope, string token_type)
        {
            AccessTokenInstance = new AccessToken { access_token = access_token, refresh_token = refresh_token, expires_in = expires_in, scope = scope, token_type = token_type };
            // A token set from elsewhere has no known lifetime here, so only a flag or a 401 reply
            // refreshes it.
            _expiresAt = DateTime.MaxValue;
        }

        /// <summary>
        /// Forgets the token here only; RemoveAccessToken can still revoke it on the service.
        /// </summary>
        public static void ClearAccessToken()
        {
            if (HasAccessToken)
            {
                // Only a usable token is kept. A second clear without a token in between keeps the
                // first one.
                _clearedToken = AccessTokenInstance;
            }
            AccessTokenInstance = null;
        }

        /// <summary>
        /// Revokes the current, or else the last cleared, token on the service.
        /// </summary>
        public static void RemoveAccessToken()
        {
            var token = HasAccessToken ? AccessTokenInstance : _clearedToken;
            // Consumed either way, so the same cleared token is never revoked twice.
            _clearedToken = null;
            if (token == null)
            {
                return;
            }
            HttpStatusCode status;
            // The access token and then the refresh token, each with its type hint, skipping empty
            // ones. The reply statuses are ignored, but a connection failure throws ApiException
            // from send.
            foreach (var t in new[] { new[] { token.access_token, "access_token" }, new[] { token.refresh_token, "refresh_token" } }.Where(t => !string.IsNullOrEmpty(t[0])))
            {
                // The body is empty but not null, so the POST carries a zero Content-Length.
                send("POST", string.Format("{0}/oauth/revoke?token={1}&token_type_hint={2}", _authBase, Uri.EscapeDataString(t[0]), t[1]), "", "application/x-www-form-urlencoded", null, out status);
            }
        }

        /// <summary>
        /// Refreshes the token when it is expired (by the given flag, or else by its lifetime).
        /// False means no usable token remains; a failed refresh clears it.
        /// </summary>
        public static bool RefreshAccessTokenAsNeeded(out bool refreshed, bool? isTokenDataExpired)
        {
            refreshed = false;
            if (!HasAccessToken)
            {
                return false;
            }
            // A given flag overrides the lifetime: true refreshes even before _expiresAt, and
            // false never does.
            if (!(isTokenDataExpired ?? DateTime.UtcNow >= _expiresAt))
            {
                return true;
            }
            var refreshToken = AccessTokenInstance.refresh_token;
            if (string.IsNullOrEmpty(refreshToken) || !requestToken(string.Format("grant_type=refresh_token&refresh_token={0}&client_id={1}",
                Uri.EscapeDataString(refreshToken), Uri.EscapeDataString(_clientId)), refreshToken))
            {
                // Without a refresh token, or after a failed refresh, no usable token remains.
                ClearAccessToken();
                return false;
            }
            refreshed = true;
            return true;
        }

        /// <summary>
        /// Null without a token. An unauthorized reply comes back with ErrorMessage "Unauthorized"
        /// and expired data, unless refreshAsNeeded refreshes the token and asks again.
        /// </summary>
        public static TokenInfo GetTokenInfo(bool refreshAsNeeded)
        {
            if (!HasAccessToken)
            {
                return null;
            }
            // A failed call comes back from getResult with null data.
            var ti = getResult<TokenInfo, TokenData>("POST", "/token/introspect", refreshAsNeeded);
            if (ti.data == null)
            {
                // A fresh TokenData has active false, so a failed introspection reads as
                // IsExpired.
                ti.data = new TokenData();
            }
            return ti;
        }

        public static User GetUser(bool refreshAsNeeded)
        {
            var users = call<Result<List<User>>>("GET", "/users", null, refreshAsNeeded);
            // An empty list or an empty reply gives null.
            return users == null || users.data == null ? null : users.data.FirstOrDefault();
        }

        public static IEnumerable<Channel> GetChannels()
        {
            var channels = call<Result<List<Channel>>>("GET", "/channels", null, true);
            return channels == null ? null : channels.data;
        }

        /// <summary>
        /// Sets the channel's stream title, category (when given) and custom tags (when given).
        /// </summary>
        public static bool PatchChannel(string title, string categoryId, IEnumerable<string> tags)
        {
            var body = new Dictionary<string, object> { { "stream_title", title } };
            int id;
            // A null or non-numeric category id leaves the category out of the request.
            if (int.TryParse(categoryId, out id))
            {
                body["category_id"] = id;
            }
            if (tags != null)
            {
                // An empty sequence still sends an empty list. Null leaves the tags out.
                body["custom_tags"] = tags.ToArray();
            }
            call<Result<object>>("PATCH", "/channels", body, true);
            // A rejected request throws ApiException from call, so this never returns false.
            return true;
        }

        public static Result<List<Livestream>> GetLivestreams(long userId)
        {
            // No refresh on 401: the error comes back in the result.
            return getResult<Result<List<Livestream>>, List<Livestream>>("GET", "/livestreams?broadcaster_user_id=" + userId, false);
        }

        public static Category GetCategory(string id)
        {
            // A null id asks for "/categories/".
            var category = call<Result<Category>>("GET", "/categories/" + Uri.EscapeDataString(id ?? ""), null, true);
            return category == null ? null : category.data;
        }

        public static IEnumerable<Category> GetCategories(string search, int? page)
        {
            var path = "/categories?q=" + Uri.EscapeDataString(search ?? "") + (page.HasValue ? "&page=" + page.Value : "");
            var categories = call<Result<List<Category>>>("GET", path, null, true);
            return categories == null ? null : categories.data;
        }

        /// <summary>
        /// An API call that throws ApiException when the service answers with an error.
        /// </summary>
        private static T call<T>(string method, string path, object body, bool refreshAsNeeded) where T : class
        {
            HttpStatusCode status;
            var text = sendApi(method, path, body, refreshAsNeeded, out status);
            // Every status of 400 or above throws, carrying the service's message.
            if ((int)status >= 400)
            {
                throw new ApiException(messageOf(parse(text), status));
            }
            // An empty reply gives null, which the callers pass on as null.
            return string.IsNullOrEmpty(text) ? null : Utils.FromJson<T>(text);
        }

        /// <summary>
        /// An API call whose error comes back in the result instead of an exception.
        /// </summary>
        private static TResult getResult<TResult, TData>(string method, string path, bool refreshAsNeeded) where TResult : Result<TData>, new()
        {
            HttpStatusCode status;
            var text = sendApi(method, path, null, refreshAsNeeded, out status);
            var ok = (int)status < 400;
            // On an error or an empty reply the result keeps a default data, e.g. null.
            var result = ok && !string.IsNullOrEmpty(text) ? Utils.FromJson<TResult>(text) : new TResult();
            result.IsSuccessful = ok;
            result.ErrorMessage = ok ? null : messageOf(parse(text), status);
            return result;
        }

        private static string sendApi(string method, string path, object body, bool refreshAsNeeded, out HttpStatusCode status)
        {
            var json = body == null ? null : Utils.ToJson(body);
            // Without a token the request goes out with no Authorization header.
            var text = send(method, _apiBase + path, json, "application/json", HasAccessToken ? AccessTokenInstance.access_token : null, out status);
            bool refreshed;
            // Only one retry: the refresh is forced by passing true. If it fails, the token is
            // cleared and the 401 reply is returned.
            if (status == HttpStatusCode.Unauthorized && refreshAsNeeded && RefreshAccessTokenAsNeeded(out refreshed, true) && refreshed)
            {
                // The retry's status and text replace the first reply's, whatever they are.
                text = send(method, _apiBase + path, json, "application/json", AccessTokenInstance.access_token, out status);
            }
            return text;
        }

        private static string send(string method, string url, string body, string contentType, string bearer, out HttpStatusCode status)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.Timeout = timeout;
            request.Accept = "application/json";
            if (bearer != null)
            {
                request.Headers[HttpRequestHeader.Authorization] = "Bearer " + bearer;
            }
            try
            {
                if (body != null)
                {
                    var bytes = Encoding.UTF8.GetBytes(body);
                    request.ContentType = contentType;
                    request.ContentLength = bytes.Length;
                    using (var stream = request.GetRequestStream())
                    {
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
                // GetResponse throws on error statuses. The catch reads those replies too, so the
                // callers see their status and message.
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    return read(response, out status);
                }
            }
            catch (WebException ex)
            {
                var response = ex.Response as HttpWebResponse;
                // No reply at all (timeout, name lookup, refused connection) has no status to
                // return, so it throws.
                if (response == null)
                {
                    throw new ApiException(ex.Message, ex);
                }
                using (response)
                {
                    return read(response, out status);
                }
            }
        }

        private static string read(HttpWebResponse response, out HttpStatusCode status)
        {
            status = response.StatusCode;
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        private static Dictionary<string, object> parse(string text)
        {
            try
            {
                // Text that is not a JSON object, empty text included, gives an empty dictionary,
                // so messageOf falls back to the status name.
                return Utils.FromJson<Dictionary<string, object>>(text) ?? new Dictionary<string, object>();
            }
            catch (Exception)
            {
                return new Dictionary<string, object>();
            }
        }

        private static string valueOf(Dictionary<string, object> reply, string name)
        {
            object value;
            // Invariant culture turns a number such as 3600 into "3600" on any system.
            return reply.TryGetValue(name, out value) && value != null ? Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) : null;
        }

        private static string messageOf(Dictionary<string, object> reply, HttpStatusCode status)
        {
            // E.g. {"error":"invalid_grant"} with 400 gives "invalid_grant", and an empty 401
            // reply gives "Unauthorized".
            return valueOf(reply, "message") ?? valueOf(reply, "error_description") ?? valueOf(reply, "error") ?? status.ToString();
        }

        public class Result<T>
        {
            public T data { get; set; }
            public bool IsSuccessful { get; set; }
            public string ErrorMessage { get; set; }
        }

        public class AccessToken
        {
            public string access_token { get; set; }
            public string expires_in { get; set; }
            public string refresh_token { get; set; }
            public string scope { get; set; }
            public string token_type { get; set; }
            public string message { get; set; }
        }

        public class TokenInfo : Result<TokenData>
        {
        }

        public class TokenData
        {
            public bool active { get; set; }
            public long exp { get; set; }

            /// <summary>
            /// An inactive token, or one past its expiry time (Unix seconds).
            /// </summary>
            public bool IsExpired
            {
                // E.g. exp 0, or a missing exp, is always past, so the token counts as expired.
                get { return !active || exp <= (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds; }
            }
        }

        public class User
        {
            public long user_id { get; set; }
            public string name { get; set; }
        }

        public class Channel
        {
            public string slug { get; set; }
            public Stream stream { get; set; }
        }

        public class Stream
        {
            public string url { get; set; }
            public string key { get; set; }
        }

        public class Category
        {
            public int id { get; set; }
            public string name { get; set; }

            public override string ToString()
            {
                return name;
            }
        }

        public class Livestream
        {
            public int viewer_count { get; set; }
        }
    }
}
