namespace Vimeo
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Text;
    using System.Threading.Tasks;
    using BriviRa.Xsplit.AddinFramework;
    using BriviRa.Xsplit.AddinFramework.Classes;
    using Vimeo.ApiBase;

    /// <summary>
    /// The service's REST API: sign-in, the user and the teams, and the live events of an owner
    /// (the user or a team owner). Every call carries the static access token.
    /// </summary>
    public static class Api
    {
        /// <summary>
        /// The API's base address; a setting, so it can point at another server.
        /// </summary>
        internal static string BaseUrl => StaticClass.CheckConfig("VIMEO_API", "vimeo_api", "https://api.vimeo.com").TrimEnd('/');

        /// <summary>
        /// Read again on every use, like BaseUrl, so a changed setting applies to the next request.
        /// </summary>
        private static string clientId => StaticClass.CheckConfig("VIMEO_CLIENT_ID", "vimeo_client_id", "");

        private const string Scope = "public private create edit delete interact video_files";

        public static string AccessToken { get; set; }

        /// <summary>
        /// One client for every call. Its 30-second timeout surfaces as TaskCanceledException,
        /// which sendRaw turns into ApiException.
        /// </summary>
        private static readonly HttpClient client = new HttpClient() { Timeout = TimeSpan.FromSeconds(30) };

        internal static void WriteToDebug(string message) => Utils.WriteToDebugView("Vimeo.Api: " + message);

        /// <summary>
        /// The page that asks the user to sign in and then sends the browser to redirectUri with a
        /// code.
        /// </summary>
        internal static string GetAuthUrl(string redirectUri, string state) =>
            $"{BaseUrl}/oauth/authorize?response_type=code&client_id={Uri.EscapeDataString(clientId)}&redirect_uri={Uri.EscapeDataString(redirectUri)}&state={Uri.EscapeDataString(state)}&scope={Uri.EscapeDataString(Scope)}";

        /// <summary>
        /// The token request sends this as redirect_uri. It has to equal the one given to
        /// GetAuthUrl for the same code.
        /// </summary>
        internal static string RedirectUri { get; set; }

        public static AccessTokenResponse GetAccessToken(string code)
        {
            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code",
                ["code"] = code,
                ["redirect_uri"] = RedirectUri ?? "",
                ["client_id"] = clientId,
            });
            // No bearer on the token request. The blocking GetResult relies on
            // ConfigureAwait(false) at every await below.
            return send<AccessTokenResponse>(HttpMethod.Post, "/oauth/access_token", form, false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Completes before it returns: the start blocks on it, also from the UI thread, where an
        /// await that needs the UI thread again would never finish.
        /// </summary>
        public static Task<bool> VerifyAccessTokenAsync() => Task.FromResult(VerifyAccessToken());

        public static bool VerifyAccessToken() => verifyAccessToken().GetAwaiter().GetResult();

        private static async Task<bool> verifyAccessToken()
        {
            using (var resp = await sendRaw(HttpMethod.Get, "/oauth/verify", null, true).ConfigureAwait(false))
            {
                // Only 401 means an invalid token. Every other error status throws ApiException.
                if (resp.StatusCode == HttpStatusCode.Unauthorized)
                    return false;
                await ensureSuccess(resp).ConfigureAwait(false);
                return true;
            }
        }

        public static User GetUser() => get<User>("/me");

        /// <summary>
        /// Another user (a team owner, or the user itself) with its capabilities. A failure does
        /// not throw: it comes back unsuccessful with the error text.
        /// </summary>
        public static User GetUser(string userId)
        {
            try
            {
                var user = get<User>($"/users/{Uri.EscapeDataString(userId)}");
                user.IsSuccessful = true;
                return user;
            }
            catch (ApiException ex)
            {
                return new User() { IsSuccessful = false, ErrorMessage = ex.Message };
            }
        }

        public static List<Team> GetTeamMembership(string userId) =>
            get<TeamList>($"/users/{Uri.EscapeDataString(userId ?? "")}/teams").data ?? new List<Team>();

        public static Event CreateEvent(string ownerId, string streamTitle, string eventTitle, string privacy, bool autoStop, bool chatEnabled, string ingestType, bool srtEncrypted)
        {
            var body = new Dictionary<string, object>
            {
                ["title"] = eventTitle,
                ["stream_title"] = streamTitle,
                ["stream_privacy"] = new Dictionary<string, object> { ["view"] = privacy },
                ["auto_stop"] = autoStop,
                ["chat_enabled"] = chatEnabled,
                ["ingest_type"] = ingestType ?? Auth.IngestionTypes.RTMPS,
                ["srt_encryption_enabled"] = srtEncrypted,
            };
            return send<Event>(HttpMethod.Post, $"{eventsPath(ownerId)}", json(body)).GetAwaiter().GetResult();
        }

        public static Event UpdateEvent(string ownerId, string eventId, string streamTitle, string eventTitle, bool autoStop, string ingestType, bool srtEncrypted)
        {
            var body = new Dictionary<string, object>
            {
                ["title"] = eventTitle,
                ["stream_title"] = streamTitle,
                ["auto_stop"] = autoStop,
                ["ingest_type"] = ingestType ?? Auth.IngestionTypes.RTMPS,
                ["srt_encryption_enabled"] = srtEncrypted,
            };
            return send<Event>(new HttpMethod("PATCH"), $"{eventsPath(ownerId)}/{Uri.EscapeDataString(eventId)}", json(body)).GetAwaiter().GetResult();
        }

        /// <summary>
        /// The event with the fields the start needs; the SRT fields are asked for only for SRT.
        /// </summary>
        public static Event GetEvent(string ownerId, string eventId, string ingestType)
        {
            // For SRT the three SRT fields are appended to the list.
            var fields = "uri,title,stream_title,rtmp_link,rtmps_link,stream_key,streamable_clip"
                + (ingestType == Auth.IngestionTypes.SRT ? ",srt_link,srt_passphrase,srt_encryption_enabled" : "");
            return get<Event>($"{eventsPath(ownerId)}/{Uri.EscapeDataString(eventId)}?fields={Uri.EscapeDataString(fields)}");
        }

        public static void EndEvent(string ownerId, string eventId) =>
            send<object>(HttpMethod.Post, $"{eventsPath(ownerId)}/{Uri.EscapeDataString(eventId)}/end", null).GetAwaiter().GetResult();

        public static void DeleteEvent(string ownerId, string eventId) =>
            send<object>(HttpMethod.Delete, $"{eventsPath(ownerId)}/{Uri.EscapeDataString(eventId)}", null).GetAwaiter().GetResult();

        /// <summary>
        /// One request only, so at most the first page of 100 events.
        /// </summary>
        public static Events GetAllEvents(string ownerId) => get<Events>($"{eventsPath(ownerId)}?per_page=100");

        /// <summary>
        /// A null owner gives "/users//live_events".
        /// </summary>
        private static string eventsPath(string ownerId) => $"/users/{Uri.EscapeDataString(ownerId ?? "")}/live_events";

        private static HttpContent json(object body) => new StringContent(Utils.ToJson(body), Encoding.UTF8, "application/json");

        private static T get<T>(string path) => send<T>(HttpMethod.Get, path, null).GetAwaiter().GetResult();

        private static async Task<HttpResponseMessage> sendRaw(HttpMethod method, string path, HttpContent content, bool authorized)
        {
            var req = new HttpRequestMessage(method, BaseUrl + path) { Content = content };
            // This media type selects version 3.4 of the API.
            req.Headers.Accept.ParseAdd("application/vnd.vimeo.*+json;version=3.4");
            if (authorized)
                req.Headers.Authorization = new AuthenticationHeaderValue("bearer", AccessToken ?? "");
            WriteToDebug($"{method} {path}");
            try
            {
                return await client.SendAsync(req).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                // Network failures and timeouts become ApiException, with the inner exception's
                // message when there is one.
                throw new ApiException(ex.InnerException?.Message ?? ex.Message, ex);
            }
        }

        private static async Task<string> ensureSuccess(HttpResponseMessage resp)
        {
            // The body is read before the status check so that an error reply's text can be used.
            var text = resp.Content == null ? "" : await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                string message = null;
                try
                {
                    message = Utils.FromJson<ErrorObj>(text)?.error;
                }
                catch (Exception)
                {
                }
                // Without an error field, e.g. "404 Not Found".
                throw new ApiException(string.IsNullOrEmpty(message) ? $"{(int)resp.StatusCode} {resp.ReasonPhrase}" : message);
            }
            return text;
        }

        private static async Task<T> send<T>(HttpMethod method, string path, HttpContent content, bool authorized = true)
        {
            using (var resp = await sendRaw(method, path, content, authorized).ConfigureAwait(false))
            {
                var text = await ensureSuccess(resp).ConfigureAwait(false);
                // An empty reply, e.g. from end or delete, gives default: null for the classes.
                if (string.IsNullOrWhiteSpace(text))
                    return default;
                try
                {
                    return Utils.FromJson<T>(text);
                }
                catch (Exception ex)
                {
                    // Text that does not parse becomes ApiException, like the other failures.
                    throw new ApiException("The service returned an unexpected response.", ex);
                }
            }
        }

        /// <summary>
        /// The last part of a resource uri, e.g. "/users/42" gives "42".
        /// </summary>
        private static string idFromUri(string uri) => string.IsNullOrEmpty(uri) ? null : uri.Substring(uri.TrimEnd('/').LastIndexOf('/') + 1);

        public class AccessTokenResponse
        {
            public string access_token;

            public string AccessToken => this.access_token;
        }

        public class User
        {
            public string uri;
            public string name;
            public string link;
            public Capabilities capabilities;

            public bool IsSuccessful;
            public string ErrorMessage;

            /// <summary>
            /// E.g. uri "/users/42" gives Id "42".
            /// </summary>
            public string Id => idFromUri(this.uri);

            /// <summary>
            /// The account's short name, the last part of its profile link; the display name when
            /// there is no link.
            /// </summary>
            public string GetUsername() => string.IsNullOrEmpty(this.link) ? this.name : idFromUri(this.link);

            public override string ToString() => $"{this.Id} {this.name}";

            public class Capabilities
            {
                public bool? hasLiveSubscription;
            }
        }

        public class Team
        {
            public string permission_level;
            public bool can_create_live;
            public TeamData team_data;
            public Owner owner;

            /// <summary>
            /// True only when the membership reply says so; a missing field reads as false.
            /// </summary>
            public bool CanCreateLive => this.can_create_live;

            /// <summary>
            /// How the team shows in the owner choice, e.g. "Studio B (admin)".
            /// </summary>
            public string GetTeamNameAndRole() => $"{this.owner?.name} ({this.permission_level})";

            public class TeamData
            {
                public long owner_id;
            }

            public class Owner
            {
                public string name;
            }
        }

        private class TeamList
        {
            public List<Team> data;
        }

        public class Event
        {
            public string uri;
            public string title;
            public string stream_title;
            public string rtmp_link;
            public string rtmps_link;
            public string srt_link;
            public string stream_key;
            public bool srt_encryption_enabled;
            public string srt_passphrase;
            public string status;
            public Clip streamable_clip;

            public string Id => idFromUri(this.uri);

            public class Clip
            {
                public string link;
            }
        }

        public class Events
        {
            public List<Event> data;
            public string error;
        }
    }
}
