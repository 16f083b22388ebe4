/*
 * Pairs an event code used as a status filter with its resource text.
 */
namespace quadavan.ServiceCommon {
    public class StatusFiltersInfo {
        public EventCode StatusFilter { get; set; }
        public string ResourceText { get; set; }
    }
}
