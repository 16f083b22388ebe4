/*
 * Describes one stream a camera offers, with flags for the default live and playback profiles.
 */
namespace quadavan.Services.Video.Models;

public class CameraStreamProfile
{
    public string StreamReferenceId { get; set; }

    public string DisplayName { get; set; }

    public string Resolution { get; set; }

    /// <summary>
    /// A double, so fractional frame rates can be stored.
    /// </summary>
    public double Fps { get; set; }

    public bool LiveDefault { get; set; }

    public bool DefaultPlayback { get; set; }

    public string LiveMode { get; set; }
}
