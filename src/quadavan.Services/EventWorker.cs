/*
 * Turns queued event messages into enriched, categorised events and sends them on to the alarm,
 * history, status, notification and auto-action stages. OnMessageReceived decodes each message,
 * holds a one-slot semaphore so one worker handles one message at a time, and dispatches by
 * message type. Raised and change-of-state events go through ProcessEventRequest, operator actions
 * go through ProcessOperatorActionEvent, and both end in ProcessEventInfo. Device, site, alarm and
 * category data come from a cache that cache-clear messages can invalidate. Stage timings gather
 * in a PipelineTicks instance and are reported to the metrics object when one was supplied.
 */
using quadavan.ServiceCore;
using System.Collections.Concurrent;
using System.Text.Json;
using Abp;
using Abp.Extensions;
using Abp.Localization.Sources;
using Microsoft.Extensions.Logging;
using quadavan.ServiceCore.Api;
using quadavan.Models;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Plugins;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services
{
    /// <summary>
    /// Message-queue consumer for one worker id; every handler is private and reached only through
    /// OnMessageReceived.
    /// </summary>
    public class EventWorker : LordavoServiceBase
    {
        /// <summary>
        /// Passed to the base as part of the service name and routing pattern, forwarded to
        /// CosEventParser and the status update call, and compared with zero when building the
        /// status manager.
        /// </summary>
        private readonly int _workerId;
        /// <summary>
        /// Taken from the static CachedManager.Instance rather than created per worker; device,
        /// site, alarm-incident and category lookups and every cache clear go through it.
        /// </summary>
        private readonly ICachedManager _cachedManager = CachedManager.Instance;
        /// <summary>
        /// Read only for controller status while filtering parent-device events in
        /// ProcessEventRequest.
        /// </summary>
        private readonly IStatusManager _statusMgr;
        /// <summary>
        /// Reads custom event categories, clears them and writes history rows; it is a separate
        /// DataManager instance from the one given to the status manager.
        /// </summary>
        private readonly ILogHistory _dataManager;
        private readonly ILogger _logger;
        private readonly ILocalizationSource _localizationSource;
        private readonly ServiceSettings _serviceSettings;
        private readonly EventPipelineMetrics _metrics;
        /// <summary>
        /// Initial and maximum count of one, so each message is handled to completion before the
        /// next one on this worker starts.
        /// </summary>
        private readonly SemaphoreSlim _semaphoreSlim = new(1, 1);
        /// <summary>
        /// Last change-of-state payload seen per controller id, used to drop an immediate repeat of
        /// the same payload.
        /// </summary>
        private readonly ConcurrentDictionary<int, string> _previousProcessedCos;

        /// <summary>
        /// Builds the base consumer from the worker id, creates its own data and status managers,
        /// and accepts a null metrics object, in which case no timing is taken.
        /// </summary>
        public EventWorker(int workerId,
            ILogger logger,
            ILocalizationSource localizationSource,
            ServiceSettings serviceSettings,
            EventPipelineMetrics metrics) 
            : base($"lordavo.EventService.{workerId}", $"event.{workerId}.*", 100, "topic")
        {
            _workerId = workerId;
            _logger = logger;
            _localizationSource = localizationSource;
            _serviceSettings = serviceSettings;
            _dataManager = new DataManager(_localizationSource);
            // The boolean passed is true only for worker 0.
            _statusMgr = new StatusManager(new DataManager(_localizationSource), workerId == 0);
            _metrics = metrics;
            _previousProcessedCos = new();
        }

        /// <summary>
        /// Used as the log prefix, for example "EventWorker[3]".
        /// </summary>
        public override string ToString()
        {
            return $"{nameof(EventWorker)}[{_workerId}]";
        }


        /// <summary>
        /// Always returns true, including when the body is null, the type is not handled, or a
        /// handler threw and the exception was logged.
        /// </summary>
        protected override async Task<bool> OnMessageReceived(string routingKey, string qMessage)
        {
            if (_serviceSettings.LogMessageQueueOperations)
            {
                _logger.LogInformation($"{this} [mq] Received message on routing key '{routingKey}': {qMessage}");
            }

            // Read first with an untyped body so only the header is needed to choose a handler;
            // each handler then reads the full message again with its own body type.
            var msg = JsonSerializer.Deserialize<IpcMsg<object>>(qMessage);

            // A JSON literal null gives no message, so there is nothing to dispatch.
            if (msg == null)
                return true;

            try
            {
                // Taken inside the try so the finally releases it even when a handler throws.
                await _semaphoreSlim.WaitAsync();
                // Message types not listed here fall through without any action.
                switch ((IpcMsgType)msg.Header.MessageType)
                {
                    case IpcMsgType.RaiseEvent:
                        await ProcessEventRequest(qMessage);
                        break;
                    case IpcMsgType.RaiseOperatorActionEvent:
                        await ProcessOperatorActionEvent(qMessage);
                        break;
                    case IpcMsgType.ClearDeviceCache:
                        await ProcessClearDeviceCacheRequest(qMessage);
                        break;

                    case IpcMsgType.RaiseCosEvent:
                        // The body's EventInfo holds a serialised CommsMsg, so there are two
                        // levels of JSON to read.
                        var incomingEventMsg = JsonSerializer.Deserialize<IpcMsg<EventMsg>>(qMessage);
                        var evt = incomingEventMsg.Body;
                        // The duplicate test compares only with the last payload stored for this
                        // controller. For payloads A, A, B, A from controller 7, the second A is
                        // dropped, while B and the last A are both processed.
                        var commsMsg = JsonSerializer.Deserialize<CommsMsg>(evt.EventInfo);
                        // Skip duplicated event
                        if (!_previousProcessedCos.TryGetValue(commsMsg.ControllerId, out var prevCos) || prevCos != commsMsg.Payload)
                        {
                            // A null result means the payload produced no event; nothing is
                            // stored, so the same payload is parsed again if it arrives next.
                            var eventCosInfo = await CosEventParser.ParseEventAsync(commsMsg, _workerId);
                            if (eventCosInfo != null)
                            {
                                // The parsed event is rewrapped in a fresh message so it can take
                                // the same path as a RaiseEvent message. ProcessEventRequest reads
                                // only the body, so the header type here does not change how it is
                                // handled.
                                var eqMsg = new IpcMsg<EventMsg>((int)IpcMsgType.IpcRequest)
                                {
                                    Body = new EventMsg()
                                    {
                                        ReceivedTime = evt.ReceivedTime,
                                        EventInfo = JsonSerializer.Serialize(eventCosInfo),
                                    }
                                };

                                // Stored before processing, so a payload that fails later in
                                // ProcessEventRequest is still counted as seen.
                                _previousProcessedCos[commsMsg.ControllerId] = commsMsg.Payload;
                                // The original ReceivedTime is carried over; only the event info
                                // is replaced by the parsed result.
                                await ProcessEventRequest(JsonSerializer.Serialize(eqMsg));

                            }
                        }
                        else
                        {
                            _logger.LogError($"Received duplicated cos event for {commsMsg.ControllerId}");
                        }

                        break;
                }
            }
            catch (Exception ex)
            {
                // For ABP and disposed-object errors the exception's Source goes into the log;
                // every other exception is labelled with the method name. In both cases the
                // message type is included and the message is not rethrown.
                if (ex is AbpException or ObjectDisposedException)
                {
                    _logger.LogError($"{this} {ex.Source} msgType {msg.Header.MessageType}: {ex.Message}");
                }
                else
                {
                    _logger.LogError($"{this} OnMessageReceived msgType {msg.Header.MessageType}: {ex.Message}");
                }
            }
            finally
            {
                // Releases the slot taken at the top of the try, letting the next message on this
                // worker in.
                _semaphoreSlim.Release();
            }

            return true;
        }

        /// <summary>
        /// Invalidates cached data after a database-update operator event. Custom event category
        /// devices clear their custom category, named by the event's DeviceInfo text; every other
        /// device drops its cached device info by uid.
        /// </summary>
        private void UpdateDeviceCache(EventCosInfo eventInfo)
        {
            var t = GetDeviceType(eventInfo.DeviceUid);
            if (t == DeviceType.CustomEventCategory)
            {
                _dataManager.ClearCustomEventCat(eventInfo.EventInfoData.DeviceInfo);
            }
            else
            {
                _cachedManager.ClearDeviceInfo(eventInfo.DeviceUid);
            }
        }

        /// <summary>
        /// Rewrites an operator event so it describes the device type acted on rather than a
        /// particular device, and fills the id fields according to that type.
        /// </summary>
        private void PrepareOperatorEventInfo(EventCosInfo eventInfo)
        {
            var deviceType = GetDeviceType(eventInfo.DeviceUid);
            var typeResx = _localizationSource.GetString(deviceType.DeclaredName());
            // The conditional binds looser than ??, so with a ParentUid of "C1" the text is "<type
            // name>: C1", and without one it is the type name, or an empty string when the lookup
            // returns null.
            eventInfo.EventInfoData.DeviceInfo = !string.IsNullOrEmpty(eventInfo.ParentUid) ? typeResx + ": " + eventInfo.ParentUid : typeResx ?? "";
            // Cleared after it has been folded into DeviceInfo.
            eventInfo.ParentUid = null;
            // The numeric device type value is stored in DeviceAddress.
            eventInfo.DeviceAddress = (int)deviceType;
            if (deviceType == DeviceType.CardHolder)
            {
                // For cardholders the device number is the cardholder id.
                eventInfo.CardHolderId = eventInfo.DeviceUid.GetDeviceNumber();
                if (eventInfo.EventCode != EventCode.UpdateDatabase)
                {
                    // Every cardholder event except UpdateDatabase gets the current UTC time as
                    // its occurred time.
                    eventInfo.OccurredTime = DateTime.UtcNow;
                }
            }
            else if (deviceType == DeviceType.Keypad)
            {
                // For keypads CardHolderId takes the controller id part of the uid, not the device
                // number.
                eventInfo.CardHolderId = eventInfo.DeviceUid.GetControllerId();
            }
            else if (deviceType is DeviceType.OutputDevice or DeviceType.InputDevice or DeviceType.Region)
            {
                // For input, output and region devices the device number is also stored as the
                // region id.
                eventInfo.RegionId = eventInfo.DeviceUid.GetDeviceNumber();
            }

            // Set for every device type, after the type-specific fields.
            eventInfo.EntityId = eventInfo.DeviceUid.GetDeviceNumber();
        }

        /// <summary>
        /// Handles operator action messages. It fills tenant, region, site and name fields from the
        /// cache, applies rewrites specific to the event code, then retargets the event to the
        /// acting operator before passing it to ProcessEventInfo.
        /// </summary>
        private async Task ProcessOperatorActionEvent(string qMessage)
        {
            var msg = JsonSerializer.Deserialize<IpcMsg<EventMsg>>(qMessage);
            var eventMsg = msg.Body;
            try
            {
                var eventInfo = JsonSerializer.Deserialize<EventCosInfo>(eventMsg.EventInfo);
                var deviceType = eventInfo.DeviceUid.GetDeviceType();
                var deviceUid = eventInfo.DeviceUid;
                // An UpdateStatus command on device number 0 has no real device behind it, so the
                // controller is looked up instead and the localised device type name is put in
                // front of OtherInfo.
                if (eventInfo.EventCode == EventCode.OperatorCommand && 
                    eventInfo.EventInfoData.ControllerInfo == "UpdateStatus" &&
                    eventInfo.DeviceUid.GetDeviceNumber() == 0)
                {
                    // deviceType keeps the original type; only the uid used for the cache lookup
                    // changes.
                    deviceUid = UidHelper.BuildDeviceUid(DeviceType.Controller, 0, eventInfo.DeviceUid.GetControllerId());
                    var devString = _localizationSource.GetString(deviceType.DeclaredName());
                    eventInfo.EventInfoData.OtherInfo = devString + " " + eventInfo.EventInfoData.OtherInfo;
                }
                
                // When the special case above applies, this is the controller's record; otherwise
                // it is the event device's record.
                var deviceInfo = _cachedManager.GetDeviceInfo(deviceUid);
                // The event's own tenant wins, then the cached tenant, then 1. A null event tenant
                // with a null cached tenant gives 1.
                eventInfo.TenantId ??= deviceInfo.TenantId ?? 1;

                // Database updates clear the cache before PrepareOperatorEventInfo rewrites the
                // description. Alarm acknowledgements first copy DeviceInfo into OtherInfo, which
                // ProcessEventInfo later uses as the uid of the alarm being acknowledged.
                if (eventInfo.EventCode == EventCode.UpdateDatabase)
                {
                    UpdateDeviceCache(eventInfo);
                    PrepareOperatorEventInfo(eventInfo);
                }
                else if (eventInfo.EventCode == EventCode.OperatorAcknowledgeAlarm)
                {
                    eventInfo.EventInfoData.OtherInfo = eventInfo.EventInfoData.DeviceInfo;
                    PrepareOperatorEventInfo(eventInfo);
                }
                else
                {
                    // A region already present in the message is kept. Otherwise, region-capable
                    // devices take the cached device region, and other devices with a positive
                    // controller id take region and site from the controller record.
                    if (eventInfo.RegionId == null)
                    {
                        if (deviceType.DeviceRegionSupport())
                        {
                            eventInfo.RegionId = deviceInfo.RegionId;
                        }
                        else if (eventInfo.ControllerId > 0)
                        {
                            var controllerInfo = _cachedManager.GetDeviceInfo(
                                    UidHelper.BuildDeviceUid(DeviceType.Controller, 0, eventInfo.ControllerId.Value));
                            eventInfo.RegionId = controllerInfo.RegionId;
                            eventInfo.SiteId = controllerInfo.SiteId;
                        }
                    }
                    
                    // For DeviceType.None the incoming DeviceInfo text is left unchanged.
                    if (deviceType != DeviceType.None)
                    {
                        eventInfo.EventInfoData.DeviceInfo = deviceInfo.Name;
                    }
                }

                // From here on the event belongs to the operator. The device uid becomes a
                // system-user uid built from OperatorId, so the alarm, history and status stages
                // all key on the operator.
                eventInfo.DeviceUid = UidHelper.BuildDeviceUid(DeviceType.QuadaVanSystemUser, 0, (int)eventInfo.OperatorId);
                var operatorInfo = _cachedManager.GetDeviceInfo(eventInfo.DeviceUid);

                // Operator id 0 is labelled "system user" on the cached record fetched just above.
                if (eventInfo.OperatorId == 0)
                {
                    operatorInfo.Name = "system user";
                }

                // When the acted-on device is itself a system user, the operator's name goes into
                // UserInfo and is removed from the DeviceInfo text. Otherwise UserInfo is set only
                // when DeviceInfo is not already the operator's name.
                if (deviceType == DeviceType.QuadaVanSystemUser)
                {
                    eventInfo.EventInfoData.UserInfo = operatorInfo.Name;
                    eventInfo.EventInfoData.DeviceInfo = eventInfo.EventInfoData.DeviceInfo.Replace(operatorInfo.Name, "");
                }
                else if (eventInfo.EventInfoData.DeviceInfo != operatorInfo.Name)
                {
                    eventInfo.EventInfoData.UserInfo = operatorInfo.Name;
                }

                // No cache timing is tracked on this path, so the cache-lookup figure is recorded
                // as zero.
                var t = new PipelineTicks();
                // Timing starts only when metrics exist; otherwise the start value stays 0 and is
                // never used.
                long totalStart = _metrics != null ? DateTime.UtcNow.Ticks : 0;
                await ProcessEventInfo(eventInfo, t);
                if (_metrics != null)
                {
                    _metrics.RecordEvent(
                        cacheLookupsTicks: 0,
                        alarmServiceTicks: t.Alarm,
                        historyLogTicks: t.History,
                        statusUpdateTicks: t.Status,
                        autoActionTicks: t.Auto,
                        totalTicks: DateTime.UtcNow.Ticks - totalStart);
                }
            }
            catch (JsonException)
            {
                _logger.LogError($"Failed to deserialise EventCosInfo {eventMsg.EventInfo}");
            }
        }

        /// <summary>
        /// Like UidHelper.GetDeviceType, except that card readers numbered 25 to 41 inclusive count
        /// as multi-function inputs. Reader 30 gives MultiFuncInput, while readers 24 and 42 stay
        /// CardReader. Only the two operator-event helpers use this mapping.
        /// </summary>
        private DeviceType GetDeviceType(string deviceUid)
        {
            var t = UidHelper.GetDeviceType(deviceUid);
            if (t == DeviceType.CardReader)
            {
                // Convert card reader to access group input
                var deviceNumber = deviceUid.GetDeviceNumber();
                if (deviceNumber is >= 25 and <= 41)
                {
                    return DeviceType.MultiFuncInput;
                }

                return t;
            }

            return t;
        }

        /// <summary>
        /// Runs synchronously and returns a completed task. The string body is a device uid whose
        /// cached info is dropped, and a null or empty body is ignored.
        /// </summary>
        private Task ProcessClearDeviceCacheRequest(string qMessage)
        {
            try
            {
                var msg = JsonSerializer.Deserialize<IpcMsg<string>>(qMessage);
                var info = msg.Body;
                _logger.LogDebug("Processing clear device cache {info}", new object[] { info });
                if (!info.IsNullOrEmpty())
                {
                    _cachedManager.ClearDeviceInfo(info);
                }
            }
            catch (JsonException)
            {
                _logger.LogError("Failed to deserialise {info}", new object[] { qMessage });
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// True for every type except cardholder, region, system event and unknown, so None and all
        /// hardware types count as belonging to a controller.
        /// </summary>
        private bool IsControllerRelatedType(DeviceType deviceType)
        {
            return deviceType != DeviceType.CardHolder && 
                   deviceType != DeviceType.Region && 
                   deviceType != DeviceType.SystemEvent && 
                   deviceType != DeviceType.Unknown;
        }

        /// <summary>
        /// Video groups and devices take their parent from a VideoGroup uid instead of a Controller
        /// uid, and have no site name.
        /// </summary>
        private bool IsVideoIntegrationRelatedType(DeviceType deviceType)
        {
            return deviceType == DeviceType.VideoGroup ||
                   deviceType == DeviceType.VideoDevice;
        }

        /// <summary>
        /// Enriches a raised event with controller, site, tenant, region, name and camera data from
        /// the cache, may drop it based on controller status, and then runs ProcessEventInfo.
        /// Returns InvServerMessageFormat when the inner event info is not valid JSON, otherwise
        /// the result from ProcessEventInfo, which is NoError when the event is skipped.
        /// </summary>
        private async Task<ErrorCode> ProcessEventRequest(string qMessage)
        {
            // Each timer is read only when metrics exist, so without metrics no clock calls are
            // made and all counters stay 0.
            long totalStart = _metrics != null ? DateTime.UtcNow.Ticks : 0;
            long cacheTicks = 0;
            var t = new PipelineTicks();
            var erc = ErrorCode.NoError;
            var eventMsg = JsonSerializer.Deserialize<IpcMsg<EventMsg>>(qMessage).Body;
            try
            {
                _logger.LogDebug("Processing event start " + eventMsg.EventInfo);
                var eventInfo = JsonSerializer.Deserialize<EventCosInfo>(eventMsg.EventInfo);
                
                // Later steps write into EventInfoData, so a missing object is created here.
                eventInfo.EventInfoData ??= new EventInfoData();

                // Set only for controllers, video groups and time zone schedules whose cached
                // status makes this event a repeat or meaningless.
                var skipProcessing = false;
                var deviceType = UidHelper.GetDeviceType(eventInfo.DeviceUid);
                if (IsControllerRelatedType(deviceType))
                {
                    var controllerId = eventInfo.DeviceUid.GetControllerId();
                    // These types are their own parent, so the controller lookup uses the event
                    // uid itself.
                    var isParentDeviceType = deviceType is DeviceType.Controller or 
                        DeviceType.VideoGroup or DeviceType.TimeZoneSchedule;
                    var controllerUid = eventInfo.DeviceUid;
                    // For child devices the parent uid keeps the controller id from the device uid
                    // with 0 in the middle part. A door on controller 5 gives the uid built from
                    // (Controller, 0, 5); a video device on 5 gives (VideoGroup, 0, 5).
                    if (!isParentDeviceType)
                    {
                        controllerUid = IsVideoIntegrationRelatedType(deviceType)
                            ? UidHelper.BuildDeviceUid(DeviceType.VideoGroup, 0, controllerId)
                            : UidHelper.BuildDeviceUid(DeviceType.Controller, 0, controllerId);
                    }

                    // Only the cache calls are timed into cacheTicks; the status read for parent
                    // types is not.
                    var cacheStart = _metrics != null ? DateTime.UtcNow.Ticks : 0;
                    var controllerInfo = _cachedManager.GetDeviceInfo(controllerUid);
                    eventInfo.SiteId = controllerInfo.SiteId;
                    eventInfo.TenantId = controllerInfo.TenantId;
                    
                    // Video types get an empty site name; the others use the controller's site.
                    var site = IsVideoIntegrationRelatedType(deviceType) ? string.Empty : _cachedManager.GetSiteName(controllerInfo.SiteId);
                    // Service mode is looked up by the controller id taken from the device uid,
                    // and ProcessEventInfo later uses it to hold back alarm creation.
                    eventInfo.IsServiceMode = _cachedManager.InServiceMode(controllerId);
                    if (_metrics != null)
                    {
                        cacheTicks += DateTime.UtcNow.Ticks - cacheStart;
                    }
                    // Child devices record their parent uid and a "site controller-name" text.
                    // Tenant and site are written again here with the same controller values used
                    // above.
                    if (!isParentDeviceType)
                    {
                        eventInfo.ParentUid = controllerUid;
                        eventInfo.EventInfoData.ControllerInfo = site + " " + controllerInfo.Name;
                        eventInfo.TenantId = controllerInfo.TenantId;
                        eventInfo.ControllerId = controllerInfo.RecordId;
                        eventInfo.SiteId = controllerInfo.SiteId;
                    }
                    else
                    {
                        // A null status skips both checks, so the event is processed.
                        var status = await _statusMgr.GetDeviceStatusAsync(controllerUid);
                        if (status != null)
                        {
                            // While the controller has NoCommMCCU in its status, only ReconnectCOS
                            // passes. Otherwise CloseConnectionCOS and PingTimeout are dropped
                            // when the same code is already present, so a second PingTimeout after
                            // the first is ignored.
                            skipProcessing = status.Contains(EventCode.NoCommMCCU) && eventInfo.EventCode != EventCode.ReconnectCOS; 
                        
                            if (!skipProcessing)
                            {
                                if (eventInfo.EventCode is EventCode.CloseConnectionCOS or EventCode.PingTimeout)
                                {
                                    skipProcessing = status.Contains(eventInfo.EventCode);
                                }
                            }
                        }
                    }

                    // A skipped event gets no device data and is never passed to ProcessEventInfo,
                    // though it is still timed and recorded in the metrics.
                    if (!skipProcessing)
                    {
                        var deviceCacheStart = _metrics != null ? DateTime.UtcNow.Ticks : 0;
                        var deviceInfo = _cachedManager.GetDeviceInfo(eventInfo.DeviceUid);
                        if (_metrics != null)
                        {
                            cacheTicks += DateTime.UtcNow.Ticks - deviceCacheStart;
                        }

                        // Devices without region support always use the controller's region; the
                        // others use their own and fall back to the controller's when it is null.
                        eventInfo.RegionId = !deviceType.DeviceRegionSupport()
                            ? controllerInfo.RegionId
                            : deviceInfo.RegionId ?? controllerInfo.RegionId;
                        if (string.IsNullOrEmpty(eventInfo.DeviceName))
                        {
                            eventInfo.DeviceName = deviceInfo.Name;
                        }
                        // A child device shows its event name, which may have arrived in the
                        // message. A parent device shows "site name" built from the cached record.
                        eventInfo.EventInfoData.DeviceInfo = !isParentDeviceType ? eventInfo.DeviceName : site + " " + deviceInfo.Name;
                        eventInfo.EventInfoData.Camera1 = deviceInfo.Camera1;
                        eventInfo.EventInfoData.Camera2 = deviceInfo.Camera2;
                    }
                }
                else if (string.IsNullOrEmpty(eventInfo.DeviceName))
                {
                    // Non-controller types such as cardholders and regions are looked up only when
                    // the event arrives without a name; then tenant and region come from the
                    // device's own record.
                    var deviceCacheStart = _metrics != null ? DateTime.UtcNow.Ticks : 0;
                    var deviceInfo = _cachedManager.GetDeviceInfo(eventInfo.DeviceUid);
                    if (_metrics != null)
                    {
                        cacheTicks += DateTime.UtcNow.Ticks - deviceCacheStart;
                    }
                    eventInfo.EventInfoData.DeviceInfo = deviceInfo.Name;
                    eventInfo.DeviceName = deviceInfo.Name;
                    eventInfo.TenantId = deviceInfo.TenantId;
                    eventInfo.RegionId = deviceInfo.RegionId;
                }

                // Category lookup, alarms, history, status and notifications all happen inside
                // ProcessEventInfo.
                if (!skipProcessing)
                {
                    erc = await ProcessEventInfo(eventInfo, t);
                }
                _logger.LogDebug("Processing event complete " + eventInfo.DeviceUid);
            }
            catch (JsonException)
            {
                _logger.LogError("Failed to deserialise EventCosInfo {info}", new object[] { eventMsg.EventInfo });
                // The skip and enrichment work done before the failure is dropped, but metrics are
                // still recorded below.
                erc = ErrorCode.InvServerMessageFormat;
            }
            if (_metrics != null)
            {
                _metrics.RecordEvent(
                    cacheLookupsTicks: cacheTicks,
                    alarmServiceTicks: t.Alarm,
                    historyLogTicks: t.History,
                    statusUpdateTicks: t.Status,
                    autoActionTicks: t.Auto,
                    totalTicks: DateTime.UtcNow.Ticks - totalStart);
            }
            return erc;
        }

        /// <summary>
        /// Resolves an event's category. The cached component category keyed by device type and
        /// event code is the base, and a per-device custom category read from the data manager
        /// overrides it. Returns null when neither exists.
        /// </summary>
        private async Task<CCatEventInfo> LoadEventCatInfo(string deviceUid, EventCode eventCode)
        {
            var deviceType = UidHelper.GetDeviceType(deviceUid);
            var customCatUid = deviceUid;
            // Custom categories for door readers are kept on the door, so the lookup switches to a
            // door uid and the door type. The uid is built from (Door, controller id, device
            // number) of the reader.
            if (deviceType == DeviceType.DoorReader)
            {
                customCatUid = UidHelper.BuildDeviceUid(DeviceType.Door, deviceUid.GetControllerId(), deviceUid.GetDeviceNumber());
                deviceType = DeviceType.Door;
            }

            // The component key uses the possibly switched type, so a door reader reads the door's
            // component category.
            var compCatKey = CachedManager.GetCCatKey(deviceType, eventCode);
            var compCatInfo = _cachedManager.GetCompCatInfo(compCatKey);
            var customCatInfo = await _dataManager.ReadCustomEventCatAsync(customCatUid, eventCode);
            // The custom category supplies the priority, flags, colour, text and icon. Display
            // format, reset list, status retention, status filter and status-update flags still
            // come from the component category; when there is none, the strings are null and the
            // flags false.
            if (customCatInfo != null)
            {
                compCatInfo = new CCatEventInfo()
                {
                    Priority = customCatInfo.Priority,
                    AlarmEvent = customCatInfo.AlarmEvent,
                    AckRequired = customCatInfo.AckRequired,
                    Color = customCatInfo.Color,
                    CustomText = customCatInfo.CustomText,
                    EventCode = eventCode,
                    Flashing = customCatInfo.Flashing,
                    FollowUpAckRequired = customCatInfo.FollowUpAckRequired,
                    LogToHistory = customCatInfo.LogToHistory,
                    OutputToApi = customCatInfo.OutputToApi,
                    EmailOnEvent = customCatInfo.EmailOnEvent,
                    PriorityAlarmOverlay = customCatInfo.PriorityAlarmOverlay,
                    PersistentAlarm = customCatInfo.PersistentAlarm,
                    PushNotification = customCatInfo.PushNotification,
                    RespondeRequired = customCatInfo.RespondeRequired,
                    RestoralRequired = customCatInfo.RestoralRequired,
                    RestoredType = customCatInfo.RestoredType,
                    Icon = customCatInfo.Icon,
                    DisplayFormatResx = compCatInfo?.DisplayFormatResx,
                    ResetList = compCatInfo?.ResetList,
                    RetainInStatus = compCatInfo != null && compCatInfo.RetainInStatus,
                    StatusFilter = compCatInfo != null && compCatInfo.StatusFilter,
                    UpdateStatusRequired = compCatInfo != null && compCatInfo.UpdateStatusRequired,
                };
            }
            // The component category unchanged when no custom one exists, which may be null.
            return compCatInfo;
        }

        /// <summary>
        /// Runs the event through its category's stages in a fixed order: alarm, history, status or
        /// unknown-card notice, swipe-and-show, then cache clear and auto-action for events that
        /// are not recalled. It adds stage times into the caller's PipelineTicks.
        /// </summary>
        private async Task<ErrorCode> ProcessEventInfo(EventCosInfo eventInfo, PipelineTicks t)
        {
            var erc = ErrorCode.NoError;
            // An invalid uid returns InvIdFormat without touching any service.
            if (eventInfo.DeviceUid.IsValid())
            {
                //  Load event category info
                var compCatInfo = await LoadEventCatInfo(eventInfo.DeviceUid, eventInfo.EventCode);

                //  When device not exist in controller, it's either
                //  1. a device component (not a logical device) that does not have an event category
                //  2. a device has been deleted/disabled, or event code not applicable to the device
                //  so send the message to the controller for web to display
                var deviceType = UidHelper.GetDeviceType(eventInfo.DeviceUid);
                // A live controller-related event with no category is turned into a NoSuchEvent on
                // its controller. The event keeps a text naming the original device and code, and
                // takes the controller's display text as its DeviceInfo.
                if (compCatInfo == null && !eventInfo.IsRecalled && IsControllerRelatedType(deviceType))
                {
                    var controllerId = eventInfo.DeviceUid.GetControllerId();
                    eventInfo.EventInfoData.OtherInfo = $"Device {eventInfo.DeviceName} has no such event {eventInfo.EventCode}";
                    eventInfo.DeviceUid = UidHelper.BuildDeviceUid(DeviceType.Controller, 0, controllerId);
                    eventInfo.ControllerId = controllerId;
                    eventInfo.EventInfoData.DeviceInfo = eventInfo.EventInfoData.ControllerInfo;
                    eventInfo.EventCode = EventCode.NoSuchEvent;
                    // If the controller has no NoSuchEvent category either, compCatInfo stays null
                    // and the method returns UnknownEvent.
                    compCatInfo = await LoadEventCatInfo(eventInfo.DeviceUid, eventInfo.EventCode);
                }
                
                if (compCatInfo != null)
                {
                    string translatedEventDescription = null;

                    // The enum is formatted by name, so NoSuchEvent gives "ENoSuchEvent". The
                    // status stage below uses this text.
                    eventInfo.EventInfoData.EventText = $"E{eventInfo.EventCode}";
                    eventInfo.EventInfoData.CustomText = compCatInfo.CustomText;
                    eventInfo.Priority = compCatInfo.Priority;
                    eventInfo.OutputToApi = compCatInfo.OutputToApi;
                    eventInfo.EmailOnEvent = compCatInfo.EmailOnEvent;
                    eventInfo.PriorityAlarmOverlay = compCatInfo.PriorityAlarmOverlay;
                    eventInfo.PersistentAlarm = compCatInfo.PersistentAlarm;
                    //  Process alarm
                    //  Don't create/update alarm in service mode if controller is not in alarm
                    if (!eventInfo.IsServiceMode || _cachedManager.GetAlarmIncident(eventInfo.DeviceUid) > 0)
                    {
                        //  Special case for operator acknowledge of alarm using 
                        //  operator acknowledge event
                        if (eventInfo.EventCode == EventCode.OperatorAcknowledgeAlarm &&
                            !string.IsNullOrEmpty(eventInfo.EventInfoData.OtherInfo))
                        {
                            //  Get the translated event description to log in the database
                            var eventDescription = EventServiceHelper.TranslateEventDescription(_localizationSource,
                                (int) eventInfo.EventCode, "Event_OperatorAcknowledgeAlarm", eventInfo.EventInfoData,
                                true);

                            // Here the acknowledged alarm is named by the uid that
                            // ProcessOperatorActionEvent copied into OtherInfo, not by the event's
                            // own uid. It is sent with no reset list and AlarmEvent false.
                            var alarmStart = _metrics != null ? DateTime.UtcNow.Ticks : 0;
                            eventInfo.Incident = await AlarmServiceClient.CreateOrUpdateAlarm(new AlarmInfoMsg()
                            {
                                AlarmUid = eventInfo.EventInfoData.OtherInfo,
                                AlarmDescription = eventDescription,
                                EventCode = eventInfo.EventCode,
                                Priority = eventInfo.Priority,
                                ResetEvents = null,
                                TenantId = eventInfo.TenantId,
                                RegionId = eventInfo.RegionId,
                                SiteId = eventInfo.SiteId,
                                AlarmEvent = false,
                                PriorityAlarmOverlay = eventInfo.PriorityAlarmOverlay,
                                PersistentAlarm = eventInfo.PersistentAlarm,
                                Camera1 = eventInfo.EventInfoData.Camera1,
                                Camera2 = eventInfo.EventInfoData.Camera2,
                                DeviceTime = eventInfo.OccurredTime.Year > 2020 ? eventInfo.OccurredTime : null,
                            });
                            // Added rather than assigned, so the PipelineTicks instance collects
                            // time across every alarm call in this event.
                            if (_metrics != null) t.Alarm += DateTime.UtcNow.Ticks - alarmStart;
                        }
                        else if (compCatInfo.AlarmEvent || _cachedManager.GetAlarmIncident(eventInfo.DeviceUid) > 0)
                        {
                            // Only this branch sets translatedEventDescription; on every other
                            // path the history write below receives null.
                            translatedEventDescription = EventServiceHelper.TranslateEventDescription(_localizationSource,
                                (int) eventInfo.EventCode, compCatInfo.DisplayFormatResx, eventInfo.EventInfoData, true);

                            var alarmStart = _metrics != null ? DateTime.UtcNow.Ticks : 0;
                            // Raises an alarm for alarm-category events, or updates an alarm
                            // already open on this device for other events. Only alarm events send
                            // the category's reset list. A device time in 2020 or earlier is sent
                            // as null.
                            eventInfo.Incident = await AlarmServiceClient.CreateOrUpdateAlarm(new AlarmInfoMsg()
                            {
                                AlarmUid = eventInfo.DeviceUid,
                                AlarmDescription = translatedEventDescription,
                                EventCode = eventInfo.EventCode,
                                Priority = eventInfo.Priority,
                                ResetEvents = compCatInfo.AlarmEvent ? compCatInfo.ResetList : null,
                                TenantId = eventInfo.TenantId,
                                RegionId = eventInfo.RegionId,
                                SiteId = eventInfo.SiteId,
                                AlarmEvent = compCatInfo.AlarmEvent,
                                PriorityAlarmOverlay = eventInfo.PriorityAlarmOverlay,
                                PersistentAlarm = eventInfo.PersistentAlarm,
                                Camera1 = eventInfo.EventInfoData.Camera1,
                                Camera2 = eventInfo.EventInfoData.Camera2,
                                DeviceTime = eventInfo.OccurredTime.Year > 2020 ? eventInfo.OccurredTime : null,
                            });
                            if (_metrics != null) t.Alarm += DateTime.UtcNow.Ticks - alarmStart;
                        }
                    }
                    else
                    {
                        _logger.LogDebug("Skipped alarm processing due to in service mode");
                    }

                    //  Log to history database
                    if (compCatInfo.LogToHistory && (!eventInfo.IsRecalled || compCatInfo.AlarmEvent))
                    {
                        // Reached when the category logs to history and the event is either live
                        // or an alarm event; a recalled non-alarm event is not logged again.
                        var historyStart = _metrics != null ? DateTime.UtcNow.Ticks : 0;
                        await _dataManager.LogHistoryEventAsync(compCatInfo.DisplayFormatResx, eventInfo, translatedEventDescription);
                        if (_metrics != null) t.History += DateTime.UtcNow.Ticks - historyStart;
                        _logger.LogDebug("Event logged to history {text}", compCatInfo.DisplayFormatResx);
                    }

                    // The status update and the unknown-card notice exclude each other: the notice
                    // is sent only when the category needs no status update.
                    if (compCatInfo.UpdateStatusRequired)
                    {
                        // SSPFunction events use their OtherInfo as the status resource text;
                        // every other code uses the "E<code>" text set above.
                        var cosname = eventInfo.EventCode == EventCode.SSPFunction ? 
                            eventInfo.EventInfoData.OtherInfo : eventInfo.EventInfoData.EventText;

                        var statusStart = _metrics != null ? DateTime.UtcNow.Ticks : 0;
                        // The worker id is passed along with the status message.
                        await EventServiceClient.UpdateStatusAsync(new StatusUpdateMsg()
                        {
                            EventCode = eventInfo.EventCode,
                            ResourceText = cosname,
                            TenantId = eventInfo.TenantId,
                            DeviceUid = eventInfo.DeviceUid
                        }, _workerId);
                        if (_metrics != null) t.Status += DateTime.UtcNow.Ticks - statusStart;
                    }
                    else if (IsUnknownCardEvent(eventInfo))
                    {
                        //  Notify running clients of unknown card read/presented
                        var temp = eventInfo.EventInfoData.OtherInfo.Split(' ');
                        if (temp.Length > 0)
                        {
                            // The last space-separated word of OtherInfo is taken as the card
                            // data, so "Card 1234" gives "1234".
                            var cardData = temp[^1];
                            await NotificationServiceClient.NotifyUnknownCardAsync(new UnknownCardInfoMsg
                            {
                                DeviceUid = eventInfo.DeviceUid,
                                CardData = cardData
                            });
                        }
                    }

                    // Send swipe and show notification updates
                    if (IsSwipeAndShowEvent(eventInfo))
                    {
                        // CardHolderId defaults to 0 when absent, and ProcessedTime is sent as the
                        // creation time.
                        await NotificationServiceClient.NotifySwipeAndShowAsync(new SwipeAndShowInfoMsg()
                        {
                            DeviceUid = eventInfo.DeviceUid,
                            CardholderId = eventInfo.CardHolderId ?? 0,
                            DeviceTime = eventInfo.OccurredTime,
                            EventDescription = eventInfo.EventDescription,
                            CreationTime = eventInfo.ProcessedTime
                        });
                    }
                    
                    if (compCatInfo.PushNotification)
                    {
                        var notification = new NotificationMsg();
                        notification.EventInfo = JsonSerializer.Serialize(eventInfo);
                        notification.ResourceString = compCatInfo.DisplayFormatResx;
                    }


                    // Recalled events skip both the panel-user cache clear and auto-action.
                    if (!eventInfo.IsRecalled)
                    {
                        // For dual instate or rescind events, the cached entry named by UserInfo
                        // is dropped.
                        if (IsPanelUserConfigEvent(eventInfo))
                        {
                            _cachedManager.ClearDeviceInfo(eventInfo.EventInfoData.UserInfo);
                        }

                        //  Process Auto-Action
                        var autoStart = _metrics != null ? DateTime.UtcNow.Ticks : 0;
                        // Every live event that has a category reaches auto-action, whether or not
                        // it raised an alarm or was logged.
                        await AutoActionServiceClient.NotifiyEventLogged(eventInfo);
                        if (_metrics != null) t.Auto += DateTime.UtcNow.Ticks - autoStart;
                    }
                }
                else
                {
                    // Reached when even the NoSuchEvent fallback found no category, or the event
                    // was recalled or not controller-related.
                    _logger.LogWarning("Device {id} has no such event {eventcode}", eventInfo.DeviceUid, eventInfo.EventCode);
                    erc = ErrorCode.UnknownEvent;
                }
            }
            else
            {
                // The caller's metrics still record this event, with zero stage times.
                _logger.LogError("ProcessEventInfo Invalid device UID " + eventInfo.DeviceUid);
                erc = ErrorCode.InvIdFormat;
            }

            return erc;
        }

        /// <summary>
        /// True for unknown-card-read and invalid-card-presented codes, and only when OtherInfo has
        /// text from which to take the card data.
        /// </summary>
        private bool IsUnknownCardEvent(EventCosInfo eventInfo)
        {
            return (eventInfo.EventCode == EventCode.UnknownCardRead ||
                    eventInfo.EventCode == EventCode.InvalidCardPresented) &&
                !eventInfo.EventInfoData.OtherInfo.IsNullOrEmpty();
        }

        /// <summary>
        /// True for dual instate and rescind codes that carry a UserInfo value to use as the cache
        /// key.
        /// </summary>
        private bool IsPanelUserConfigEvent(EventCosInfo eventInfo)
        {
            return (eventInfo.EventCode == EventCode.RescindM3Dual ||
                    eventInfo.EventCode == EventCode.InstateM3Dual) &&
                !eventInfo.EventInfoData.UserInfo.IsNullOrEmpty();
        }

        /// <summary>
        /// Recalled events never notify; live events do when their code is in the cached
        /// swipe-and-show list.
        /// </summary>
        private bool IsSwipeAndShowEvent(EventCosInfo eventInfo)
        {
            if (eventInfo.IsRecalled)
            {
                return false;
            }

            return _cachedManager.GetSwipeAndShowEventList().Contains(eventInfo.EventCode);
        }

        /// <summary>
        /// A class rather than a struct, so ProcessEventInfo adds into the caller's instance, which
        /// then reads the totals for the metrics call.
        /// </summary>
        private sealed class PipelineTicks
        {
            /// <summary>
            /// Fields in ticks, each the sum of every timed call to one stage for a single event;
            /// they stay 0 when metrics are off.
            /// </summary>
            public long Alarm;
            public long History;
            public long Status;
            public long Auto;
        }
    }
}
