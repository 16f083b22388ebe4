/*
 * An audit record of a change made by an operator to a device. It holds the action kind, optional
 * region, site, tenant and controller ids, and field-level old and new values as text, plus
 * free-text response, extra and other details.
 */
namespace quadavan.ServiceCore.Shared;

public class UmsAuditInfo
{        
    public int OperatorId { get; set; }
    public string EventUid { get; set; }        
    public string DeviceName { get; set; }
    public int? RegionId { get; set; }
    public int? SiteId { get; set; }
    public int? TenantId { get; set; }
    public int? ControllerId { get; set; }
    public DeviceType DeviceType { get; set; }        
    public DbActionType DbActionType { get; set; }
    public IList<ChangeLog> ChangeLogs { get; set; }
    public string ExtraInfo { get; set; }
    /// <summary>
    /// The property name is spelled ReponseText as it stands, and any serialised or bound name
    /// follows that spelling.
    /// </summary>
    public string ReponseText { get; set; }
    public string OtherInfo { get; set; }
}

public class ChangeLog
{
    public string Field { get; set; }
    public string Old { get; set; }
    public string New { get; set; }
}
