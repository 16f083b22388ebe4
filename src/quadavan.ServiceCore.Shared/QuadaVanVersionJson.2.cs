/*
 * Wraps a single version string under the QuadaVanVersion property for JSON.
 */
namespace quadavan.ServiceCore.Shared;

public class QuadaVanVersionJson
{
    public string QuadaVanVersion { get; set; }
}
