/*
 * Plain data types for alarm messages: AlarmInfoMsg describes one alarm with its tenant, region
 * and site ids, event code, priority, cameras and state, ResetAlarmData groups action events with
 * ResetEventData entries, and AcknowledgeAlarmMsg ties a user to an alarm uid and response text.
 */
using System;
using System.Collections.Generic;
using quadavan.ServiceCore.Shared;

namespace quadavan.ServiceCore.Messages;

public class ResetEventData
{
    public EventCode EventCode { get; set; }
    public int Priority { get; set; }
    public int Index { get; set; }
    /// <summary>
    /// Each entry lists its own reset event codes, apart from the event code it belongs to.
    /// </summary>
    public IList<EventCode> ResetEvents { get; set; }
}


public class ResetAlarmData
{
    public IList<EventCode> ActionEvents { get; set; }
    public IList<ResetEventData> ResetEventList { get; set; }
}

public class AcknowledgeAlarmMsg
{
    public long UserId { get; set; }
    public string? AlarmUid { get; set; }

    public string ResponseText { get; set; }
}

public class AlarmInfoMsg
{
    /// <summary>
    /// Tenant, region and site ids are nullable, so a message may leave any level of location
    /// unset.
    /// </summary>
    public int? TenantId { get; set; }

    public int? RegionId { get; set; }

    public int? SiteId { get; set; }


    public string? AlarmUid { get; set; }


    public string AlarmDescription { get; set; }

    public EventCode EventCode { get; set; }

    public int Priority { get; set; }
    public int Incident { get; set; }

    public int Index { get; set; }

    public DateTime? DeviceTime { get; set; }


    public bool AlarmEvent { get; set; }

    public bool PriorityAlarmOverlay { get; set; }

    public bool PersistentAlarm { get; set; }

    public int? Camera1 { get; set; }

    public int? Camera2 { get; set; }

    public AlarmState AlarmState { get; set; }

    public DateTime CreationTime { get; set; }

    /// <summary>
    /// This list is separate from ResetAlarmData below, and nothing in these classes keeps the two
    /// in step.
    /// </summary>
    public IList<EventCode> ResetEvents { get; set; }

    public ResetAlarmData ResetAlarmData { get; set; }
}
