/*
 * A time zone entry given as a numeric id and a display name.
 */
namespace quadavan.ServiceCommon {
    public class SupportTimeZoneDto {
        public int Id { get; set; }
        public string DisplayName { get; set; }
    }
}
