/*
 * A resource-text message aimed at one user, with an optional tenant.
 */
namespace quadavan.ServiceCore.Shared;

public class ToastNotificationMsg
{
    public long UserId { get; set; }
    public int? TenantId { get; set; }
    public string ResourceTextMessage { get; set; }
}
