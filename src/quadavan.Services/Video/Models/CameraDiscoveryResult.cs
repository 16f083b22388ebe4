/*
 * Describes a camera found by discovery; its stream profile list starts empty, not null.
 */
namespace quadavan.Services.Video.Models;

public class CameraDiscoveryResult
{
    public string Id { get; set; }
    public string Name { get; set; }
    public List<CameraStreamProfile> Streams { get; set; } = new List<CameraStreamProfile>();
}
