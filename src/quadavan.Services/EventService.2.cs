/*
 * Handles queued IPC messages for device events, operator actions, status updates and device cache
 * clears. OnMessageReceived lets one message through at a time using a static semaphore, reads the
 * header and dispatches on the message type. Each handler then re-reads the raw bytes with its own
 * body type. The event handlers fill in an EventCosInfo with site, tenant, region and names from
 * the shared CachedManager and the status manager. ProcessEventInfo then loads the event category,
 * raises or updates alarms, logs history, updates device status and queues the event. Once the
 * header deserialises, the client gets a reply carrying the header and an error code.
 */
using System.Text;
using System.Text.Json;
using Abp;
using Abp.Application.Services;
using RabbitMQ.Client.Events;
using Abp.Extensions;
using Abp.Localization;
using Abp.Localization.Sources;
using Microsoft.Extensions.Logging;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services
{
    public class EventService : UmsServiceBase, IEventService, ILordaVoService
    {
        /// <summary>
        /// Static with a single slot, so message handling is serialised across every EventService
        /// instance, not just this one.
        /// </summary>
        private static SemaphoreSlim _semaphoreSlim = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Built in Initialise with its own DataManager, separate from _dataManager; used for
        /// device status reads and writes.
        /// </summary>
        private IStatusService _statusMgr;
        private ILogHistory _dataManager;

        private readonly IEventCosWorker _eventCosWorker;
        private readonly IServiceResourceManager _serviceResourceManager;
        /// <summary>
        /// Process-wide cache used for device info, site names, category info and alarm incidents;
        /// this class and others may clear its entries.
        /// </summary>
        private readonly ICachedManager _cachedManager = CachedManager.Instance;
        /// <summary>
        /// Overwritten in the constructor by the injected logger, so this initialiser only applies
        /// until construction finishes.
        /// </summary>
        private readonly ILogger _logger = ServiceLogger.Instance.GetLogger();
        private readonly ILocalizationSource _localizationSource;
        /// <summary>
        /// Never null after construction because the constructor falls back to default settings, so
        /// the message handlers read it without checks.
        /// </summary>
        private readonly ServiceSettings _serviceSettings;

        public EventService(ILogger<EventService> logger,
            IEventCosWorker eventCosWorker,
            IServiceResourceManager serviceResourceManager,
            ILocalizationManager localizationManager) : base("quadavan.EventService", false)
        {
            _logger = logger;
            _eventCosWorker = eventCosWorker;
            _serviceResourceManager = serviceResourceManager;
            _serviceSettings = serviceResourceManager.GetServiceSettings() ?? new ServiceSettings();
            // Must be set before Initialise runs, because both data managers are constructed with
            // this localisation source.
            _localizationSource = localizationManager.GetSource("quadavan");
            Initialise();
        }

        private void Initialise()
        {
            _dataManager = new DataManager(_localizationSource);
            _statusMgr = new StatusManager(new DataManager(_localizationSource));
        }

        /// <summary>
        /// Starts the event worker after the base service has started. It defaults to 20 workers
        /// and batches of 5, and a setting only takes effect when it is positive. For example,
        /// BatchEventProcessingCount 0 with BatchProcessedCount 10 gives 20 workers and batches of
        /// 10.
        /// </summary>
        public override async Task RunAsync()
        {
            await base.RunAsync();
            var _workerCount = 20;
            var _eventBatchCount = 5;
            var logLevel = 1;
            // Settings are fetched again here rather than taken from _serviceSettings, so a null
            // result leaves both defaults in place.
            var settings = _serviceResourceManager.GetServiceSettings();

            if (settings != null)
            {
                if (settings.BatchEventProcessingCount > 0)
                {
                    _workerCount = settings.BatchEventProcessingCount;
                }

                if (settings.BatchProcessedCount > 0)
                {
                    _eventBatchCount = settings.BatchProcessedCount;
                }
            }

            _eventCosWorker.Run(logLevel, _workerCount, _eventBatchCount);
        }

        /// <summary>
        /// Deserialises the message as IpcMsg&lt;object&gt; only to read the header. If that yields
        /// null, it returns without replying. Any exception thrown while decoding this header
        /// escapes, because it happens before the try block.
        /// </summary>
        private async Task MessageProcessing(BasicDeliverEventArgs ea)
        {
            if (_serviceSettings.LogMessageQueueOperations)
            {
                _logger.LogInformation($"{this} OnMessageReceived called tag: {ea.DeliveryTag}");
            }

            var body = ea.Body.ToArray();
            IpcMsg<object> msg = JsonSerializer.Deserialize<IpcMsg<object>>(Encoding.UTF8.GetString(body));

            if (msg == null)
            {
                return;
            }

            // Stays OperationCompleted for the update-status and clear-cache handlers and for
            // unknown message types, because those paths never assign it.
            var erc = ErrorCode.OperationCompleted;

            try
            {
                switch (msg.Header.MessageType)
                {
                    case (int)IpcMsgType.MsgType_Event:
                        erc = await ProcessEventRequest(body);
                        break;
                    case (int)IpcMsgType.MsgType_OperatorActionEventHandling:
                        erc = await ProcessOperatorActionEvent(body);
                        break;
                    case (int)IpcMsgType.MsgType_UpdateStatus:
                        await ProcessUpdateStatusRequest(body);
                        break;
                    case (int)IpcMsgType.MsgType_ClearDeviceCacheInfo:
                        await ProcessClearDeviceCacheRequest(body);
                        break;
                }
            }
            catch (Exception ex)
            {
                // AbpException and ObjectDisposedException are reported as
                // DatabaseOperationCancelled and anything else as Exception. Both copy the
                // exception text into Header.Result so the client sees it.
                switch (ex)
                {
                    case AbpException _:
                    case ObjectDisposedException _:
                        erc = ErrorCode.DatabaseOperationCancelled;
                        msg.Header.Result = ex.Message;
                        _logger.LogError($"{this} {ex.Source} msgType {msg.Header.MessageType}: {ex.Message}");
                        break;
                    default:
                        _logger.LogError($"{this} OnMessageReceived msgType {msg.Header.MessageType}: {ex.Message}");
                        erc = ErrorCode.Exception;
                        msg.Header.Result = ex.Message;
                        break;
                }
            }
            finally
            {
                // Runs whatever the outcome once the header is known, so the sender always gets a
                // reply. The reply holds only the serialised header, not the body.
                msg.Header.ReturnError = (int)erc;
                await _rmq.ReplyToClient(ea, JsonSerializer.Serialize(msg.Header));
                if (_serviceSettings.LogMessageQueueOperations)
                {
                    _logger.LogInformation($"{this} OnMessageReceived acked tag: {ea.DeliveryTag}");
                }
            }
        }

        protected override async Task OnMessageReceived(object sender, BasicDeliverEventArgs ea)
        {
            // Blocks the calling thread until the shared slot is free; the release in finally
            // keeps an exception from leaving the slot taken.
            _semaphoreSlim.Wait();
            try
            {
                await MessageProcessing(ea);
            }
            finally
            {
                _semaphoreSlim.Release();
            }
        }

        /// <summary>
        /// Called before PrepareOperatorEventInfo, so EventInfoData.DeviceInfo still holds the
        /// incoming value. For schedules it is used as the key for clearing the custom event
        /// category. For every other type, the cached device info for the uid is dropped instead.
        /// </summary>
        private void UpdateDeviceCache(EventCosInfo eventInfo)
        {
            var deviceType = GetDeviceType(eventInfo.DeviceUid);

            if (deviceType == DeviceType.Schedule)
            {
                _dataManager.ClearCustomEventCat(eventInfo.EventInfoData.DeviceInfo);
            }
            else
            {
                _cachedManager.ClearDeviceInfo(eventInfo.DeviceUid);
            }
        }

        /// <summary>
        /// Rewrites an operator-action event so it describes the acted-on device. It uses the
        /// remapped device type from GetDeviceType, so lanes 25 to 41 are handled as CardHolder.
        /// </summary>
        private void PrepareOperatorEventInfo(EventCosInfo eventInfo)
        {
            var etype = GetDeviceType(eventInfo.DeviceUid);

            var deviceString = _localizationSource.GetString($"{etype}");
            // Combines the localised type name with the parent uid, for example "<Door text>:
            // <parent uid>". The null fallback covers a missing translation when there is no
            // parent uid.
            eventInfo.EventInfoData.DeviceInfo = (string.IsNullOrEmpty(eventInfo.ParentUid) ? deviceString : deviceString + ": " + eventInfo.ParentUid) ?? "";
            // Cleared after being folded into DeviceInfo, so the parent uid is not carried further
            // on this event.
            eventInfo.ParentUid = null;

            // DeviceAddress carries the integer value of the device type rather than an address.
            eventInfo.DeviceAddress = (int)etype;

            if (etype == DeviceType.OperatorProfile)
            {
                // For operator profiles the device number is the card holder id. The time is reset
                // to the current UTC time, except for the cache-update event code.
                eventInfo.CardHolderId = eventInfo.DeviceUid.GetDeviceNumber();
                // the cache update action does not update occurred time
                if (eventInfo.EventCode != EventCode.RepMgrDCachingEventCode)
                {
                    eventInfo.OccurredTime = DateTime.UtcNow;
                }
            }
            else if (etype == DeviceType.AccessUnit)
            {
                // For access units the controller id part of the uid is stored as the card holder
                // id.
                eventInfo.CardHolderId = eventInfo.DeviceUid.GetControllerId();
            }

            if (etype == DeviceType.Door || etype == DeviceType.DoorMonitor
                                         || etype == DeviceType.ExitLane)
            {
                // For doors, door monitors and exit lanes the device number is stored as the
                // region id.
                eventInfo.RegionId = eventInfo.DeviceUid.GetDeviceNumber();
            }

            // EntityId gets the device number for every type, including those handled above.
            eventInfo.EntityId = eventInfo.DeviceUid.GetDeviceNumber();
        }

        /// <summary>
        /// The outer message is deserialised outside the try block, so a JsonException there
        /// reaches MessageProcessing and is reported as ErrorCode.Exception. A failure on the inner
        /// EventInfo is only logged and returns OperationCompleted.
        /// </summary>
        private async Task<ErrorCode> ProcessOperatorActionEvent(byte[] info)
        {
            var eventMsg = JsonSerializer.Deserialize<IpcMsg<EventMsg>>(Encoding.UTF8.GetString(info)).Body;
            try
            {
                var eventInfo = JsonSerializer.Deserialize<EventCosInfo>(eventMsg.EventInfo);
                // Taken from the raw uid before DeviceUid is replaced with the operator uid
                // further down; the operator check near the end depends on this original type.
                var deviceType = eventInfo.DeviceUid.GetDeviceType();
                var deviceUid = eventInfo.DeviceUid;

                // An UpdateStatus operator action on device number 0 has no device of its own. The
                // lookup is redirected to the controller built from the uid's controller id, and
                // OtherInfo is prefixed with the translated type name.
                if (eventInfo.EventCode == EventCode.OperatorActionEventCode
                    && eventInfo.EventInfoData.ControllerInfo == "UpdateStatus"
                    && eventInfo.DeviceUid.GetDeviceNumber() == 0)
                {
                    // from web client update status this is offered on Interlock for the monitoring point
                    // create a controller uid
                    deviceUid = UidHelper.BuildDeviceUid(DeviceType.Controller, 0, eventInfo.DeviceUid.GetControllerId());

                    // allow translation of the event information
                    var deviceTranslation = _localizationSource.GetString($"{deviceType}");
                    eventInfo.EventInfoData.OtherInfo = $"{deviceTranslation} {eventInfo.EventInfoData.OtherInfo}";
                }

                var deviceInfo = _cachedManager.GetDeviceInfo(deviceUid);

                // Keeps an existing tenant, otherwise takes the device's tenant, and defaults to
                // tenant 1 when both are null.
                eventInfo.TenantId = eventInfo.TenantId ?? deviceInfo.TenantId ?? 1;

                // Add 259 needs to update d-b and set name as the occurred
                if (eventInfo.EventCode == EventCode.RepMgrDCachingEventCode)
                {
                    // The cache is cleared first, while DeviceInfo still holds the incoming text;
                    // PrepareOperatorEventInfo then overwrites it.
                    UpdateDeviceCache(eventInfo);
                    PrepareOperatorEventInfo(eventInfo);
                }
                else if (eventInfo.EventCode == EventCode.OperatorActionClearEventCode)
                {
                    // the cleared event needs to be put in the operator information
                    eventInfo.EventInfoData.OtherInfo = eventInfo.EventInfoData.DeviceInfo;
                    // OtherInfo is copied before PrepareOperatorEventInfo rewrites DeviceInfo.
                    // ProcessEventInfo later uses OtherInfo as the uid of the alarm to
                    // acknowledge.
                    PrepareOperatorEventInfo(eventInfo);
                }
                else
                {
                    // Region is only filled when the sender gave none. Types with region support
                    // take the device's region. Otherwise a positive ControllerId supplies both
                    // region and site from that controller.
                    if (eventInfo.RegionId == null)
                    {
                        if (deviceType.DeviceRegionSupport())
                        {
                            eventInfo.RegionId = deviceInfo.RegionId;
                        }
                        else if (eventInfo.ControllerId > 0)
                        {
                            // devices can action an event from a different controller
                            var controllerInfo = _cachedManager.GetDeviceInfo(UidHelper.BuildDeviceUid(DeviceType.Controller, 0, (int)eventInfo.ControllerId));
                            eventInfo.RegionId = controllerInfo.RegionId;
                            eventInfo.SiteId = controllerInfo.SiteId;
                        }
                    }
                    eventInfo.EventInfoData.DeviceInfo = deviceInfo.Name;
                }
                // get operator info
                eventInfo.DeviceUid = UidHelper.BuildDeviceUid(DeviceType.Operator, 0, (int)eventInfo.OperatorId);
                var operatorInfo = _cachedManager.GetDeviceInfo(eventInfo.DeviceUid);

                if (eventInfo.OperatorId == 0)
                {
                    // Operator id 0 has no operator record of its own, so the name is set here for
                    // display.
                    operatorInfo.Name = "system user";
                }

                // If the original device was an operator, its name moves to UserInfo and is
                // removed from the device text. Otherwise UserInfo is set only when it would not
                // just repeat DeviceInfo.
                if (deviceType == DeviceType.Operator)
                {
                    eventInfo.EventInfoData.UserInfo = operatorInfo.Name;
                    eventInfo.EventInfoData.DeviceInfo = eventInfo.EventInfoData.DeviceInfo.Replace(operatorInfo.Name, "");
                }
                else if (eventInfo.EventInfoData.DeviceInfo != operatorInfo.Name)
                {
                    eventInfo.EventInfoData.UserInfo = operatorInfo.Name;
                }

                return await ProcessEventInfo(eventInfo);
            }
            catch (JsonException)
            {
                _logger.LogError("Failed to deserialise EventCosInfo " + eventMsg.EventInfo);
            }

            // Reached only after an inner deserialisation failure, which is reported as success.
            return ErrorCode.OperationCompleted;
        }

        /// <summary>
        /// Returns the uid's device type, except that lanes numbered 25 to 41 inclusive count as
        /// CardHolder. For example, lane 30 gives CardHolder and lane 24 gives Lane. Only the
        /// operator-action path uses this remapping.
        /// </summary>
        private DeviceType GetDeviceType(string deviceUid)
        {
            var type = deviceUid.GetDeviceType();

            if (type == DeviceType.Lane)
            {
                int number = deviceUid.GetDeviceNumber();
                if (number >= 25 && number <= 41)
                {
                    // the non standard LPR requests event manager process the event against the card holder
                    return DeviceType.CardHolder;
                }
                else
                {
                    return type;
                }
            }
            else
            {
                return type;
            }
        }

        /// <summary>
        /// The body is a device uid string, and a null or empty body is ignored. Work is
        /// synchronous, and a decoding failure is only logged, so the reply still reports
        /// OperationCompleted.
        /// </summary>
        private Task ProcessClearDeviceCacheRequest(byte[] info)
        {
            try
            {
                var msg = JsonSerializer.Deserialize<IpcMsg<string>>(Encoding.UTF8.GetString(info));
                _logger.LogDebug("Processing clear device cache {info}", msg.Body);
                if (!msg.Body.IsNullOrEmpty())
                {
                    _cachedManager.ClearDeviceInfo(msg.Body);
                }
            }
            catch (JsonException)
            {
                _logger.LogError("Failed to deserialise {info}", Encoding.UTF8.GetString(info));
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// The notification is sent only after the status update completes. Exceptions other than
        /// JsonException propagate to MessageProcessing and set the reply's error code.
        /// </summary>
        private async Task ProcessUpdateStatusRequest(byte[] info)
        {
            try
            {
                var msg = JsonSerializer.Deserialize<IpcMsg<StatusInfoMsg>>(Encoding.UTF8.GetString(info));

                _logger.LogDebug("Processing status update request {info}", msg.Body);
                await _statusMgr.UpdateStatusAsync(msg.Body);

                await NotificationServiceClient.NotifyStatusChangedAsync(msg.Body);
            }
            catch (JsonException)
            {
                _logger.LogError("Failed to deserialise StatusInfo {info}", Encoding.UTF8.GetString(info));
            }
        }

        /// <summary>
        /// True for every type except operator profiles, doors, servers and access levels; the
        /// Controller type itself counts as controller-related.
        /// </summary>
        private bool IsControllerRelatedType(DeviceType deviceType)
        {
            return deviceType != DeviceType.OperatorProfile && deviceType != DeviceType.Door &&
                    deviceType != DeviceType.Server && deviceType != DeviceType.AccessLevel;
        }

        /// <summary>
        /// Returns OperationCompleted for processed or skipped events and
        /// JsonSerializationException when the inner EventInfo cannot be read. As with operator
        /// actions, a bad outer message throws to the caller.
        /// </summary>
        private async Task<ErrorCode> ProcessEventRequest(byte[] info)
        {
            ErrorCode erc = ErrorCode.OperationCompleted;

            var eventMsg = JsonSerializer.Deserialize<IpcMsg<EventMsg>>(Encoding.UTF8.GetString(info)).Body;

            try
            {
                _logger.LogDebug("Processing event start " + eventMsg.EventInfo);
                var eventInfo = JsonSerializer.Deserialize<EventCosInfo>(eventMsg.EventInfo);

                // Later steps write into EventInfoData, so a missing object is created first.
                eventInfo.EventInfoData ??= new EventInfoData();

                var skipProcessing = false;
                var deviceType = eventInfo.DeviceUid.GetDeviceType();

                if (IsControllerRelatedType(deviceType))
                {
                    // Uses the controller built from the uid's controller id when that id is
                    // positive; otherwise the event's own uid is treated as the controller.
                    var controllerUid = eventInfo.DeviceUid.GetControllerId() > 0 ? UidHelper.BuildDeviceUid(DeviceType.Controller, 0, eventInfo.DeviceUid.GetControllerId()) : eventInfo.DeviceUid;

                    var controllerInfo = _cachedManager.GetDeviceInfo(controllerUid);

                    eventInfo.SiteId = controllerInfo.SiteId;
                    eventInfo.TenantId = controllerInfo.TenantId;

                    var siteName = _cachedManager.GetSiteName(controllerInfo.SiteId);

                    var status = await _statusMgr.GetDeviceStatusAsync(controllerUid);
                    // Service mode means the controller's current status contains the service-mode
                    // code; ProcessEventInfo then suppresses alarms unless an incident already
                    // exists.
                    eventInfo.IsServiceMode = status != null && status.Contains(EventCode.ServiceModeEventCode);

                    if (deviceType != DeviceType.Controller)
                    {
                        // event is not from the controller itself (exp monitoring point)
                        eventInfo.ParentUid = controllerUid;
                        // Events from devices under a controller, such as a monitoring point, get
                        // the controller as parent and a "site name + controller name" label.
                        eventInfo.EventInfoData.ControllerInfo = siteName + " " + controllerInfo.Name;
                        eventInfo.TenantId = controllerInfo.TenantId;
                        eventInfo.ControllerId = controllerInfo.RecordId;
                        eventInfo.SiteId = controllerInfo.SiteId;
                    }
                    else if (status != null)
                    {
                        // can also check for status only controller & offline - ignore processing
                        skipProcessing = status.Contains(EventCode.CoupledOfflineEventCode) && eventInfo.EventCode != EventCode.CoupledOnlineEventCode;
                        if (!skipProcessing)
                        {
                            // skip if current state is reported again
                            if (eventInfo.EventCode == EventCode.OnlineEventCode || eventInfo.EventCode == EventCode.OfflineEventCode)
                            {
                                skipProcessing = status.Contains(eventInfo.EventCode);
                            }
                        }
                    }

                    if (!skipProcessing)
                    {
                        var deviceInfo = _cachedManager.GetDeviceInfo(eventInfo.DeviceUid);
                        // Types with region support prefer the device's own region and fall back
                        // to the controller's; all other types always take the controller region.
                        eventInfo.RegionId = deviceType.DeviceRegionSupport() ? (deviceInfo.RegionId ?? controllerInfo.RegionId) : controllerInfo.RegionId;

                        if (string.IsNullOrEmpty(eventInfo.DeviceName))
                        {
                            eventInfo.DeviceName = deviceInfo.Name;
                        }

                        // Controllers are labelled "site name + device name"; other devices use
                        // DeviceName, which was filled from the cache above if it was empty.
                        eventInfo.EventInfoData.DeviceInfo = deviceType == DeviceType.Controller ? siteName + " " + deviceInfo.Name : eventInfo.DeviceName;
                    }

                }
                else if (string.IsNullOrEmpty(eventInfo.DeviceName))
                {
                    // Non-controller types only look up the cache when no DeviceName was sent;
                    // when one was sent, DeviceInfo is left as received.
                    var deviceInfo = _cachedManager.GetDeviceInfo(eventInfo.DeviceUid);
                    eventInfo.EventInfoData.DeviceInfo = deviceInfo.Name;
                    eventInfo.DeviceName = deviceInfo.Name;
                }

                // process 
                if (!skipProcessing)
                {
                    // A skipped event is neither categorised nor stored, and the reply still
                    // reports OperationCompleted.
                    erc = await ProcessEventInfo(eventInfo);
                }
                _logger.LogDebug("Processing event complete " + eventInfo.DeviceUid);
            }
            catch (JsonException)
            {
                _logger.LogError("Failed to deserialise EventCosInfo {info}", eventMsg.EventInfo);
                erc = ErrorCode.JsonSerializationException;
            }

            return erc;
        }

        /// <summary>
        /// Returns the per-device custom category when one exists, merged with the cached per-type
        /// values. When there is none, it returns the cached category, or null if neither exists.
        /// </summary>
        private async Task<CCatEventInfo> LoadEventCatInfo(string deviceUid, EventCode eventCode)
        {
            var deviceType = deviceUid.GetDeviceType();
            string controllerDeviceUid = deviceUid;

            // Parking zones are looked up as a car park uid built from the zone's controller id
            // and device number, under the CarPark type.
            if (deviceType == DeviceType.ParkingZone)
            {
                // for now not sure for parking zone ops how the device uid is organised
                controllerDeviceUid = UidHelper.BuildDeviceUid(DeviceType.CarPark, deviceUid.GetControllerId(), deviceUid.GetDeviceNumber());
                deviceType = DeviceType.CarPark;
            }

            // The cached category is keyed by device type and event code, whereas the custom
            // category is read per device uid.
            string cCatKey = CachedManager.GetCCatKey(deviceType, eventCode);
            var dalInfo = _cachedManager.GetCompCatInfo(cCatKey);
            var custEvent = await _dataManager.ReadCustomEventCatAsync(controllerDeviceUid, eventCode);

            if (custEvent != null)
            {
                // Alarm, display and output settings come from the custom record. Format text,
                // reset list and the status flags come from the cache, and the flags become false
                // when no cached entry exists.
                var leCatInfo = new CCatEventInfo()
                {
                    Priority = custEvent.Priority,
                    AlarmEvent = custEvent.AlarmEvent,
                    AckRequired = custEvent.AckRequired,
                    Color = custEvent.Color,
                    CustomText = custEvent.CustomText,
                    EventCode = eventCode,
                    Flashing = custEvent.Flashing,
                    FollowUpAckRequired = custEvent.FollowUpAckRequired,
                    LogToHistory = custEvent.LogToHistory,
                    OutputToApi = custEvent.OutputToApi,
                    EmailOnEvent = custEvent.EmailOnEvent,
                    PriorityAlarmOverlay = custEvent.PriorityAlarmOverlay,
                    PersistentAlarm = custEvent.PersistentAlarm,
                    PushNotification = custEvent.PushNotification,
                    RespondeRequired = custEvent.RespondeRequired,
                    RestoralRequired = custEvent.RestoralRequired,
                    RestoredType = custEvent.RestoredType,
                    Icon = custEvent.Icon,
                    // from cache values
                    DisplayFormatResx = dalInfo?.DisplayFormatResx,
                    ResetList = dalInfo?.ResetList,
                    RetainInStatus = (dalInfo != null) && dalInfo.RetainInStatus,
                    StatusFilter = (dalInfo != null) && dalInfo.StatusFilter,
                    UpdateStatusRequired = (dalInfo != null) && dalInfo.UpdateStatusRequired
                };

                return leCatInfo;
            }
            return dalInfo;
        }

        /// <summary>
        /// Categorises one event and acts on it. An invalid uid gives MessageMissingParameters, and
        /// an event with no category even after the unlinked fallback gives NoSuchEventCode.
        /// </summary>
        private async Task<ErrorCode> ProcessEventInfo(EventCosInfo eventInfo)
        {
            ErrorCode erc = ErrorCode.OperationCompleted;

            if (UidHelper.IsValid(eventInfo.DeviceUid))
            {
                var compCatInfo = await LoadEventCatInfo(eventInfo.DeviceUid, eventInfo.EventCode);

                // A controller-related device with no category for this code, and not recalled, is
                // turned into an unlinked event on its controller. The original device and code
                // are kept in OtherInfo, and the category is looked up again for the controller.
                if (compCatInfo == null && !eventInfo.IsRecalled && IsControllerRelatedType(eventInfo.DeviceUid.GetDeviceType()))
                {
                    // build into a linked controller event
                    var controllerId = UidHelper.GetControllerId(eventInfo.DeviceUid);
                    eventInfo.EventInfoData.OtherInfo = $"Device {eventInfo.DeviceName} has no such event {eventInfo.EventCode}";
                    eventInfo.DeviceUid = UidHelper.BuildDeviceUid(DeviceType.Controller, 0, controllerId);
                    eventInfo.ControllerId = controllerId;
                    eventInfo.EventInfoData.DeviceInfo = eventInfo.EventInfoData.ControllerInfo;
                    eventInfo.EventCode = EventCode.UnlinkedEventCode;

                    compCatInfo = await LoadEventCatInfo(eventInfo.DeviceUid, eventInfo.EventCode);
                }

                if (compCatInfo != null)
                {
                    // EventText is "E" followed by the event code; the status update below uses it
                    // as resource text.
                    eventInfo.EventInfoData.EventText = $"E{eventInfo.EventCode}";
                    eventInfo.EventInfoData.CustomText = compCatInfo.CustomText;
                    eventInfo.Priority = compCatInfo.Priority;
                    eventInfo.OutputToApi = compCatInfo.OutputToApi;
                    eventInfo.EmailOnEvent = compCatInfo.EmailOnEvent;
                    eventInfo.PriorityAlarmOverlay = compCatInfo.PriorityAlarmOverlay;

                    eventInfo.PersistentAlarm = compCatInfo.PersistentAlarm;

                    string translatedEventDescription = null;

                    // In service mode, alarm handling runs only if the device already has an alarm
                    // incident, so open alarms can still be updated.
                    if (!eventInfo.IsServiceMode || _cachedManager.GetAlarmIncident(eventInfo.DeviceUid) > 0)
                    {
                        if (eventInfo.EventCode == EventCode.OperatorActionClearEventCode
                            && !eventInfo.EventInfoData.OtherInfo.IsNullOrEmpty())
                        {
                            // Operator clear events with a target in OtherInfo are sent to the
                            // alarm service as a non-alarm update for that alarm uid. The
                            // description comes from the fixed acknowledge resource.
                            var acknowledgeDescription = EventServiceHelper.TranslateEventDescription(_localizationSource,
                                (int)eventInfo.EventCode,
                                "Event_OperatorAcknowledgeAlarm",
                                eventInfo.EventInfoData,
                                true);

                            // Device times in 2020 or earlier are sent as null, so an unset time
                            // is not passed on as a real device time.
                            eventInfo.Incident = await AlarmServiceClient.CreateOrUpdateAlarm(new AlarmInfoMsg()
                            {
                                AlarmUid = eventInfo.EventInfoData.OtherInfo,
                                AlarmDescription = acknowledgeDescription,
                                EventCode = eventInfo.EventCode,
                                Priority = eventInfo.Priority,
                                ResetEvents = null,
                                TenantId = eventInfo.TenantId,
                                RegionId = eventInfo.RegionId,
                                SiteId = eventInfo.SiteId,
                                AlarmEvent = false,
                                PriorityAlarmOverlay = eventInfo.PriorityAlarmOverlay,
                                PersistentAlarm = eventInfo.PersistentAlarm,
                                DeviceTime = eventInfo.OccurredTime.Year <= 2020 ? null : eventInfo.OccurredTime
                            });
                        }
                        else if (compCatInfo.AlarmEvent || _cachedManager.GetAlarmIncident(eventInfo.DeviceUid) > 0)
                        {
                            // Alarms are raised or updated when the category marks an alarm or the
                            // device has an open incident; reset events are only sent for alarm
                            // categories. This is the only place the translated description is
                            // set, so history otherwise receives null.
                            translatedEventDescription = EventServiceHelper.TranslateEventDescription(_localizationSource,
                                (int)eventInfo.EventCode, compCatInfo.DisplayFormatResx, eventInfo.EventInfoData, true);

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
                                DeviceTime = eventInfo.OccurredTime.Year <= 2020 ? null : eventInfo.OccurredTime
                            });
                        }
                    }
                    else
                    {
                        _logger.LogDebug("Skipped alarm processing due to in service mode");
                    }

                    // don't log history if it is a recalled event
                    if (compCatInfo.LogToHistory && (!eventInfo.IsRecalled || compCatInfo.AlarmEvent))
                    {
                        // History is written when the category asks for it, skipping recalled
                        // events unless they are alarm events.
                        await _dataManager.LogHistoryEventAsync(compCatInfo.DisplayFormatResx, eventInfo, translatedEventDescription);
                        _logger.LogDebug("Event logged to history {text}", compCatInfo.DisplayFormatResx);
                    }

                    // send instruction to the status server to do an update on the device status
                    if (compCatInfo.UpdateStatusRequired)
                    {
                        // Operator service-mode actions use OtherInfo as the status text; every
                        // other event uses the E-code text.
                        var text = eventInfo.EventCode == EventCode.OperatorActionServiceModeEventCode ? eventInfo.EventInfoData.OtherInfo : eventInfo.EventInfoData.EventText;
                        var info = new StatusInfo()
                        {
                            EventCode = eventInfo.EventCode,
                            ResourceText = text,
                            TenantId = eventInfo.TenantId,
                            DeviceUid = eventInfo.DeviceUid
                        };
                        await _statusMgr.UpdateStatus(info);
                        // Status listeners are notified with only the device uid after the status
                        // has been updated.
                        await NotificationServiceClient.NotifyStatusChangedAsync(new StatusInfoMsg { DeviceUid = eventInfo.DeviceUid });
                    }

                    // build the push notification message
                    if (compCatInfo.PushNotification)
                    {
                        var notification = new NotificationMsg
                        {
                            EventInfo = JsonSerializer.Serialize(eventInfo),
                            ResourceString = compCatInfo.DisplayFormatResx
                        };
                    }

                    if (!eventInfo.IsRecalled)
                    {
                        // Recalled events are not queued again; new events go on the queue at
                        // normal priority.
                        await EventServiceClient.AddEventToQueue(eventInfo, RawEventPriority.Normal);
                    }
                }
                else
                {
                    _logger.LogWarning("Device {id} has no such event {eventcode}", eventInfo.DeviceUid, eventInfo.EventCode);
                    // Reported to the caller, so an unknown event code is visible in the reply
                    // rather than only in the log.
                    erc = ErrorCode.NoSuchEventCode;
                }
            }
            else
            {
                _logger.LogError("ProcessEventInfo Invalid device UID " + eventInfo.DeviceUid);
                erc = ErrorCode.MessageMissingParameters;
            }
            return erc;
        }
    }
}
