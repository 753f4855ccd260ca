using System.Linq;
using Google.Apis.YouTube.v3.Data;

namespace YouTubeLive.Api
{
    /// <summary>
    /// A broadcast with what the dialog shows of it that lives elsewhere: the tags and category of
    /// its video, and the ingestion type of its bound stream.
    /// </summary>
    public class BroadcastObject
    {
        public BroadcastObject(LiveBroadcast broadcast, YouTubeClient client)
        {
            Broadcast = broadcast;

            var video = client.GetVideo(broadcast.Id);
            Tags = video?.Snippet?.Tags == null ? "" : string.Join(",", video.Snippet.Tags);
            Category = video?.Snippet?.CategoryId;

            var streamId = broadcast.ContentDetails?.BoundStreamId;
            var stream = string.IsNullOrEmpty(streamId) ? null : client.GetLiveStreams(new[] { streamId })?.FirstOrDefault();
            // A broadcast without a bound stream has no ingestion yet; rtmp is the default.
            IngestionType = stream?.Cdn?.IngestionType ?? "rtmp";
        }

        public LiveBroadcast Broadcast { get; }

        /// <summary>
        /// Comma-separated.
        /// </summary>
        public string Tags { get; }

        /// <summary>
        /// The category id.
        /// </summary>
        public string Category { get; }

        public string IngestionType { get; }
    }
}
