// Stand-in for the Google.Apis.YouTube.v3 client library (YouTubeService and its resources): the
// list, insert, update, bind and thumbnail calls that the YouTube Live plug-in makes, sent over
// HTTP to the API base address with the caller's bearer token.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using Google.Apis.Upload;
using Google.Apis.YouTube.v3.Data;
using Newtonsoft.Json;

namespace Google.Apis.Upload
{
    /// <summary>
    /// How an upload ended: its exception, or null when it went through.
    /// </summary>
    public interface IUploadProgress
    {
        /// <summary>
        /// The library's IUploadProgress also reports Status and BytesSent; this one carries only
        /// the exception, so a caller here can tell only whether the upload failed.
        /// </summary>
        Exception Exception { get; }
    }
}

namespace Google.Apis.YouTube.v3
{
    /// <summary>
    /// The library builds the service from an initializer holding a credential, and a
    /// UserCredential refreshes an expired token by itself. Here AccessToken is sent as given on
    /// every call and is never refreshed, so after a 401 the caller must set a new token.
    /// </summary>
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
            Thumbnails = new ThumbnailsResource(this);
        }

        public string BaseUri { get; }
        public string AccessToken { get; set; }

        public LiveBroadcastsResource LiveBroadcasts { get; }
        public LiveStreamsResource LiveStreams { get; }
        public VideosResource Videos { get; }
        public VideoCategoriesResource VideoCategories { get; }
        public ThumbnailsResource Thumbnails { get; }

        internal T Send<T>(HttpMethod method, string resource, IDictionary<string, string> query, HttpContent content = null)
        {
            var q = HttpUtility.ParseQueryString("");
            foreach (var kv in query)
                if (kv.Value != null) q[kv.Key] = kv.Value;
            var request = new HttpRequestMessage(method, BaseUri + resource + "?" + q) { Content = content };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
            var response = http.SendAsync(request).Result;
            var body = response.Content.ReadAsStringAsync().Result;
            // A failing status throws HttpRequestException holding the resource, the status code
            // and the raw body, where the library throws Google.GoogleApiException with the parsed
            // error.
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
            // Unlike the library's list requests, this one has no PageToken, so each list call
            // returns only the first page.
            var query = new Dictionary<string, string> { { "part", Part }, { "id", Id }, { "maxResults", MaxResults?.ToString() } };
            AddQuery(query);
            return service.Send<T>(HttpMethod.Get, resource, query);
        }
    }

    /// <summary>
    /// A call that sends a resource (or none) as JSON: the parts and the filters that are set go
    /// into the query.
    /// </summary>
    public abstract class BodyRequestBase<T>
    {
        readonly YouTubeService service;
        readonly HttpMethod method;
        readonly string resource;
        readonly T body;

        protected BodyRequestBase(YouTubeService service, HttpMethod method, string resource, T body, string part)
        {
            this.service = service;
            this.method = method;
            this.resource = resource;
            this.body = body;
            Part = part;
        }

        public string Part { get; set; }

        protected virtual void AddQuery(IDictionary<string, string> query) { }

        public T Execute()
        {
            var query = new Dictionary<string, string> { { "part", Part } };
            AddQuery(query);
            var json = JsonConvert.SerializeObject(body, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            return service.Send<T>(method, resource, query, new StringContent(json, System.Text.Encoding.UTF8, "application/json"));
        }
    }

    public class LiveBroadcastsResource
    {
        readonly YouTubeService service;
        internal LiveBroadcastsResource(YouTubeService service) { this.service = service; }

        public ListRequest List(string part) => new ListRequest(service, part);
        public InsertRequest Insert(LiveBroadcast body, string part) => new InsertRequest(service, body, part);
        public UpdateRequest Update(LiveBroadcast body, string part) => new UpdateRequest(service, body, part);
        public BindRequest Bind(string id, string part) => new BindRequest(service, id, part);

        public class InsertRequest : BodyRequestBase<LiveBroadcast>
        {
            internal InsertRequest(YouTubeService service, LiveBroadcast body, string part) : base(service, HttpMethod.Post, "liveBroadcasts", body, part) { }
        }

        public class UpdateRequest : BodyRequestBase<LiveBroadcast>
        {
            internal UpdateRequest(YouTubeService service, LiveBroadcast body, string part) : base(service, HttpMethod.Put, "liveBroadcasts", body, part) { }
        }

        public class BindRequest : BodyRequestBase<LiveBroadcast>
        {
            readonly string id;
            internal BindRequest(YouTubeService service, string id, string part) : base(service, HttpMethod.Post, "liveBroadcasts/bind", null, part) { this.id = id; }

            public string StreamId { get; set; }

            protected override void AddQuery(IDictionary<string, string> query)
            {
                query["id"] = id;
                query["streamId"] = StreamId;
            }
        }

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
        public InsertRequest Insert(LiveStream body, string part) => new InsertRequest(service, body, part);

        public class ListRequest : ListRequestBase<LiveStreamListResponse>
        {
            internal ListRequest(YouTubeService service, string part) : base(service, "liveStreams", part) { }
        }

        public class InsertRequest : BodyRequestBase<LiveStream>
        {
            internal InsertRequest(YouTubeService service, LiveStream body, string part) : base(service, HttpMethod.Post, "liveStreams", body, part) { }
        }
    }

    public class VideosResource
    {
        readonly YouTubeService service;
        internal VideosResource(YouTubeService service) { this.service = service; }

        public ListRequest List(string part) => new ListRequest(service, part);
        public UpdateRequest Update(Video body, string part) => new UpdateRequest(service, body, part);

        public class ListRequest : ListRequestBase<VideoListResponse>
        {
            internal ListRequest(YouTubeService service, string part) : base(service, "videos", part) { }
        }

        public class UpdateRequest : BodyRequestBase<Video>
        {
            internal UpdateRequest(YouTubeService service, Video body, string part) : base(service, HttpMethod.Put, "videos", body, part) { }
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

    public class ThumbnailsResource
    {
        readonly YouTubeService service;
        internal ThumbnailsResource(YouTubeService service) { this.service = service; }

        public SetMediaUpload Set(string videoId, Stream stream, string contentType) => new SetMediaUpload(service, videoId, stream, contentType);

        /// <summary>
        /// Sends the image as the request body; a failure comes back in the progress, as the
        /// library's uploads report it.
        /// </summary>
        public class SetMediaUpload : IUploadProgress
        {
            readonly YouTubeService service;
            readonly string videoId, contentType;
            readonly Stream stream;

            internal SetMediaUpload(YouTubeService service, string videoId, Stream stream, string contentType)
            {
                this.service = service;
                this.videoId = videoId;
                this.stream = stream;
                this.contentType = contentType;
            }

            public Exception Exception { get; private set; }

            public IUploadProgress Upload()
            {
                var content = new StreamContent(stream);
                content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
                // The image goes in one plain POST to the API base address. The library instead
                // sends thumbnails through its separate upload endpoint as a media upload.
                try { service.Send<object>(HttpMethod.Post, "thumbnails/set", new Dictionary<string, string> { { "videoId", videoId } }, content); }
                catch (Exception ex) { Exception = ex; }
                return this;
            }
        }
    }
}
