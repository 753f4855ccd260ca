// Stand-in for the Google.Apis.YouTube.v3 client library (YouTubeService and its resources): the
// list calls that the YouTube Live plug-in makes, sent over HTTP to the API base address with the
// caller's bearer token.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using Google.Apis.YouTube.v3.Data;
using Newtonsoft.Json;

namespace Google.Apis.YouTube.v3
{
    public class YouTubeService
    {
        static readonly HttpClient http = new HttpClient();

        /// <param name="baseUri">e.g. https://www.googleapis.com/youtube/v3/</param>
        public YouTubeService(string baseUri, string accessToken)
        {
            BaseUri = baseUri.EndsWith("/") ? baseUri : baseUri + "/";
            AccessToken = accessToken;
            LiveBroadcasts = new LiveBroadcastsResource(this);
            LiveStreams = new LiveStreamsResource(this);
            Videos = new VideosResource(this);
            VideoCategories = new VideoCategoriesResource(this);
        }

        public string BaseUri { get; }
        public string AccessToken { get; set; }

        public LiveBroadcastsResource LiveBroadcasts { get; }
        public LiveStreamsResource LiveStreams { get; }
        public VideosResource Videos { get; }
        public VideoCategoriesResource VideoCategories { get; }

        internal T Get<T>(string resource, IDictionary<string, string> query)
        {
            var q = HttpUtility.ParseQueryString("");
            foreach (var kv in query)
                if (kv.Value != null) q[kv.Key] = kv.Value;
            var request = new HttpRequestMessage(HttpMethod.Get, BaseUri + resource + "?" + q);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
            var response = http.SendAsync(request).Result;
            var body = response.Content.ReadAsStringAsync().Result;
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"{resource}: {(int)response.StatusCode} {body}");
            return JsonConvert.DeserializeObject<T>(body);
        }
    }

    /// <summary>
    /// A list call: the parts and the filters that are set go into the query.
    /// </summary>
    public abstract class ListRequestBase<T>
    {
        readonly YouTubeService service;
        readonly string resource;

        protected ListRequestBase(YouTubeService service, string resource, string part)
        {
            this.service = service;
            this.resource = resource;
            Part = part;
        }

        public string Part { get; set; }
        public string Id { get; set; }
        public long? MaxResults { get; set; }

        protected virtual void AddQuery(IDictionary<string, string> query) { }

        public T Execute()
        {
            var query = new Dictionary<string, string> { { "part", Part }, { "id", Id }, { "maxResults", MaxResults?.ToString() } };
            AddQuery(query);
            return service.Get<T>(resource, query);
        }
    }

    public class LiveBroadcastsResource
    {
        readonly YouTubeService service;
        internal LiveBroadcastsResource(YouTubeService service) { this.service = service; }

        public ListRequest List(string part) => new ListRequest(service, part);

        public class ListRequest : ListRequestBase<LiveBroadcastListResponse>
        {
            internal ListRequest(YouTubeService service, string part) : base(service, "liveBroadcasts", part) { }

            public enum BroadcastStatusEnum { All, Active, Completed, Upcoming }
            public enum BroadcastTypeEnum { All, Event, Persistent }

            public BroadcastStatusEnum? BroadcastStatus { get; set; }
            public BroadcastTypeEnum? BroadcastType { get; set; }
            public bool? Mine { get; set; }

            protected override void AddQuery(IDictionary<string, string> query)
            {
                query["broadcastStatus"] = BroadcastStatus?.ToString().ToLowerInvariant();
                query["broadcastType"] = BroadcastType?.ToString().ToLowerInvariant();
                query["mine"] = Mine?.ToString().ToLowerInvariant();
            }
        }
    }

    public class LiveStreamsResource
    {
        readonly YouTubeService service;
        internal LiveStreamsResource(YouTubeService service) { this.service = service; }

        public ListRequest List(string part) => new ListRequest(service, part);

        public class ListRequest : ListRequestBase<LiveStreamListResponse>
        {
            internal ListRequest(YouTubeService service, string part) : base(service, "liveStreams", part) { }
        }
    }

    public class VideosResource
    {
        readonly YouTubeService service;
        internal VideosResource(YouTubeService service) { this.service = service; }

        public ListRequest List(string part) => new ListRequest(service, part);

        public class ListRequest : ListRequestBase<VideoListResponse>
        {
            internal ListRequest(YouTubeService service, string part) : base(service, "videos", part) { }
        }
    }

    public class VideoCategoriesResource
    {
        readonly YouTubeService service;
        internal VideoCategoriesResource(YouTubeService service) { this.service = service; }

        public ListRequest List(string part) => new ListRequest(service, part);

        public class ListRequest : ListRequestBase<VideoCategoryListResponse>
        {
            internal ListRequest(YouTubeService service, string part) : base(service, "videoCategories", part) { }

            public string RegionCode { get; set; }

            protected override void AddQuery(IDictionary<string, string> query)
            {
                query["regionCode"] = RegionCode;
            }
        }
    }
}
