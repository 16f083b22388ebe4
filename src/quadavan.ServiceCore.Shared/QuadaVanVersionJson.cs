/*
 * Holds a single version string in the QuadaVanVersion property.
 */
namespace quadavan.ServiceCore.Shared;

public class QuadaVanVersionJson
{
    public string QuadaVanVersion { get; set; }
}
