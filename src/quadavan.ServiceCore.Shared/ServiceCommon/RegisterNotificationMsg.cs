/*
 * Device uid list and optional notify interval, tagged with a user id and an optional tenant.
 */
namespace quadavan.ServiceCommon {
    public class RegisterNotificationMsg : StatusInfoRegisterDto {
        public long UserId { get; set; }
        public int? TenantId { get; set; }
    }
}
