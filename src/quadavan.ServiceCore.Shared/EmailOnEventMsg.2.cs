namespace quadavan.ServiceCore.Shared;

/// <summary>
/// Message object to send an message to UM+ service for ManagerCalled/Low Battery checked.
/// </summary>
public class EmailOnEventMsg
{
    /// <summary>
    /// Tenant Id
    /// </summary>
    public int? TenantId { get; set; }

    /// <summary>
    /// The event triggered user's region Id, only for UMSE.
    /// </summary>
    public int? RegionId { get; set; }

    /// <summary>
    /// The message of the event.
    /// </summary>
    public string? EventDescription { get; set; }

    /// <summary>
    /// The time when the event is reported.
    /// </summary>
    public DateTime OccurredTime { get; set; }

    /// <summary>
    /// extra info for App Controller Device
    /// </summary>
    public string? ExtraInfo { get; set; }
}
