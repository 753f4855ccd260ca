using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Web.Script.Serialization;
using BriviRa.Xsplit.AddinFramework.Classes;
using DailyMotion.ApiBase;
using DailyMotion.ApiMethods;

namespace DailyMotion
{
    /// <summary>
    /// The platform's web API and its sign-in, as the plug-in calls them. The API base address and
    /// the sign-in site are settings (DAILYMOTION_API, DAILYMOTION_WWW).
    /// </summary>
    public static class Api
    {
        internal static string ApiUrl
        {
            get { return StaticClass.CheckConfig("DAILYMOTION_API", "dailymotionapi", "https://api.dailymotion.com"); }
        }

        static string WwwUrl
        {
            get { return StaticClass.CheckConfig("DAILYMOTION_WWW", "dailymotionwww", "https://www.dailymotion.com"); }
        }

        static DailyMotionApi Instance
        {
            get { return new DailyMotionApi(ApiUrl.TrimEnd('/') + "/"); }
        }

        public static bool ShowDebugMessages
        {
            get { return StaticClass.DevDebug; }
        }

        /// <summary>
        /// The sign-in page that the browser opens; the caller adds the state.
        /// </summary>
        public static string WebServerAuthUrl
        {
            get
            {
                return WwwUrl.TrimEnd('/') + "/oauth/authorize?response_type=code&scope=manage_videos+userinfo&client_id="
                    + Utility.UrlEncode(Properties.Resources.ApiKey);
            }
        }

        public static T CallAuthorizedMethod<T>(string resourceUri, object args, string method, string accessToken)
        {
            var queries = ToQueries(args);
            if (!string.IsNullOrEmpty(accessToken))
                queries["access_token"] = accessToken;
            var response = Instance.Call(resourceUri, queries, method);
            if (!response.IsSuccessful)
                throw new DMApiException(response);
            return new JavaScriptSerializer().Deserialize<T>(response.Body);
        }

        public static AuthToken GetAccessTokenFromCode(string code)
        {
            return AuthToken.FromJsonToken(Instance.Token(new Dictionary<string, string>
            {
                {"grant_type", "authorization_code"},
                {"code", code},
            }));
        }

        public static AuthToken GetAccessTokenFromRefreshToken(string refreshToken)
        {
            return AuthToken.FromJsonToken(Instance.Token(new Dictionary<string, string>
            {
                {"grant_type", "refresh_token"},
                {"refresh_token", refreshToken},
            }));
        }

        public static void RevokeToken(string accessToken)
        {
            CallAuthorizedMethod<Response>("logout", null, "GET", accessToken);
        }

        public static IEnumerable<Category> GetCategoryList()
        {
            return CallAuthorizedMethod<ListObject<Category>>("channels", new { fields = "id,name" }, "GET", null).list;
        }

        /// <summary>
        /// The live audience of a video; a public field, so no token is sent.
        /// </summary>
        public static Video GetVideoStats(string videoId)
        {
            return CallAuthorizedMethod<Video>("video/" + Utility.UrlEncode(videoId), new { fields = "audience" }, "GET", null);
        }

        /// <summary>
        /// The arguments (a dictionary or an object's properties) as request fields: null values
        /// are left out, lists are joined with commas, values are written invariantly.
        /// </summary>
        static Dictionary<string, string> ToQueries(object args)
        {
            var queries = new Dictionary<string, string>();
            if (args == null)
                return queries;
            var pairs = args as IEnumerable<KeyValuePair<string, object>>
                ?? args.GetType().GetProperties().Select(p => new KeyValuePair<string, object>(p.Name, p.GetValue(args, null)));
            foreach (var pair in pairs)
            {
                var value = pair.Value;
                if (value == null)
                    continue;
                if (value is bool)
                    queries[pair.Key] = (bool)value ? "true" : "false";
                else if (value is IEnumerable && !(value is string))
                    queries[pair.Key] = string.Join(",", ((IEnumerable)value).Cast<object>());
                else
                    queries[pair.Key] = Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            return queries;
        }

        /// <summary>
        /// A reply kept as its text, for the caller to read as the type it expects.
        /// </summary>
        internal class JsonResponse : Response
        {
            public string Body;
        }

        class DailyMotionApi : IApi
        {
            public DailyMotionApi(string baseUrl) : base("Dailymotion", baseUrl) { }

            public JsonResponse Call(string resourceUri, Dictionary<string, string> queries, string method)
            {
                switch (method)
                {
                    case "GET":
                        return SendGetRequest<JsonResponse>(resourceUri, queries);
                    case "POST":
                        return SendPostRequest<JsonResponse>(resourceUri, queries);
                    case "DELETE":
                        return SendDeleteRequest<JsonResponse>(resourceUri + "?" + Utility.ToQueryString(queries));
                    default:
                        throw new ArgumentException("Unsupported method " + method, "method");
                }
            }

            public AuthTokenJson Token(Dictionary<string, string> queries)
            {
                queries["client_id"] = Properties.Resources.ApiKey;
                queries["client_secret"] = Properties.Resources.ApiSecret;
                return SendPostRequest<AuthTokenJson>("oauth/token", queries);
            }

            protected override T Deserialize<T>(string s)
            {
                var response = new JavaScriptSerializer().Deserialize<T>(s);
                var json = response as JsonResponse;
                if (json != null)
                    json.Body = s;
                return response;
            }

            /// <summary>
            /// An error status with a body is the API's error reply, which is parsed like any other.
            /// </summary>
            protected override bool TryHandleWebException(WebException e, out string response)
            {
                response = null;
                if (e.Response == null)
                    return false;
                using (var reader = new StreamReader(e.Response.GetResponseStream()))
                    response = reader.ReadToEnd();
                return response.StartsWith("{");
            }
        }
    }

    public class Video
    {
        public string id;
        public string url;
        public string title;
        public string channel;
        public string mode;
        public string live_publish_url;
        public bool live_auto_record;
        public Dictionary<string, string> live_ingests;
        public Dictionary<string, string> access_error;
        public long? live_ad_break_end_time;
        public int audience;

        /// <summary>
        /// The publish address "rtmp://host/app/key?auth" is the RTMP address up to the last slash
        /// and the stream key after it.
        /// </summary>
        public void SplitPublishUrl(out string rtmpUrl, out string streamKey)
        {
            rtmpUrl = streamKey = null;
            if (string.IsNullOrEmpty(live_publish_url))
                return;
            var slash = live_publish_url.LastIndexOf('/');
            rtmpUrl = live_publish_url.Substring(0, slash);
            streamKey = live_publish_url.Substring(slash + 1);
        }
    }

    public enum UserStatus
    {
        Active,
        Disabled,
        PendingActivation,
        Unknown,
    }

    public class User
    {
        public string id;
        public string username;
        public bool? can_create_live;

        /// <summary>
        /// The reply's "status" ("active", "disabled", "pendingactivation"); Unknown when absent.
        /// </summary>
        public UserStatus Status { get; set; } = UserStatus.Unknown;
    }

    public class Game
    {
        public string id;
        public string title;
    }

    public class Category
    {
        public string id;
        public string name;
    }

    /// <summary>
    /// One page of a list reply.
    /// </summary>
    public class ListObject<T>
    {
        public IList<T> list;
        public bool has_more;
        public int page;
    }
}
