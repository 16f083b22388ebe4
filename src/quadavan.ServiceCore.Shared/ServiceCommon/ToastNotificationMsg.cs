/*
 * Toast message resource text for one user within an optional tenant.
 */
namespace quadavan.ServiceCommon {
    public class ToastNotificationMsg {
        public long UserId { get; set; }
        public int? TenantId { get; set; }
        public string ResourceTextMessage { get; set; }
    }
}
