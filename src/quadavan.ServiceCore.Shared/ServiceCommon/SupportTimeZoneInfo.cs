/*
 * Adds TzInfoId, a string id, to the numeric time zone entry.
 */
namespace quadavan.ServiceCommon {
    public class SupportTimeZoneInfo : SupportTimeZoneDto {
        public string TzInfoId { get; set; }
    }
}
