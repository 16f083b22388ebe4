/*
 * Turns device, operator and audit activity into EventCosInfo records and delivers them along two
 * paths. On the event-service path, a helper serializes the record into an EventMsg stamped with
 * the current UTC time and wraps it in an IpcMsg. It then either sends a request to
 * quadavan.EventService and interprets the reply, or posts it without waiting. The admin-event
 * helpers route that post through AddSpacesAndPostMessageAsync, which widens every comma in the
 * finished JSON. On the queue path, helpers wrap the record in a CommsMsg with a controller id and
 * a priority and publish it on quadavan.CosEvent through an RmqIpcPublish instance. The class
 * holds no fields, so each call builds its message from its arguments alone.
 */
using System.Collections.Generic;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.ServiceCore.Ipc;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
namespace quadavan.ServiceCore.Api
{
    /// <summary>
    /// Static helpers that build EventCosInfo payloads, wrap them in IPC envelopes and send them to
    /// quadavan.EventService or publish them to quadavan.CosEvent.
    /// </summary>
    public class EventServiceClient : CommonServiceClient
    {
        /// <summary>
        /// With waitForResponse true, the reply is read through bool.TryParse, so "true" in any
        /// letter case gives true, while "false", null, empty or any other text gives false. With
        /// waitForResponse false, the result is whatever PostMessageAsync reports, and no reply is
        /// read.
        /// </summary>
        public static async Task<bool> RaiseEventAsync(EventCosInfo eventCosInfo, bool waitForResponse = true)
        {
            var eventMsg = new EventMsg()
            {
                ReceivedTime = DateTime.UtcNow,
                EventInfo = JsonSerializer.Serialize(eventCosInfo),
            };

            // push to queue
            var msg = new IpcMsg<EventMsg>((ushort)MessageId.E_CosEvent)
            {
                Body = eventMsg
            };

            var jsonMsg = JsonSerializer.Serialize(msg);

            if (waitForResponse)
            {
                var response = await SendRequestMessageAsync("quadavan.EventService", jsonMsg, "quadavan.default");
                return bool.TryParse(response, out var result) ? result : false;
            }
            else
            {
                // fire and forget
                return await PostMessageAsync("quadavan.EventService", jsonMsg, "quadavan.default");
            }
        }

        /// <summary>
        /// Unlike RaiseEventAsync, this method always waits for the reply and decodes it as a
        /// MsgHeader whose ReturnError is cast to ErrorCode. A null or empty reply maps to
        /// ErrorCode.InvalidResponse, and a reply that is not JSON makes JsonSerializer.Deserialize
        /// throw.
        /// </summary>
        public static async Task<ErrorCode> RaiseCosEventAsync(EventCosInfo eventCosInfo)
        {
            var eventMsg = new EventMsg()
            {
                ReceivedTime = DateTime.UtcNow,
                EventInfo = JsonSerializer.Serialize(eventCosInfo),
            };

            // push to queue
            var msg = new IpcMsg<EventMsg>((ushort)MessageId.E_CosEvent)
            {
                Body = eventMsg
            };

            var jsonMsg = JsonSerializer.Serialize(msg);

            var response = await SendRequestMessageAsync("quadavan.EventService", jsonMsg, "quadavan.default");

            if (!string.IsNullOrEmpty(response))
            {
                var responseMsg = JsonSerializer.Deserialize<MsgHeader>(response);
                return (ErrorCode)responseMsg!.ReturnError;
            }
            else
            {
                return ErrorCode.InvalidResponse;
            }
        }

        /// <summary>
        /// Shared tail of the admin-event helpers: the fully serialized envelope passes through
        /// AddSpaces and is then posted to quadavan.EventService without waiting for a reply.
        /// </summary>
        static Task<bool> AddSpacesAndPostMessageAsync(string msg)
        {
            string spacedMsg = AddSpaces(msg);
            return PostMessageAsync("quadavan.EventService", spacedMsg, "quadavan.default");
        }

        /// <summary>
        /// Records an operator's control command under EventCode.PerformAction. The command's enum
        /// name goes into ControllerInfo and extraInfo into OtherInfo, and the record is sent as an
        /// E_AdminEvent.
        /// </summary>
        public static Task<bool> RaiseOperatorActionEventAsync(long operatorId, ControlCommand controlCommand, string deviceUid, string? extraInfo = null)
        {
            var cosInfo = new EventCosInfo()
            {
                DeviceUid = deviceUid,
                OperatorId = operatorId,
                EventCode = EventCode.PerformAction,
                EventInfoData = new EventInfoData()
                {
                    ControllerInfo = controlCommand.ToString(),
                    OtherInfo = extraInfo
                }
            };

            // ControllerId is set only when the id derived from the device uid is positive; for
            // zero or a negative result, the property keeps its default.
            var controllerId = UidHelper.GetControllerId(deviceUid);
            if (controllerId > 0)
            {
                cosInfo.ControllerId = controllerId;
            }

            // payload
            var eventMsg = new EventMsg()
            {
                ReceivedTime = DateTime.UtcNow,
                EventInfo = JsonSerializer.Serialize(cosInfo),
            };

            // push to queue
            var msg = new IpcMsg<EventMsg>((ushort)MessageId.E_AdminEvent)
            {
                Body = eventMsg
            };

            return AddSpacesAndPostMessageAsync(JsonSerializer.Serialize(msg));
        }

        /// <summary>
        /// The name argument is stored in ParentUid and the action's enum name in ControllerInfo;
        /// controllerId may be null and is assigned as given.
        /// </summary>
        public static Task<bool> RaiseOperatorDbEventAsync(long operatorId, DbActionType dbActionType, string deviceUid, string name, int? controllerId, string? extraInfo = null)
        {
            var cosInfo = new EventCosInfo()
            {
                DeviceUid = deviceUid,
                ParentUid = name,
                OperatorId = operatorId,
                EventCode = EventCode.PerformDbChange,
                ControllerId = controllerId,
                EventInfoData = new EventInfoData()
            };

            cosInfo.EventInfoData.ControllerInfo = dbActionType.ToString();
            cosInfo.EventInfoData.OtherInfo = extraInfo;

            // payload
            var eventMsg = new EventMsg()
            {
                ReceivedTime = DateTime.UtcNow,
                EventInfo = JsonSerializer.Serialize(cosInfo),
            };

            // push to queue
            var msg = new IpcMsg<EventMsg>((ushort)MessageId.E_AdminEvent)
            {
                Body = eventMsg
            };

            return AddSpacesAndPostMessageAsync(JsonSerializer.Serialize(msg));
        }

        /// <summary>
        /// Overload for callers that already built the EventCosInfo: the record is wrapped and
        /// posted as an E_AdminEvent with no fields changed.
        /// </summary>
        public static Task<bool> RaiseOperatorDbEventAsync(EventCosInfo eventCosInfo)
        {
            // payload
            var eventMsg = new EventMsg()
            {
                ReceivedTime = DateTime.UtcNow,
                EventInfo = JsonSerializer.Serialize(eventCosInfo),
            };

            // push to queue
            var msg = new IpcMsg<EventMsg>((ushort)MessageId.E_AdminEvent)
            {
                Body = eventMsg
            };

            return AddSpacesAndPostMessageAsync(JsonSerializer.Serialize(msg));
        }

        /// <summary>
        /// The operator's own uid is built from DeviceType.Operator with a zero middle argument and
        /// operatorId narrowed to int, while OperatorId keeps the full long value.
        /// </summary>
        public static Task<bool> RaiseOperatorEventAsync(EventCode eventCode, long operatorId, string? extraInfo = null, int? regionID = null)
        {
            var cosInfo = new EventCosInfo()
            {
                DeviceUid = UidHelper.BuildDeviceUid(DeviceType.Operator, 0, (int)operatorId),
                OperatorId = operatorId,
                EventCode = eventCode,
                RegionId = regionID,
                EventInfoData = new EventInfoData()
                {
                    OtherInfo = extraInfo
                }
            };

            // payload
            var eventMsg = new EventMsg()
            {
                ReceivedTime = DateTime.UtcNow,
                EventInfo = JsonSerializer.Serialize(cosInfo),
            };

            // push to queue
            var msg = new IpcMsg<EventMsg>((ushort)MessageId.E_AdminEvent)
            {
                Body = eventMsg
            };

            return AddSpacesAndPostMessageAsync(JsonSerializer.Serialize(msg));
        }

        /// <summary>
        /// The macro number is recorded twice, as the numeric DeviceAddress and as text in
        /// AreaInfo, e.g. macro 7 gives DeviceAddress 7 and AreaInfo "7".
        /// </summary>
        public static Task<bool> RaiseOperatorMacroEventAsync(long operatorId, int eventMacroNumber, string? extraInfo = null)
        {
            var cosInfo = new EventCosInfo()
            {
                DeviceUid = UidHelper.BuildDeviceUid(DeviceType.Operator, 0, (int)operatorId),
                OperatorId = operatorId,
                EventCode = EventCode.ActivatedMacroEvent,
                DeviceAddress = eventMacroNumber,
                EventInfoData = new EventInfoData()
                {
                    AreaInfo = eventMacroNumber.ToString(),
                    OtherInfo = extraInfo
                }
            };

            // payload
            var eventMsg = new EventMsg()
            {
                ReceivedTime = DateTime.UtcNow,
                EventInfo = JsonSerializer.Serialize(cosInfo),
            };

            // push to queue
            var msg = new IpcMsg<EventMsg>((ushort)MessageId.E_AdminEvent)
            {
                Body = eventMsg
            };

            return AddSpacesAndPostMessageAsync(JsonSerializer.Serialize(msg));
        }

        /// <summary>
        /// Always returns true; the reply is awaited but ignored. This request goes to the "Recall"
        /// routing key rather than quadavan.default.
        /// </summary>
        public static async Task<bool> UpdateStatusAsync(string deviceUid, IList<int> eventCodes)
        {
            // payload
            var msgPayload = new StatusInfoMsg()
            {
                DeviceUid = deviceUid,
                EventCodes = eventCodes,
            };

            // The status update uses the E_EOL message id, not the E_CosEvent or E_AdminEvent ids
            // used elsewhere here, and a StatusInfoMsg body carrying the uid and the list of event
            // codes.
            var updateStatusMessage = new IpcMsg<StatusInfoMsg>((ushort)MessageId.E_EOL)
            {
                Body = msgPayload
            };

            await SendRequestMessageAsync("quadavan.EventService", JsonSerializer.Serialize(updateStatusMessage), "Recall");

            return true;
        }

        /// <summary>
        /// Acknowledge actions are logged as EventCode.ViewedAlarm and every other action as
        /// PerformDbChange. The device name fills both DeviceName and ParentUid, and ReponseText
        /// goes into AreaInfo.
        /// </summary>
        public static Task<bool> RaiseAuditLogEventAsync(UmsAuditInfo auditInfo, ChangeLog changeLog)
        {
            // send audit log to event queue
            var name = auditInfo.DeviceName;
            var cosInfo = new EventCosInfo()
            {
                DeviceUid = auditInfo.EventUid,
                OperatorId = auditInfo.OperatorId,
                EventCode = auditInfo.DbActionType == DbActionType.Acknowledge ? EventCode.ViewedAlarm : EventCode.PerformDbChange,
                DeviceName = name,
                ParentUid = name,
                SiteId = auditInfo.SiteId,
                RegionId = auditInfo.RegionId,
                TenantId = auditInfo.TenantId,
                ControllerId = auditInfo.ControllerId,
                EventInfoData = new EventInfoData()
            };

            cosInfo.EventInfoData.ControllerInfo = auditInfo.DbActionType.ToString();
            cosInfo.EventInfoData.DeviceInfo = auditInfo.ExtraInfo;
            cosInfo.EventInfoData.AreaInfo = auditInfo.ReponseText;

            var opt = new JsonSerializerOptions
            {
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            };

            // OtherInfo is taken from auditInfo.OtherInfo when auditInfo.ChangeLogs is null or
            // empty; otherwise the separate changeLog argument is serialized into it.
            if (auditInfo.ChangeLogs == null || auditInfo.ChangeLogs.Count == 0)
            {
                cosInfo.EventInfoData.OtherInfo = auditInfo.OtherInfo;
            }
            else
            {
                // The literal text \r\n left by escaped line breaks is removed first, then every
                // remaining backslash. For example, the serialized text a\r\nb becomes ab, and
                // \"x\" becomes "x".
                cosInfo.EventInfoData.OtherInfo = JsonSerializer.Serialize(changeLog, opt).Replace("\\r\\n", "").Replace("\\", "");
            }

            // don't create event if no device is attached to it
            if (cosInfo.DeviceUid == null)
            {
                // A null EventUid yields a completed false and nothing is posted.
                return Task.FromResult(false);
            }

            // payload
            var eventMsg = new EventMsg()
            {
                ReceivedTime = DateTime.UtcNow,
                EventInfo = JsonSerializer.Serialize(cosInfo),
            };

            // push to queue
            var msg = new IpcMsg<EventMsg>((ushort)MessageId.E_AdminEvent)
            {
                Body = eventMsg
            };

            return AddSpacesAndPostMessageAsync(JsonSerializer.Serialize(msg));
        }

        /// <summary>
        /// Follows the same shape as RaiseAuditLogEventAsync, except that the code is always
        /// PerformDbChange, AreaInfo is left unfilled, and auditInfo.ChangeLogs itself is
        /// serialized when it is non-empty.
        /// </summary>
        public static Task<bool> RaiseSingleEntryAuditLogEventAsync(UmsAuditInfo auditInfo)
        {
            // send audit log to event queue
            var name = auditInfo.DeviceName;
            var cosInfo = new EventCosInfo()
            {
                DeviceUid = auditInfo.EventUid,
                OperatorId = auditInfo.OperatorId,
                EventCode = EventCode.PerformDbChange,
                DeviceName = name,
                ParentUid = name,
                SiteId = auditInfo.SiteId,
                RegionId = auditInfo.RegionId,
                TenantId = auditInfo.TenantId,
                ControllerId = auditInfo.ControllerId,
                EventInfoData = new EventInfoData()
            };

            cosInfo.EventInfoData.ControllerInfo = auditInfo.DbActionType.ToString();
            cosInfo.EventInfoData.DeviceInfo = auditInfo.ExtraInfo;

            var opt = new JsonSerializerOptions
            {
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            };

            if (auditInfo.ChangeLogs == null || auditInfo.ChangeLogs.Count == 0)
            {
                cosInfo.EventInfoData.OtherInfo = auditInfo.OtherInfo;
            }
            else
            {
                // The whole ChangeLogs collection is serialized as one JSON array, then escaped
                // line breaks and backslashes are stripped in the same order as in
                // RaiseAuditLogEventAsync.
                cosInfo.EventInfoData.OtherInfo = JsonSerializer.Serialize(auditInfo.ChangeLogs, opt).Replace("\\r\\n", "").Replace("\\", "");
            }

            // don't create event if no device is attached to it
            if (cosInfo.DeviceUid == null)
            {
                return Task.FromResult(false);
            }

            // payload
            var eventMsg = new EventMsg()
            {
                ReceivedTime = DateTime.UtcNow,
                EventInfo = JsonSerializer.Serialize(cosInfo),
            };

            // push to queue
            var msg = new IpcMsg<EventMsg>((ushort)MessageId.E_AdminEvent)
            {
                Body = eventMsg
            };

            return AddSpacesAndPostMessageAsync(JsonSerializer.Serialize(msg));
        }

        /// <summary>
        /// Inserts a space after every comma, including commas inside string values and inside the
        /// nested EventInfo text, e.g. {"a":1,"b":"x,y"} becomes {"a":1, "b":"x, y"}.
        /// </summary>
        static string AddSpaces(string src)
        {
            return src.Replace(",", ", ");
        }


        // remove device, cached time, data, etc from the cached list
        public static Task<bool> ClearDeviceCacheAsync(string deviceUid)
        {
            // The body is the bare device uid string, and the message is posted without waiting
            // for a reply.
            var msg = new IpcMsg<string>((ushort)MessageId.E_EventClearCachedData)
            {
                Body = deviceUid
            };

            return PostMessageAsync("quadavan.EventService", JsonSerializer.Serialize(msg), "quadavan.default");
        }

        public static Task<bool> AddCosEventEnrollingMarkerAsync(int controllerId)
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// Skips quadavan.EventService: the record is wrapped in a CommsMsg that carries the
        /// controller id derived from its DeviceUid and the given priority (StatusChanged by
        /// default), then posted on quadavan.CosEvent.
        /// </summary>
        public static async Task AddEventToQueue(EventCosInfo eventCosInfo, RawEventPriority rawEventPriority = RawEventPriority.StatusChanged)
        {
            var msg = new CommsMsg()
            {
                ControllerId = UidHelper.GetControllerId(eventCosInfo.DeviceUid),
                EventPriority = rawEventPriority,
                Payload = JsonSerializer.Serialize(eventCosInfo)
            };

            var message = JsonSerializer.Serialize(msg);

            // The RmqIpcPublish instance for quadavan.CosEvent with routing key quadavan.default
            // is requested asynchronously on every call, before the message is posted.
            await (await RmqIpcPublish.GetInstanceAsync("quadavan.CosEvent", "quadavan.default", null))?.PostMessageAsync(message);
        }

        /// <summary>
        /// Builds one EventCosInfo per code, each marked IsRecalled and tied to the same uid and
        /// controller, and sends them together as one JSON array payload at MultiStatusChanged
        /// priority. Two codes give a two-element array, and an empty list still sends [].
        /// </summary>
        public static async Task AddMultiStatusChangedToQueue(string deviceUid, IList<EventCode> eventCodes)
        {
            var eventsList = new List<EventCosInfo>();

            var controllerId = UidHelper.GetControllerId(deviceUid);
            foreach (var eventCode in eventCodes)
            {
                eventsList.Add(new EventCosInfo()
                {
                    ControllerId = controllerId,
                    EventCode = eventCode,
                    IsRecalled = true,
                    DeviceUid = deviceUid
                });
            }

            var msg = new CommsMsg()
            {
                ControllerId = controllerId,
                EventPriority = RawEventPriority.MultiStatusChanged,
                Payload = JsonSerializer.Serialize(eventsList)
            };

            var message = JsonSerializer.Serialize(msg);

            // This path calls PublishMessageAsync, whereas AddEventToQueue calls PostMessageAsync
            // on an instance obtained the same way.
            await (await RmqIpcPublish.GetInstanceAsync("quadavan.CosEvent", "quadavan.default", null))?.PublishMessageAsync(message);
        }

        /// <summary>
        /// The controller's own uid is built from DeviceType.Controller with a zero middle
        /// argument. The event then goes through AddEventToQueue at the default StatusChanged
        /// priority with an empty EventInfoData.
        /// </summary>
        public static async Task UpdateControllerStatusEvent(int controllerId, EventCode eventCode)
        {
            // update status event in the cache
            await AddEventToQueue(new EventCosInfo()
            {
                DeviceUid = UidHelper.BuildDeviceUid(DeviceType.Controller, 0, controllerId),
                EventCode = eventCode,
                ControllerId = controllerId,
                EventInfoData = new EventInfoData()
            });
        }

    }
}
