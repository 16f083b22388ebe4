/*
 * Event payloads: EventCosInfo carries one event in full, from occurrence and processing times
 * through device, user and location ids to alarm and output flags, while EventMsg and
 * NotificationMsg carry event info as a string along with a received time or a resource string.
 */
using System;
using quadavan.ServiceCore.Shared;

namespace quadavan.ServiceCore.Messages;
public class EventCosInfo
{
    public DateTime OccurredTime { get; set; }
    public EventCode EventCode { get; set; }

    public string DeviceUid { get; set; }
    public string? ParentUid { get; set; }


    /// <summary>
    /// User number, card holder and operator ids are each nullable, so an event may carry any, all
    /// or none of them.
    /// </summary>
    public int? UserNumber { get; set; }

    public int? CardHolderId { get; set; }
    public long? OperatorId { get; set; }

    public int? TenantId { get; set; }
    public int? RegionId { get; set; }
    public int? SiteId { get; set; }
    public int? ControllerId { get; set; }


    public string DeviceName { get; set; }
    public int? DeviceAddress { get; set; }

    public EventInfoData EventInfoData { get; set; }

    public int CosType { get; set; }

    public int? Incident { get; set; }
    public int Priority { get; set; }
    public bool OutputToApi { get; set; }

    public bool EmailOnEvent { get; set; }

    public bool PriorityAlarmOverlay { get; set; }

    public bool PersistentAlarm { get; set; }
    public string EventDescription { get; set; }

    public int? EntityId { get; set; }
    public string TimezoneId { get; set; }
    public DateTime ProcessedTime { get; set; }

    public bool IsServiceMode { get; set; }
    public bool IsRecalled { get; set; }
}

public class EventMsg
{
    public DateTime ReceivedTime { get; set; }

    /// <summary>
    /// A plain string, so the receiver must parse it, and this class fixes no format for it.
    /// </summary>
    public string EventInfo { get; set; }
}

public class NotificationMsg
{
    public string ResourceString { get; set; }
    public string EventInfo { get; set; }
}
