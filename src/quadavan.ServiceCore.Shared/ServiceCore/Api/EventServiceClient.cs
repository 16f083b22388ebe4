/*
 * Builds event, status and audit messages and hands them to the transport methods inherited from
 * CommonServiceClient. Most methods wrap a payload in an IpcMsg tagged with an IpcEvents id,
 * serialize it to JSON and publish it with a priority byte to "event.{workerId}.cos" or
 * "status.{workerId}.request". Event details are serialized twice: the EventCosInfo becomes a JSON
 * string stored in EventMsg.EventInfo, and then the whole IpcMsg is serialized around it. The
 * operator and audit methods all go through AddSpacesAndPostMessageAsync with AuditLog priority.
 * One RaiseCosEventAsync overload waits for a reply; the methods keep no shared state and can be
 * called in any order.
 */
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace quadavan.ServiceCore.Api;

public class EventServiceClient : CommonServiceClient
{
    public static async Task<bool> RaiseEventAsync(EventCosInfo eventCosInfo, byte? priority = 90, int workerId = 0)
    {
        // The EventCosInfo is turned into a JSON string first, so in the outer message EventInfo
        // is an escaped string and not a nested object.
        IpcMsg<EventMsg> eventMsg = new IpcMsg<EventMsg>((int)IpcEvents.IED_EVENT_CALLED_MSG)
        {
            Body = new EventMsg
            {
                ReceivedTime = DateTime.UtcNow,
                EventInfo = JsonSerializer.Serialize(eventCosInfo)
            }
        };

        string eventMessageStr = JsonSerializer.Serialize(eventMsg);

        // The address comes from workerId, so workerId 3 publishes to "event.3.cos". A null
        // priority is passed through unchanged; the default is 90.
        return await PublishPersistMessageAsync($"event.{workerId}.cos", eventMessageStr, priority);
    }

    // The older callers' form (waitForResponse): events are only published now, so it takes no reply.
    public static Task<bool> RaiseEventAsync(EventCosInfo eventCosInfo, bool waitForResponse) => RaiseEventAsync(eventCosInfo);

    /// <summary>
    /// Wraps a CommsMsg under the code-report event id instead of the called-event id used for
    /// EventCosInfo.
    /// </summary>
    public static async Task<bool> RaiseCosEventAsync(CommsMsg commsMsg, int workerId = 0)
    {
        IpcMsg<EventMsg> eventMsg = new IpcMsg<EventMsg>((int)IpcEvents.IED_EVENT_CODE_REPORT_MSG)
        {
            Body = new EventMsg
            {
                ReceivedTime = DateTime.UtcNow,
                EventInfo = JsonSerializer.Serialize(commsMsg)
            }
        };

        string eventMessageStr = JsonSerializer.Serialize(eventMsg);

        // The message priority comes from the CommsMsg's own EventPriority and not from a
        // parameter.
        await PublishPersistMessageAsync($"event.{workerId}.cos", eventMessageStr, (byte)commsMsg.EventPriority);

        // The publish result is discarded, so true only means the call finished without throwing.
        return true;
    }

    /// <summary>
    /// This overload sends a request and waits for the reply on "lordavo.EventService", so it is
    /// the only event path here that reports a result.
    /// </summary>
    public static async Task<ErrorCode> RaiseCosEventAsync(EventCosInfo eventCosInfo, int workerId = 0)
    {
        IpcMsg<EventMsg> eventMsg = new IpcMsg<EventMsg>((int)IpcEvents.IED_EVENT_CALLED_MSG)
        {
            Body = new EventMsg
            {
                ReceivedTime = DateTime.UtcNow,
                EventInfo = JsonSerializer.Serialize(eventCosInfo)
            }
        };

        string requestStr = JsonSerializer.Serialize(eventMsg);

        string postReturnStr = await SendRequestMessageAsync("lordavo.EventService", requestStr);

        // A null or empty reply gives InvalidResponse. Otherwise only the header of the reply is
        // read, and its ReturnError is cast to ErrorCode.
        if (!string.IsNullOrEmpty(postReturnStr))
        {
            MsgHeader? header = JsonSerializer.Deserialize<MsgHeader>(postReturnStr);
            return (ErrorCode)header!.ReturnError;
        }

        return ErrorCode.InvalidResponse;
    }

    /// <summary>
    /// Audit path shared by the operator and audit methods. Every caller in this class passes only
    /// two arguments, so these messages always go to "event.0.cos".
    /// </summary>
    private static Task<bool> AddSpacesAndPostMessageAsync(string msg, RawEventPriority rawEventPriority, int workerId = 0)
    {
        var newStr = AddSpaces(msg);

        return PublishPersistMessageAsync($"event.{workerId}.cos", newStr, (byte)rawEventPriority);
    }

    /// <summary>
    /// Records an operator's control action as an audit-only event. The command's enum name is
    /// stored as text in ControllerInfo.
    /// </summary>
    public static Task<bool> RaiseOperatorActionEventAsync(long operatorId, ControlCommand controlCommand, string deviceUid,
         string? extraInfo = null)
    {
        var eventCosInfo = new EventCosInfo()
        {
            DeviceUid = deviceUid,
            OperatorId = operatorId,
            EventCode = EventCode.PerformAction,
            EventInfoData = new EventInfoData
            {
                ControllerInfo = controlCommand.ToString(),
                OtherInfo = extraInfo
            }
        };

        int controllerId = UidHelper.GetControllerId(deviceUid);
        // ControllerId is set only for a positive controller id; zero or a negative result leaves
        // the property at its default.
        if (controllerId > 0)
        {
            eventCosInfo.ControllerId = controllerId;
        }

        EventMsg eventMsg = new EventMsg
        {
            ReceivedTime = DateTime.UtcNow,
            EventInfo = JsonSerializer.Serialize(eventCosInfo)
        };

        return AddSpacesAndPostMessageAsync(JsonSerializer.Serialize(new IpcMsg<EventMsg>((int)IpcEvents.IED_EVENT_ONLY_AUDIT_MSG)
        {
            Body = eventMsg
        }), RawEventPriority.AuditLog);
    }

    /// <summary>
    /// Records a database change. The name argument goes into ParentUid and the DbActionType name
    /// goes into ControllerInfo.
    /// </summary>
    public static Task<bool> RaiseOperatorDbEventAsync(long operatorId, DbActionType dbActionType, string deviceUid,
        string name,
        int? controllerId,
     string? extraInfo = null)
    {
        var eventCosInfo = new EventCosInfo()
        {
            DeviceUid = deviceUid,
            ParentUid = name,
            OperatorId = operatorId,
            EventCode = EventCode.PerformDbChange,
            ControllerId = controllerId,
            EventInfoData = new EventInfoData()
        };

        eventCosInfo.EventInfoData.ControllerInfo = dbActionType.ToString();
        eventCosInfo.EventInfoData.OtherInfo = extraInfo;

        EventMsg eventMsg = new EventMsg
        {
            ReceivedTime = DateTime.UtcNow,
            EventInfo = JsonSerializer.Serialize(eventCosInfo)
        };

        return AddSpacesAndPostMessageAsync(JsonSerializer.Serialize(new IpcMsg<EventMsg>((int)IpcEvents.IED_EVENT_ONLY_AUDIT_MSG)
        {
            Body = eventMsg
        }), RawEventPriority.AuditLog);
    }

    /// <summary>
    /// Sends a caller-built EventCosInfo unchanged on the same audit path.
    /// </summary>
    public static Task<bool> RaiseOperatorDbEventAsync(EventCosInfo eventCosInfo)
    {
        EventMsg eventMsg = new EventMsg
        {
            ReceivedTime = DateTime.UtcNow,
            EventInfo = JsonSerializer.Serialize(eventCosInfo)
        };

        return AddSpacesAndPostMessageAsync(JsonSerializer.Serialize(new IpcMsg<EventMsg>((int)IpcEvents.IED_EVENT_ONLY_AUDIT_MSG)
        {
            Body = eventMsg
        }), RawEventPriority.AuditLog);
    }

    /// <summary>
    /// The DeviceUid is built from the operator id, so the event is attributed to the operator as a
    /// device and no real device uid is needed.
    /// </summary>
    public static Task<bool> RaiseOperatorEventAsync(EventCode eventCode, long operatorId, string? extraInfo = null, int? regionID = null)
    {
        var eventCosInfo = new EventCosInfo()
        {
            DeviceUid = UidHelper.BuildDeviceUid(DeviceType.Operator, 0, (int)operatorId),
            OperatorId = operatorId,
            EventCode = eventCode,
            RegionId = regionID,
            EventInfoData = new EventInfoData()
        };

        eventCosInfo.EventInfoData.OtherInfo = extraInfo;

        EventMsg eventMsg = new EventMsg
        {
            ReceivedTime = DateTime.UtcNow,
            EventInfo = JsonSerializer.Serialize(eventCosInfo)
        };

        return AddSpacesAndPostMessageAsync(JsonSerializer.Serialize(new IpcMsg<EventMsg>((int)IpcEvents.IED_EVENT_ONLY_AUDIT_MSG)
        {
            Body = eventMsg
        }), RawEventPriority.AuditLog);
    }

    /// <summary>
    /// The macro number is stored twice, as DeviceAddress and as text in AreaInfo.
    /// </summary>
    public static Task<bool> RaiseOperatorMacroEventAsync(long operatorId, int eventMacroNumber, string? extraInfo = null)
    {
        var eventCosInfo = new EventCosInfo()
        {
            DeviceUid = UidHelper.BuildDeviceUid(DeviceType.Operator, 0, (int)operatorId),
            OperatorId = operatorId,
            EventCode = EventCode.ActivatedMacroEvent,
            DeviceAddress = eventMacroNumber,
            EventInfoData = new EventInfoData()
        };

        eventCosInfo.EventInfoData.AreaInfo = eventMacroNumber.ToString();
        eventCosInfo.EventInfoData.OtherInfo = extraInfo;

        EventMsg eventMsg = new EventMsg
        {
            ReceivedTime = DateTime.UtcNow,
            EventInfo = JsonSerializer.Serialize(eventCosInfo)
        };

        return AddSpacesAndPostMessageAsync(JsonSerializer.Serialize(new IpcMsg<EventMsg>((int)IpcEvents.IED_EVENT_ONLY_AUDIT_MSG)
        {
            Body = eventMsg
        }), RawEventPriority.AuditLog);
    }


    /// <summary>
    /// Create a status control command, this command will force most of the devices to be online polled.
    /// </summary>
    public static async Task<bool> UpdateStatusAsync(string deviceUid, IList<int> eventCodes, int workerId = 0)
    {
        //Not the same as pushing an event, we don't need to wait for the result from the firmware side
        IpcMsg<StatusInfoMsg> message = new((int)IpcEvents.IED_ICS_INFO_UPDATE_MSG)
        {
            Body = new StatusInfoMsg
            {
                DeviceUid = deviceUid,
                EventCodes = eventCodes
            }
        };

        // Unlike events, status requests go to "status.{workerId}.request", always at
        // StatusChanged priority.
        return await PublishPersistMessageAsync($"status.{workerId}.request", JsonSerializer.Serialize(message), priority: (byte)RawEventPriority.StatusChanged);
    }

    /// <summary>
    /// Sends a caller-built StatusUpdateMsg unchanged under the V3 status event id.
    /// </summary>
    public static async Task<bool> UpdateStatusAsync(StatusUpdateMsg statusUpdateMsg, int workerId = 0)
    {
        var message = new IpcMsg<StatusUpdateMsg>((int)IpcEvents.IED_ICS_INFO_UPDATE_MSG_V3)
        {
            Body = statusUpdateMsg
        };

        return await PublishPersistMessageAsync($"status.{workerId}.request", JsonSerializer.Serialize(message), priority: (byte)RawEventPriority.StatusChanged);
    }

    /// <summary>
    /// Builds a full audit entry. DeviceName fills both DeviceName and ParentUid, and the response
    /// text goes into AreaInfo.
    /// </summary>
    public static Task<bool> RaiseAuditLogEventAsync(UmsAuditInfo auditInfo, ChangeLog changeLog)
    {
        var deviceName = auditInfo.DeviceName;

        var eventCosInfo = new EventCosInfo()
        {
            DeviceUid = auditInfo.EventUid,
            OperatorId = auditInfo.OperatorId,
            EventCode = auditInfo.DbActionType == DbActionType.Acknowledge ? EventCode.OperAckedAlarm : EventCode.PerformDbChange, //NOTE, better to figure out whether is add/del/Modify according to Uid decipher, but it is used for audit log only
            DeviceName = deviceName,
            ParentUid = deviceName,
            SiteId = auditInfo.SiteId,
            RegionId = auditInfo.RegionId,
            TenantId = auditInfo.TenantId,
            ControllerId = auditInfo.ControllerId,
            EventInfoData = new EventInfoData()
        };

        eventCosInfo.EventInfoData.ControllerInfo = auditInfo.DbActionType.ToString(); //this is "toolstrip" actions
        eventCosInfo.EventInfoData.DeviceInfo = auditInfo.ExtraInfo; //extra name
        eventCosInfo.EventInfoData.AreaInfo = auditInfo.ReponseText;

        System.Text.Json.JsonSerializerOptions options = new System.Text.Json.JsonSerializerOptions()
        {
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        // This test reads auditInfo.ChangeLogs, but the else branch serializes the separate
        // changeLog argument.
        if (auditInfo.ChangeLogs is null || auditInfo.ChangeLogs.Count == 0)
        {
            eventCosInfo.EventInfoData.OtherInfo = auditInfo.OtherInfo; //details
        }
        else
        {
            // The first Replace removes the literal two-character sequences \r\n left by JSON
            // escaping, so "a\r\nb" becomes "ab". The second Replace removes every remaining
            // backslash, including those that escape quotes.
            eventCosInfo.EventInfoData.OtherInfo = JsonSerializer.Serialize(changeLog, options).Replace("\\r\\n", "").Replace("\\", ""); //details in json
        }

        // The check comes after the details are built, but a null uid still returns false before
        // anything is published.
        if (eventCosInfo.DeviceUid is null)
        {
            return Task.FromResult(false);
        }

        EventMsg eventMsg = new EventMsg
        {
            ReceivedTime = DateTime.UtcNow,
            EventInfo = JsonSerializer.Serialize(eventCosInfo)
        };

        //NOTE don't expect to get any return message here
        return AddSpacesAndPostMessageAsync(JsonSerializer.Serialize(new IpcMsg<EventMsg>((int)IpcEvents.IED_EVENT_ONLY_AUDIT_MSG)
        {
            Body = eventMsg
        }), RawEventPriority.AuditLog);
    }

    /// <summary>
    /// Same as RaiseAuditLogEventAsync, except that the EventCode is always PerformDbChange, even
    /// for Acknowledge. AreaInfo is not set, and the whole auditInfo.ChangeLogs collection is
    /// serialized.
    /// </summary>
    public static Task<bool> RaiseSingleEntryAuditLogEventAsync(UmsAuditInfo auditInfo)
    {
        var deviceName = auditInfo.DeviceName;

        var eventCosInfo = new EventCosInfo()
        {
            DeviceUid = auditInfo.EventUid,
            OperatorId = auditInfo.OperatorId,
            EventCode = EventCode.PerformDbChange,
            DeviceName = deviceName,
            ParentUid = deviceName,
            SiteId = auditInfo.SiteId,
            RegionId = auditInfo.RegionId,
            TenantId = auditInfo.TenantId,
            ControllerId = auditInfo.ControllerId,
            EventInfoData = new EventInfoData()
        };

        eventCosInfo.EventInfoData.ControllerInfo = auditInfo.DbActionType.ToString(); //this is "toolstrip" actions
        eventCosInfo.EventInfoData.DeviceInfo = auditInfo.ExtraInfo; //extra name

        System.Text.Json.JsonSerializerOptions options = new System.Text.Json.JsonSerializerOptions()
        {
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        if (auditInfo.ChangeLogs is null || auditInfo.ChangeLogs.Count == 0)
        {
            eventCosInfo.EventInfoData.OtherInfo = auditInfo.OtherInfo; //details
        }
        else
        {
            // Same cleanup as the multi-entry method: literal \r\n sequences and all backslashes
            // are removed from the serialized list.
            eventCosInfo.EventInfoData.OtherInfo = JsonSerializer.Serialize(auditInfo.ChangeLogs, options).Replace("\\r\\n", "").Replace("\\", ""); //details in json
        }

        if (eventCosInfo.DeviceUid is null)
        {
            return Task.FromResult(false);
        }

        EventMsg eventMsg = new EventMsg
        {
            ReceivedTime = DateTime.UtcNow,
            EventInfo = JsonSerializer.Serialize(eventCosInfo)
        };

        //NOTE don't expect to get any return message here
        return AddSpacesAndPostMessageAsync(JsonSerializer.Serialize(new IpcMsg<EventMsg>((int)IpcEvents.IED_EVENT_ONLY_AUDIT_MSG)
        {
            Body = eventMsg
        }), RawEventPriority.AuditLog);
    }

    private static string AddSpaces(string src)
    {
        // Applies to the whole serialized message, commas inside string values included, so "a,b"
        // becomes "a, b".
        return src.Replace(",", ", ");
    }

    /// <summary>
    /// The body is the bare device uid string. It is sent on the event address, not the status
    /// address, but with StatusChanged priority.
    /// </summary>
    public static Task<bool> ClearDeviceCacheAsync(string deviceUid, int workerId = 0)
    {
        IpcMsg<string> message = new((int)IpcEvents.IED_EVENT_CLEAR_DEVICE_MSG)
        {
            Body = deviceUid
        };

        return PublishPersistMessageAsync($"event.{workerId}.cos", JsonSerializer.Serialize(message), priority: (byte)RawEventPriority.StatusChanged);
    }

    // This is depreciated, to mark the status as enrolling
    public static Task<bool> AddCosEventEnrollingMarkerAsync(int controllerId)
    {
        // Nothing is sent, controllerId is ignored, and the result is always true.
        return Task.FromResult(true); //NOTE: we don't need this anymore
    }

    /// <summary>
    /// Converts the enum priority to a byte and discards the bool result that RaiseEventAsync
    /// returns.
    /// </summary>
    public static async Task AddEventToQueue(EventCosInfo eventCosInfo, RawEventPriority rawEventPriority = RawEventPriority.StatusChanged, int workerId = 0)
    {
        await RaiseEventAsync(eventCosInfo, (byte)rawEventPriority, workerId);
    }

    /// <summary>
    /// Sends one message per event code, one after another. An empty list sends nothing, and the
    /// publish results are not checked.
    /// </summary>
    public static async Task AddMultiStatusChangedToQueue(string deviceUid, IList<EventCode> eventCodes, int workerId = 0)
    {
        // The controller id is computed once and stored even when it is zero, unlike in
        // RaiseOperatorActionEventAsync.
        int controllerId = UidHelper.GetControllerId(deviceUid);

        foreach (var eventCode in eventCodes)
        {
            // IsRecalled is set to true on every message, and each one goes out at
            // MultiStatusChanged priority.
            await RaiseEventAsync(new EventCosInfo()
            {
                ControllerId = controllerId,
                EventCode = eventCode,
                IsRecalled = true,
                DeviceUid = deviceUid
            }, (byte)RawEventPriority.MultiStatusChanged, workerId);
        }
    }

    /// <summary>
    /// Uses AddEventToQueue's defaults, so the event goes to worker 0 at StatusChanged priority
    /// with a controller-type uid built from controllerId.
    /// </summary>
    public static async Task UpdateControllerStatusEvent(int controllerId, EventCode eventCode)
    {
        await AddEventToQueue(new EventCosInfo()
        {
            DeviceUid = UidHelper.BuildDeviceUid(DeviceType.Controller, 0, controllerId),
            EventCode = eventCode,
            ControllerId = controllerId,
            EventInfoData = new EventInfoData()
        });
    }
}
