/*
 * Carries one device's EventCode status update, resource text and optional tenant.
 */
namespace quadavan.ServiceCore.Shared;

public class StatusUpdateMsg : IStatusInfo
{
    public string DeviceUid { get; set; }
    public EventCode EventCode { get; set; }
    public string ResourceText { get; set; }
    public int? TenantId { get; set; }
}
