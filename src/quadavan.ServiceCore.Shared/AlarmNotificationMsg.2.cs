namespace quadavan.ServiceCore.Shared;

/// <summary>
/// Message for LordaVoUi alarm header notifications
/// </summary>
public class AlarmNotificationMsg
{
    /// <summary>
    /// Tenant ID (null for all tenants in single-tenant systems)
    /// </summary>
    public int? TenantId { get; set; }

    /// <summary>
    /// Alarm header color has changed (alarms added/removed/acknowledged)
    /// </summary>
    public bool HeaderChanged { get; set; }
}
