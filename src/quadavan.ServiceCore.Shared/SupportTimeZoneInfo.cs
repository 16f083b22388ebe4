/*
 * A time zone with an id and display name; the Info subclass adds a TzInfoId string.
 */
namespace quadavan.ServiceCore.Shared;

public class SupportTimeZoneDto
{
    public int Id { get; set; }
    public string DisplayName { get; set; }
}

public class SupportTimeZoneInfo : SupportTimeZoneDto
{
    public string TzInfoId { get; set; }
}
