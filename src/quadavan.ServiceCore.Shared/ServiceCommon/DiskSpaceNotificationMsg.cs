/*
 * Disk-space notification: optional tenant id and a message resource text.
 */
namespace quadavan.ServiceCommon {
    public class DiskSpaceNotificationMsg {
        public int? TenantId { get; set; }
        public string ResourceTextMessage { get; set; }
    }
}
