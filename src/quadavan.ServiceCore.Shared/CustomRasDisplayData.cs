/*
 * Wraps a single nullable Text string for a custom Ras display.
 */
namespace quadavan.ServiceCore.Shared
{
    public class CustomRasDisplayData
    {
        public string? Text { get; set; }
    }
}
