/*
 * JSON shapes for a video integration: provider type, server URL and credentials, and the stream
 * profiles for each camera. JsonPropertyName fixes the camelCase names, so renaming a C# property
 * keeps the wire format, but changing an attribute string changes it.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace quadavan.ServiceCore.Shared;

public class VideoIntegrationConfig
{
    [JsonPropertyName("providerType")]
    public string ProviderType { get; set; }

    [JsonPropertyName("serverUrl")]
    public string ServerUrl { get; set; }

    [JsonPropertyName("username")]
    public string Username { get; set; }

    [JsonPropertyName("password")]
    public string Password { get; set; }
}

public class VideoCameraConfig
{
    /// <summary>
    /// Streams starts as an empty list, so a JSON document without a streams property leaves it
    /// empty rather than null.
    /// </summary>
    [JsonPropertyName("streams")]
    public List<VideoCameraStreamProfile> Streams { get; set; } = new List<VideoCameraStreamProfile>();
}

public class VideoCameraStreamProfile
{
    [JsonPropertyName("streamReferenceId")]
    public string StreamReferenceId { get; set; }

    /// <summary>Human-readable stream label (e.g. "Main", "Sub") for UI dropdown.</summary>
    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; }

    [JsonPropertyName("resolution")]
    public string Resolution { get; set; }

    [JsonPropertyName("fps")]
    public double Fps { get; set; }

    /// <summary>
    /// LiveDefault and DefaultPlayback are set on each stream, and nothing here limits either flag
    /// to one stream.
    /// </summary>
    [JsonPropertyName("liveDefault")]
    public bool LiveDefault { get; set; }

    [JsonPropertyName("defaultPlayback")]
    public bool DefaultPlayback { get; set; }

    [JsonPropertyName("liveMode")] // Weblink, Snapshot
    public string LiveMode { get; set; }
}
