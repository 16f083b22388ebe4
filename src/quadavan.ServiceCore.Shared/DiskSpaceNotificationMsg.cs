/*
 * Message data carrying an optional tenant id and a resource text for disk-space notifications.
 */
namespace quadavan.ServiceCore.Shared;

public class DiskSpaceNotificationMsg
{
    public int? TenantId { get; set; }
    public string? ResourceTextMessage { get; set; }
}
