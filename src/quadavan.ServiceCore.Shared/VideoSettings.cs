/*
 * Holds one setting: the API gateway URL, as a string.
 */
namespace quadavan.ServiceCore.Shared;

public class VideoSettings
{
    public string ApiGatewayUrl { get; set; }
}
