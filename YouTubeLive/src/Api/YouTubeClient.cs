/*
 * Thin synchronous wrapper over a YouTubeService: each method builds one Data API request, runs it
 * right away and returns the response or its items, so errors from the request reach the caller.
 * Broadcast requests share one part list. Single-item lookups return the first item, or null when
 * the response has no items. List calls hand back Items as the response gives them. The access
 * token is set on Service from outside, so one client can be reused as tokens are renewed.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Google.Apis.YouTube.v3;
using Google.Apis.YouTube.v3.Data;

namespace YouTubeLive.Api
{
    /// <summary>
    /// The YouTube Data API calls that the plug-in makes, on the signed-in channel.
    /// </summary>
    public class YouTubeClient
    {
        /// <summary>
        /// Broadcast list, insert, update and bind all request these parts, so every broadcast
        /// returned carries its id, snippet, status and content details.
        /// </summary>
        const string BroadcastParts = "id,snippet,status,contentDetails";

        public YouTubeClient(YouTubeService service)
        {
            Service = service;
        }

        /// <summary>
        /// Exposed so the owner can put a fresh access token on the service before calls.
        /// </summary>
        public YouTubeService Service { get; }

        /// <summary>
        /// The channel's persistent (default) broadcast, or null.
        /// </summary>
        public LiveBroadcast GetDefaultLiveBroadcast()
        {
            var request = Service.LiveBroadcasts.List(BroadcastParts);
            request.BroadcastType = LiveBroadcastsResource.ListRequest.BroadcastTypeEnum.Persistent;
            request.Mine = true;
            return request.Execute().Items?.FirstOrDefault();
        }

        /// <summary>
        /// Only one page is read: at most 50 broadcasts, and no page token is followed.
        /// </summary>
        public IEnumerable<LiveBroadcast> GetLiveBroadcasts(LiveBroadcastsResource.ListRequest.BroadcastStatusEnum status)
        {
            var request = Service.LiveBroadcasts.List(BroadcastParts);
            request.BroadcastStatus = status;
            request.MaxResults = 50;
            return request.Execute().Items;
        }

        public LiveBroadcast GetLiveBroadcast(string id)
        {
            var request = Service.LiveBroadcasts.List(BroadcastParts);
            request.Id = id;
            return request.Execute().Items?.FirstOrDefault();
        }

        public LiveBroadcast InsertLiveBroadcast(LiveBroadcast broadcast) => Service.LiveBroadcasts.Insert(broadcast, BroadcastParts).Execute();

        public LiveBroadcast UpdateLiveBroadcast(LiveBroadcast broadcast) => Service.LiveBroadcasts.Update(broadcast, BroadcastParts).Execute();

        public LiveBroadcast BindLiveBroadcast(string id, string streamId)
        {
            var request = Service.LiveBroadcasts.Bind(id, BroadcastParts);
            request.StreamId = streamId;
            return request.Execute();
        }

        /// <summary>
        /// A stream of any resolution and frame rate.
        /// </summary>
        public LiveStream InsertLiveStream(string title, string ingestionType) => Service.LiveStreams.Insert(new LiveStream
        {
            Snippet = new LiveStreamSnippet { Title = title },
            Cdn = new CdnSettings { IngestionType = ingestionType, Resolution = "variable", FrameRate = "variable" },
        }, "snippet,cdn").Execute();

        public IEnumerable<LiveStream> GetLiveStreams(string[] ids)
        {
            var request = Service.LiveStreams.List("id,snippet,cdn");
            // All ids go into one request as a comma list, e.g. {"a","b"} becomes "a,b".
            request.Id = string.Join(",", ids);
            return request.Execute().Items;
        }

        /// <summary>
        /// The video behind a broadcast (same id), or null.
        /// </summary>
        public Video GetVideo(string id)
        {
            // Only the snippet is requested, which is the part UpdateVideo writes back.
            var request = Service.Videos.List("snippet");
            request.Id = id;
            return request.Execute().Items?.FirstOrDefault();
        }

        /// <summary>
        /// Replaces the video's snippet: title, description, tags and category.
        /// </summary>
        public Video UpdateVideo(Video video) => Service.Videos.Update(video, "snippet").Execute();

        public void SetThumbnail(string videoId, string file)
        {
            using (var stream = File.OpenRead(file))
            {
                // Upload reports a failure in its progress instead of throwing, so it is rethrown
                // here; the file stays open until the upload has finished.
                var progress = Service.Thumbnails.Set(videoId, stream, "application/octet-stream").Upload();
                if (progress.Exception != null)
                    throw progress.Exception;
            }
        }

        /// <summary>
        /// The categories a video can be given, title to id.
        /// </summary>
        public IDictionary<string, string> GetVideoCategories(string regionCode)
        {
            var request = Service.VideoCategories.List("snippet");
            request.RegionCode = regionCode;
            // Categories not marked assignable, or with no flag, are left out. Grouping by title
            // keeps the first id of any repeated title, since ToDictionary would throw on a
            // duplicate key.
            return request.Execute().Items
                .Where(c => c.Snippet.Assignable ?? false)
                .GroupBy(c => c.Snippet.Title)
                .ToDictionary(g => g.Key, g => g.First().Id);
        }
    }
}
