/*
 * CommandAction aimed at one device uid, with issuing user, optional tenant and command text.
 */
namespace quadavan.ServiceCommon {
    public class DeviceCommandAction : CommandAction {
        public string DeviceUid { get; set; }
        public long UserId { get; set; }
        public int? TenantId { get; set; }
        public string CommandText { get; set; }
    }
}
