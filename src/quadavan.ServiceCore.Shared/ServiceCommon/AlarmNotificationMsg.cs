/*
 * Notification carrying an optional tenant id and a header-changed flag.
 */
namespace quadavan.ServiceCommon {
    public class AlarmNotificationMsg {
        public int? TenantId { get; set; }
        public bool HeaderChanged { get; set; }
    }
}
