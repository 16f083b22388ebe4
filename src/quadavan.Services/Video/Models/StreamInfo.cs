namespace quadavan.Services.Video.Models;

/// <summary>
/// Returned by GetStreamInfoAsync on both IVideoService and IVideoIntegration; holds what a client
/// needs to open the stream.
/// </summary>
public class StreamInfo
{
    public string Provider { get; set; }

    /// <summary>Base URL of the signaling service</summary>
    public string SignalingBaseUrl { get; set; }

    /// <summary>Bearer token for the stream connection</summary>
    public string BearerToken { get; set; }

    /// <summary>Live stream UID (High quality)</summary>
    public string LiveStreamId { get; set; }

    /// <summary>Low quality stream UID (if configured)</summary>
    public string LowQualityStreamId { get; set; }

    /// <summary>Playback stream UID</summary>
    public string PlaybackStreamId { get; set; }

    public string DeviceId { get; set; }

    public DateTime ExpiresAt { get; set; }
}
