// Stand-in for the Google.Apis.YouTube.v3.Data resource classes: the fields that the YouTube Live
// plug-in reads and sends, named as in the API's JSON.
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Google.Apis.YouTube.v3.Data
{
    /// <summary>
    /// Only items is kept. The library's list responses also carry nextPageToken, pageInfo, etag
    /// and kind, so nothing here lets a caller find or ask for a later page of results.
    /// </summary>
    public class LiveBroadcastListResponse { [JsonProperty("items")] public IList<LiveBroadcast> Items { get; set; } }
    public class LiveStreamListResponse { [JsonProperty("items")] public IList<LiveStream> Items { get; set; } }
    public class VideoListResponse { [JsonProperty("items")] public IList<Video> Items { get; set; } }
    public class VideoCategoryListResponse { [JsonProperty("items")] public IList<VideoCategory> Items { get; set; } }

    public class LiveBroadcast
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("snippet")] public LiveBroadcastSnippet Snippet { get; set; }
        [JsonProperty("status")] public LiveBroadcastStatus Status { get; set; }
        [JsonProperty("contentDetails")] public LiveBroadcastContentDetails ContentDetails { get; set; }
    }

    public class LiveBroadcastSnippet
    {
        [JsonProperty("title")] public string Title { get; set; }
        [JsonProperty("description")] public string Description { get; set; }
        [JsonProperty("publishedAt")] public string PublishedAtRaw { get; set; }
        [JsonProperty("scheduledStartTime")] public string ScheduledStartTimeRaw { get; set; }
        [JsonProperty("scheduledEndTime")] public string ScheduledEndTimeRaw { get; set; }
    }

    public class LiveBroadcastStatus
    {
        [JsonProperty("lifeCycleStatus")] public string LifeCycleStatus { get; set; }
        [JsonProperty("privacyStatus")] public string PrivacyStatus { get; set; }
    }

    public class LiveBroadcastContentDetails
    {
        [JsonProperty("boundStreamId")] public string BoundStreamId { get; set; }
        [JsonProperty("enableEmbed")] public bool? EnableEmbed { get; set; }
        [JsonProperty("enableDvr")] public bool? EnableDvr { get; set; }
        [JsonProperty("recordFromStart")] public bool? RecordFromStart { get; set; }
        [JsonProperty("enableLowLatency")] public bool? EnableLowLatency { get; set; }
        [JsonProperty("latencyPreference")] public string LatencyPreference { get; set; }
        [JsonProperty("projection")] public string Projection { get; set; }
        [JsonProperty("monitorStream")] public MonitorStreamInfo MonitorStream { get; set; }
        [JsonProperty("enableAutoStart")] public bool? EnableAutoStart { get; set; }
        [JsonProperty("enableAutoStop")] public bool? EnableAutoStop { get; set; }
        [JsonProperty("closedCaptionsType")] public string ClosedCaptionsType { get; set; }
    }

    public class MonitorStreamInfo
    {
        [JsonProperty("enableMonitorStream")] public bool? EnableMonitorStream { get; set; }
    }

    public class LiveStream
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("snippet")] public LiveStreamSnippet Snippet { get; set; }
        [JsonProperty("cdn")] public CdnSettings Cdn { get; set; }
    }

    public class LiveStreamSnippet
    {
        [JsonProperty("title")] public string Title { get; set; }
        [JsonProperty("publishedAt")] public string PublishedAtRaw { get; set; }
    }

    public class CdnSettings
    {
        [JsonProperty("ingestionType")] public string IngestionType { get; set; }
        [JsonProperty("resolution")] public string Resolution { get; set; }
        [JsonProperty("frameRate")] public string FrameRate { get; set; }
        [JsonProperty("ingestionInfo")] public IngestionInfo IngestionInfo { get; set; }
    }

    public class IngestionInfo
    {
        [JsonProperty("streamName")] public string StreamName { get; set; }
        [JsonProperty("ingestionAddress")] public string IngestionAddress { get; set; }
        [JsonProperty("backupIngestionAddress")] public string BackupIngestionAddress { get; set; }
    }

    public class Video
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("snippet")] public VideoSnippet Snippet { get; set; }
    }

    public class VideoSnippet
    {
        [JsonProperty("title")] public string Title { get; set; }
        [JsonProperty("description")] public string Description { get; set; }
        [JsonProperty("tags")] public IList<string> Tags { get; set; }
        [JsonProperty("categoryId")] public string CategoryId { get; set; }
    }

    public class VideoCategory
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("snippet")] public VideoCategorySnippet Snippet { get; set; }
    }

    public class VideoCategorySnippet
    {
        [JsonProperty("title")] public string Title { get; set; }
        [JsonProperty("assignable")] public bool? Assignable { get; set; }
    }
}
