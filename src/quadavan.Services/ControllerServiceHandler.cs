/*
 * Receives IPC requests as UTF-8 JSON bytes, reads the message type from the header and hands the
 * same payload to a routine that deserializes the typed body. Config, retrieve and device-action
 * requests are queued through a DataStore handler obtained from ServiceFactory. A comms worker is
 * then started on the panel server queue registered for the controller. Panel and event servers
 * register into JSON lists in the distributed cache, guarded by a static semaphore and a cache
 * flag, and each controller's path signatures map to queue names under a per-controller key.
 * Device imports run as one tracked worker per controller UID. Device conversion rewrites a legacy
 * 4DC controller, its doors and readers as DGP and NAC records inside one database transaction,
 * raising events for warnings and throwing on failures.
 */
using quadavan.ServiceCore.Api;
using System.Text.Json;
using System.Text;
using Microsoft.Extensions.Caching.Distributed;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCommon;
using quadavan.ServiceCore;
using Microsoft.Extensions.Logging;
using quadavan.EntityFrameworkCore;
using quadavan.Entities.Dtos;
using quadavan.Entities;
using quadavan.Services;
using Microsoft.EntityFrameworkCore;
using Abp.UI;
using quadavan.ServiceCore.Shared;
using System.Collections.Concurrent;
using quadavan.ServiceCommon.Shared;
using StrKey = quadavan.Services.ServiceDistnConsts;

namespace quadavan.Services
{
    [Service(IpcMsgType.RegisterActivePanel)]
    [Service(IpcMsgType.RemoveActivePanel)]
    [Service(IpcMsgType.GetRegisterInfo)]
    [Service(IpcMsgType.RegisterControllerService)]
    [Service(IpcMsgType.RegisterEventService)]
    [Service(IpcMsgType.RequestUnRegisteredControllers)]
    [Service(IpcMsgType.SendConfig)]
    [Service(IpcMsgType.SendMultipleConfigs)]
    [Service(IpcMsgType.RetrieveConfig)]
    [Service(IpcMsgType.RetrieveUserData)]
    [Service(IpcMsgType.SendDeviceAction)]
    [Service(IpcMsgType.PanelServerKeepAlive)]
    [Service(IpcMsgType.ImportDevices)]
    [Service(IpcMsgType.ConvertDevice)]
    public partial class ControllerServiceHandler : ServiceBaseHandler, IServiceHandler
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Base values that are added to 4DC input, relay and reader numbers to build packed NAC
        /// addresses. ConvertInputAddress, ConvertRelayAddress and GetReaderDevice use them, and
        /// the packed value is split into bus, sub-address and number bytes when readers are saved.
        /// </summary>
        private const int NAC_OnboardBase = 0x1000000;
        private const int NAC_AddressBase_DWI1 = 0x2010000;
        private const int NAC_AddressBase_DWI2 = 0x2020000;
        private const int NAC_AddressBase_RAS = 0x3000000;

        /// <summary>
        /// Keyed by the controller UID built in StartImportWorkerProcessAsync. An entry is added
        /// before its worker starts and is removed in WorkerTaskCompleted. Because this is an
        /// instance field, it only tracks workers started by this handler instance.
        /// </summary>
        private ConcurrentDictionary<string, IWorkerTask> _importTasks = new ConcurrentDictionary<string, IWorkerTask>();
        /// <summary>
        /// This holds the lock object exposed by ServiceDistnHelper, so code using either reference
        /// waits on the same semaphore. It serializes read-modify-write of the cached server lists
        /// only within this process; the ServiceInProgress cache key in AddServerToListAsync is the
        /// separate gate shared through the cache.
        /// </summary>
        private static readonly SemaphoreSlim _registerServerLock = ServiceDistnHelper._serverListLock;

        /// <summary>
        /// The cache passed in holds all registration state and is also handed to every handler
        /// created through ServiceFactory for DataStore requests.
        /// </summary>
        public ControllerServiceHandler(IDistributedCache distributedCache, ILogger logger)
        {
            _distributedCache = distributedCache;
            _logger = logger;
        }

        /// <summary>
        /// The payload is deserialized twice: once here with an object body to read the header, and
        /// again in each routine with its typed body. A null message or a type not listed in the
        /// switch yields an empty string. Invalid JSON makes JsonSerializer throw, and that
        /// exception reaches the caller.
        /// </summary>
        public Task<string> HandleServiceRequestAsync(byte[] payload)
        {
            var jsonStr = System.Text.Encoding.UTF8.GetString(payload);
            // The body is typed as object only so that the header can be read before the body's
            // shape is known.
            var msg = JsonSerializer.Deserialize<IpcMsg<object>>(jsonStr);

            if (msg != null)
            {
                // The header holds the type as an int, which is cast to the enum for the switch.
                var type = (IpcMsgType)msg.Header.MessageType;
                switch (type)
                {
                    // Register and remove share one routine, and the flag decides whether a new
                    // entry is written after the old one is removed.
                    case IpcMsgType.RegisterActivePanel:
                        {
                            return ProcessRegisterActivePanel(payload, true);
                        }
                    case IpcMsgType.RemoveActivePanel:
                        {
                            return ProcessRegisterActivePanel(payload, false);
                        }
                    case IpcMsgType.GetRegisterInfo:
                        {
                            // GetRegisterInfo is the only case deserialized here, because
                            // ProcessGetPanelRegisterInfo takes a message object and is also
                            // called internally with objects built in code.
                            var body = JsonSerializer.Deserialize<IpcMsg<ServiceGetRegisterInfoMsg>>(System.Text.Encoding.UTF8.GetString(payload)).Body;
                            return ProcessGetPanelRegisterInfo(body);
                        }
                    case IpcMsgType.RegisterControllerService:
                        {
                            return ProcessRegisterControllerService(payload);
                        }
                    case IpcMsgType.RegisterEventService:
                        {
                            return ProcessRegisterEventService(payload);
                        }
                    case IpcMsgType.RequestUnRegisteredControllers:
                        {
                            return ProcessGetUnRegisteredControllersAsync(payload);
                        }
                    case IpcMsgType.SendConfig:
                        {
                            return ProcessSendConfigAsync(payload);
                        }
                    case IpcMsgType.SendMultipleConfigs:
                        {
                            return ProcessSendMultipleConfigAsync(payload);
                        }
                    case IpcMsgType.RetrieveConfig:
                        {
                            // Both retrieval types share one routine. Only the data model of the
                            // queued request differs, and both start the RetrieveConfig worker.
                            return ProcessRetrieveConfigAsync(payload, DataModelType.ControllerInfoRequest);
                        }
                    case IpcMsgType.RetrieveUserData:
                        {
                            return ProcessRetrieveConfigAsync(payload, DataModelType.UploadUserData);
                        }
                    case IpcMsgType.SendDeviceAction:
                        {
                            return ProcessSendDeviceActionAsync(payload);
                        }
                    case IpcMsgType.PanelServerKeepAlive:
                        {
                            return ProcessPanelServerKeepAliveAsync(payload);
                        }
                    case IpcMsgType.ImportDevices:
                        {
                            return ProcessImportDevices(payload);
                        }
                    case IpcMsgType.ConvertDevice:
                        {
                            return ProcessConvertDevice(payload);
                        }
                }
            }

            // Reached for a null message or for a message type that has no case above.
            return Task.FromResult(string.Empty);
        }

        /// <summary>
        /// The returned task finishes when tcs gets a result. StartImportWorkerProcessAsync sets it
        /// directly when no worker is started, and WorkerTaskStarted sets the completion source
        /// carried in its event args.
        /// </summary>
        private Task<string> ProcessImportDevices(byte[] payload)
        {
            var body = JsonSerializer.Deserialize<IpcMsg<ImportDevicesMsg>>(System.Text.Encoding.UTF8.GetString(payload)).Body;
            var tcs = new TaskCompletionSource<string>();
            return StartImportWorkerProcessAsync(body, tcs);
        }

        /// <summary>
        /// Each action takes one of three paths. Controller commands aimed at a controller are sent
        /// at once and their response is awaited. Send or retrieve config commands are queued one
        /// by one. All other actions are gathered for the new protocol. After the loop, at most one
        /// worker is started, and its kind follows the last action that set ipcMsgType. For
        /// example, [Retrieve config, door action] starts only the action worker. The returned
        /// string is whatever step ran last.
        /// </summary>
        private async Task<string> ProcessSendDeviceActionAsync(byte[] payload)
        {
            var msg = JsonSerializer.Deserialize<IpcMsg<DeviceActionMsg>>(System.Text.Encoding.UTF8.GetString(payload)).Body;

            // The copy carries the controller id and timestamp but starts with an empty list,
            // which is filled only with actions that take the new protocol path.
            var protocolAction = new DeviceActionMsg()
            {
                ControllerId = msg.ControllerId,
                TimeStamped = msg.TimeStamped,
                Actions = new List<DeviceCommandAction>()
            };


            // Stays InvalidMsgType when every action was a direct controller command or a skipped
            // duplicate send, and in that case no worker is started.
            IpcMsgType ipcMsgType = IpcMsgType.InvalidMsgType;
            string result = string.Empty;
            foreach (var action in msg.Actions)
            {
                // The device type encoded in the action's UID, together with the command, decides
                // which of the three paths is taken.
                var toDeviceType = UidHelper.GetDeviceType(action.DeviceUid);

                //For backward compatibitlity, for V8 Controller fire alarm and e-gate
                //  re-route it back to Controller service for processing as before.
                if (ControlHelper.IsControllerCommands(action.ControlCommand) &&
                    toDeviceType == DeviceType.Controller)
                {
                    // Activate and deactivate also update the panel's enabled flag through the
                    // DataStore before the command is sent. The update's response is then replaced
                    // by the send response.
                    if (action.ControlCommand == ControlCommand.Panel_Activate ||
                        action.ControlCommand == ControlCommand.Panel_Deactivate)
                    {

                        // EnableOrDisble is true only for Panel_Activate, so Panel_Deactivate
                        // writes false.
                        var enableMsg = new PanelEnableDisableMsg()
                        {
                            PanelId = msg.ControllerId,
                            EnableOrDisble = action.ControlCommand == ControlCommand.Panel_Activate
                        };

                        //Update Panel is_enabled
                        result = await UpdatePanelDataAsync(DataRequestCommand.EnableDisablePanel, JsonSerializer.Serialize(enableMsg));
                    }

                    //handle controller cmd, and wait for response
                    result = await SendControlActionAsync(action);
                }
                else if (action.ControlCommand == ControlCommand.Controller_Send_Config || action.ControlCommand == ControlCommand.Controller_Retrieve_Config)
                {
                    // For a controller target, ControlHelper builds a dedicated request UID from
                    // the action. Any other device uses its own UID as given.
                    string uidKey = toDeviceType == DeviceType.Controller ? ControlHelper.BuildControllerSendRetrieveRequestUid(action) : action.DeviceUid;
                    if (action.ControlCommand == ControlCommand.Controller_Send_Config)
                    {
                        var sendMsg = new SendConfigMsg()
                        {
                            ConfigCommand = ConfigCommand.SYNC_DATA,
                            DeviceUid = uidKey
                        };

                        //Check if sending configuration to controller is already in progress and avoid duplicates
                        bool inProgress = false;
                        // The duplicate check runs only when the target UID equals the
                        // controller's ControllerOptions UID with device number 0.
                        var controllerId = UidHelper.GetControllerId(uidKey);
                        var controllerUid = UidHelper.BuildDeviceUid(DeviceType.ControllerOptions, controllerId, 0);
                        if (uidKey == controllerUid)
                        {
                            using (var db = quadavanServiceDbContext.CreateDbContext())
                            {
                                // The check is a substring test on each queued request's
                                // RequestInfo text for the controller's Batch UID. Any match skips
                                // both queuing and the worker for this action.
                                var inProgressUid = UidHelper.BuildDeviceUid(DeviceType.Batch, controllerId, 0);
                                inProgress = await db.RequestQueues.Where(req => req.RequestInfo.Contains(inProgressUid)).AnyAsync();
                            }
                        }

                        if (!inProgress)
                        {
                            //first add to request queue
                            await AddConfigToQueueAsync(DataModelType.SendControllerConfigRequest, JsonSerializer.Serialize(sendMsg));
                            // Setting the type here means a SendConfig worker is started after the
                            // loop, unless a later action overrides the type.
                            ipcMsgType = IpcMsgType.SendConfig;
                        }
                    }
                    else
                    {
                        //start retrieve
                        var startMsg = new RetrieveDeviceMsg()
                        {
                            StartUid = uidKey
                        };

                        //first add to request queue
                        await AddConfigToQueueAsync(DataModelType.ControllerInfoRequest, JsonSerializer.Serialize(startMsg));
                        // Retrieve requests have no duplicate check, so each one is queued.
                        ipcMsgType = IpcMsgType.RetrieveConfig;
                    }
                }
                else
                {
                    //use new protocol to send
                    protocolAction.Actions.Add(action);
                    ipcMsgType = IpcMsgType.SendDeviceAction;
                }
            }


            // All actions in the message that use the new protocol are queued together as one
            // DeviceActionRequest.
            if (protocolAction.Actions.Count > 0)
            {
                result = await AddConfigToQueueAsync(DataModelType.DeviceActionRequest, JsonSerializer.Serialize(protocolAction));
            }
            //then start worker process
            if (ipcMsgType != IpcMsgType.InvalidMsgType)
            {
                // The worker is started for msg.ControllerId, the message's controller, and not
                // for controller ids taken from the individual action UIDs.
                result = await StartCommsWorkerAsync(msg.ControllerId, ipcMsgType);
            }

            return result;
        }

        /// <summary>
        /// Maps the message type to a worker start call. SendConfig starts the send worker,
        /// RetrieveConfig starts the retrieve worker, and every other type, including
        /// SendDeviceAction, starts the action worker. The response code from
        /// PanelCommsServiceClient is returned unchanged.
        /// </summary>
        private async Task<string> StartCommsWorkerAsync(int controllerId, IpcMsgType ipcMsgType)
        {
            var queueName = await ProcessGetPanelRegisterInfo(new ServiceGetRegisterInfoMsg() { Id = controllerId, NextAvailable = false });
            var responseCode = string.Empty;
            // Without a registered queue for the controller nothing is started and an empty string
            // is returned. NextAvailable is false, so no new server is assigned here.
            if (!string.IsNullOrEmpty(queueName))
            {
                if (ipcMsgType == IpcMsgType.SendConfig)
                {
                    responseCode = await PanelCommsServiceClient.StartSendRequestWorkerAsync(controllerId, queueName);
                }
                else if (ipcMsgType == IpcMsgType.RetrieveConfig)
                {
                    responseCode = await PanelCommsServiceClient.StartRetrieveRequestWorkerAsync(controllerId, queueName);
                }
                else
                {
                    responseCode = await PanelCommsServiceClient.StartActionWorkerAsync(controllerId, queueName);
                }
            }

            return responseCode;
        }

        private async Task<string> SendControlActionAsync(DeviceCommandAction msg)
        {
            // The controller is taken from the action's own UID, which may differ from the
            // enclosing message's ControllerId.
            var controllerId = UidHelper.GetControllerId(msg.DeviceUid);
            // Only Panel_Activate may claim the next server with spare capacity when the panel has
            // no queue yet.
            var nextAvailable = msg.ControlCommand == ControlCommand.Panel_Activate;

            var queName = await ProcessGetPanelRegisterInfo(new ServiceGetRegisterInfoMsg() { Id = controllerId, NextAvailable = nextAvailable });
            string responseCode;

            // When no queue is registered, and none is claimed for Panel_Activate, the command is
            // not sent and an empty string comes back.
            if (!string.IsNullOrEmpty(queName))
            {
                responseCode = await PanelCommsServiceClient.SendControlActionAsync(msg, queName);
            }
            else
            {
                responseCode = string.Empty;
            }
            return responseCode;
        }

        /// <summary>
        /// The request is queued first and the worker is started afterwards. The DataStore response
        /// from queuing is discarded, so the caller receives only the worker start response.
        /// </summary>
        private async Task<string> ProcessRetrieveConfigAsync(byte[] payload, DataModelType dataModelType)
        {
            var msg = JsonSerializer.Deserialize<IpcMsg<RetrieveDeviceMsg>>(System.Text.Encoding.UTF8.GetString(payload)).Body;

            //first add to request queue
            await AddConfigToQueueAsync(dataModelType, JsonSerializer.Serialize(msg));

            //then start worker process
            var controllerId = UidHelper.GetControllerId(msg.StartUid);
            // The controller id comes from the start UID of the retrieve request.
            return await StartCommsWorkerAsync(controllerId, IpcMsgType.RetrieveConfig);
        }

        /// <summary>
        /// Configs are processed one after another in list order, and each one queues its own
        /// requests, starts its own workers and clears its own cache entry. A null body makes the
        /// foreach throw. The result is always an empty string.
        /// </summary>
        private async Task<string> ProcessSendMultipleConfigAsync(byte[] payload)
        {
            var body = JsonSerializer.Deserialize<IpcMsg<IList<SendConfigMsg>>>(System.Text.Encoding.UTF8.GetString(payload)).Body;
            foreach (var msg in body)
            {
                await ProcessSendConfigAsync(msg);
            }

            return string.Empty;
        }

        /// <summary>
        /// Each call queues one request and starts one worker, and both responses are discarded. A
        /// broadcast to N controllers therefore makes N worker start calls, even when several
        /// target the same controller.
        /// </summary>
        private async Task ProcessControllerConfigAsync(int controllerId, SendConfigMsg sendConfigMsg)
        {
            //first add to request queue
            await AddConfigToQueueAsync(DataModelType.SendControllerConfigRequest, JsonSerializer.Serialize(sendConfigMsg));
            //then start worker process
            await StartCommsWorkerAsync(controllerId, IpcMsgType.SendConfig);
        }

        /// <summary>
        /// Global and user-level types fan out into per-controller messages through the handlers
        /// below, while any other type goes to the controller encoded in the UID. After the branch,
        /// the event service cache is cleared for the original UID, and not for the per-controller
        /// UIDs built by the fan-out.
        /// </summary>
        private async Task<string> ProcessSendConfigAsync(SendConfigMsg msg)
        {
            var deviceType = UidHelper.GetDeviceType(msg.DeviceUid);
            switch (deviceType)
            {
                case DeviceType.UmsUser:
                    {
                        await HandleUmsUserConfig(msg);
                        break;
                    }
                case DeviceType.Credential:
                    {
                        await HandleCredentialConfig(msg);
                        break;
                    }
                case DeviceType.GlobalHoliday:
                    {
                        // A global holiday becomes per-controller Holiday UIDs, and a global
                        // timezone becomes Timezone UIDs, in the same helper.
                        await HandleGlobalHolidayAndTimezoneConfig(msg, DeviceType.Holiday);
                        break;
                    }
                case DeviceType.GlobalTimezone:
                    {
                        await HandleGlobalHolidayAndTimezoneConfig(msg, DeviceType.Timezone);
                        break;
                    }
                case DeviceType.GlobalHolidayType:
                    {
                        await HandleGlobalHolidayTypeConfig(msg);
                        break;
                    }
                default:
                    {
                        // The default case covers any device whose UID carries its own controller
                        // id, so no fan-out is needed.
                        var controllerId = UidHelper.GetControllerId(msg.DeviceUid);
                        await ProcessControllerConfigAsync(controllerId, msg);
                        break;
                    }
            }

            //clear data in cache regarding this device
            await EventServiceClient.ClearDeviceCacheAsync(msg.DeviceUid);

            // Always empty, whatever the branch produced.
            return string.Empty;
        }

        /// <summary>
        /// The credential id is the device number in the UID. SYNC_DATA uses the group mapping, and
        /// every other command uses user number rows.
        /// </summary>
        private async Task HandleCredentialConfig(SendConfigMsg msg)
        {
            // One context is kept open across all the awaited queue and worker calls in the loops,
            // and it is disposed when the method ends.
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                //Credential batch sending, it is device id of credential
                var credentialId = UidHelper.GetDeviceNumber(msg.DeviceUid);

                // For SYNC_DATA, the credential is sent to every controller mapped to its group,
                // except the controller in Options when Options is nonzero. Other commands send
                // deletes for each user number and then remove those rows.
                if (msg.ConfigCommand == ConfigCommand.SYNC_DATA)
                {
                    //go through the controllers mapped to the credential group
                    var controllerIds = (from card in db.Credentials
                        join map in db.CustomMaps on new
                            { Id = card.CredentialGroupId, MapType = MappingType.CREDENTIAL_CREDENTIALGROUP } equals
                            new { Id = map.ItemId, map.MapType }
                        where card.Id == credentialId && card.CardHolderId > 0 && card.IsDeleted == false &&
                              (msg.Options == 0 || msg.Options != map.PrimaryId)
                        select map.PrimaryId).Distinct().ToList();

                    // Each mapped controller gets a User UID with the credential id as its number.
                    // For example, credential 7 mapped to controllers 3 and 5 gives User(3, 7) and
                    // User(5, 7).
                    foreach (var controllerId in controllerIds)
                    {
                        var batchMsg = new SendConfigMsg()
                        {
                            ConfigCommand = msg.ConfigCommand,
                            DeviceUid = UidHelper.BuildDeviceUid(DeviceType.User, controllerId, credentialId),
                        };

                        await ProcessControllerConfigAsync(controllerId, batchMsg);
                    }
                }
                else
                {
                    //now retrieve controller user numbers of the deleted credential
                    var query = from cred in db.Credentials
                        join userNumber in db.UserNumbers on cred.Id equals userNumber.CredentialId
                        where cred.Id == credentialId && cred.Status == default && cred.IsDeleted
                        select userNumber;

                    // The query runs once here, so the same rows can be sent as deletes and then
                    // removed. The match covers only a deleted credential whose Status is the
                    // default value.
                    var updateNumbers = query.ToList();
                    foreach (var userNum in updateNumbers)
                    {
                        // Unlike the SYNC_DATA branch, the UID uses the per-controller user
                        // number, not the credential id.
                        var batchMsg = new SendConfigMsg()
                        {
                            ConfigCommand = msg.ConfigCommand,
                            DeviceUid = UidHelper.BuildDeviceUid(DeviceType.User, userNum.ControllerId,
                                userNum.UserNo),
                        };

                        await ProcessControllerConfigAsync(userNum.ControllerId, batchMsg);
                    }

                    // The rows are removed only after every delete has been queued. If a queue or
                    // worker call throws first, removal and save are skipped.
                    db.RemoveRange(updateNumbers);
                    await db.SaveChangesAsync();
                }
            }
        }

        /// <summary>
        /// One message is sent per link row for the global device id, addressed to the link's
        /// controller with its record number. No links means nothing is sent.
        /// </summary>
        private async Task HandleGlobalHolidayAndTimezoneConfig(SendConfigMsg msg, DeviceType deviceType)
        {
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                var deviceId = UidHelper.GetDeviceNumber(msg.DeviceUid);
                // Links are matched on DeviceId alone, and deviceType decides only the kind of UID
                // built for each link.
                var timeZoneLinks = await db.TimezoneHolidayLinks.Where(link => link.DeviceId == deviceId).ToListAsync();

                foreach (var link in timeZoneLinks)
                {
                    var timeMsg = new SendConfigMsg()
                    {
                        ConfigCommand = msg.ConfigCommand,
                        DeviceUid = UidHelper.BuildDeviceUid(deviceType, link.ControllerId,
                            link.RecordNo),
                    };

                    await ProcessControllerConfigAsync(link.ControllerId, timeMsg);
                }
            }
        }

        private async Task HandleGlobalHolidayTypeConfig(SendConfigMsg msg)
        {
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                //Holiday Type config, it is device id of holiday type
                var recordType = UidHelper.GetDeviceNumber(msg.DeviceUid);
                // Holiday types are broadcast to every non-deleted controller of model 22.
                var controllerIds = await db.Devices.Where(dev => dev.Type == DeviceType.Controller && dev.Model == (short)22 && dev.IsDeleted == false)
                    .Select(dev => dev.Id).ToListAsync();

                // Every matching controller gets the same holiday type number, and the device type
                // stays GlobalHolidayType.
                foreach (var controllerId in controllerIds)
                {
                    var id = UidHelper.GetDeviceNumber(msg.DeviceUid);

                    var batchMsg = new SendConfigMsg()
                    {
                        ConfigCommand = msg.ConfigCommand,
                        DeviceUid = UidHelper.BuildDeviceUid(DeviceType.GlobalHolidayType, controllerId, id),
                    };

                    await ProcessControllerConfigAsync(controllerId, batchMsg);
                }
            }
        }

        /// <summary>
        /// Unwraps the IPC envelope for a single config and reuses the message-based overload that
        /// ProcessSendMultipleConfigAsync also calls.
        /// </summary>
        private Task<string> ProcessSendConfigAsync(byte[] payload)
        {
            var msg = JsonSerializer.Deserialize<IpcMsg<SendConfigMsg>>(System.Text.Encoding.UTF8.GetString(payload)).Body;
            return ProcessSendConfigAsync(msg);
        }

        /// <summary>
        /// Under the shared semaphore, the lowest free server id is chosen and the server is
        /// appended to the panel server list with the requested capacity. The id and the queue name
        /// derived from it are returned as JSON.
        /// </summary>
        private async Task<string> ProcessRegisterControllerService(byte[] payload)
        {
            // Ids start at 1, so the first server ever registered, when no list exists yet, gets
            // 1.
            int nextServer = 1;

            var msg = JsonSerializer.Deserialize<IpcMsg<ServiceRegisterServerMsg>>(System.Text.Encoding.UTF8.GetString(payload)).Body;

            // The lock covers the whole read, search and write, so two registrations in this
            // process cannot both pick the same free id.
            await _registerServerLock.WaitAsync();
            try
            {
            var propValue = await _distributedCache.GetStringAsync(StrKey.RegisteredPanelServers);
            if (propValue != null)
            {
                var currentServers = JsonSerializer.Deserialize<List<ControllerServerInfo>>(propValue);
                // Server ids are reused: the lowest id not already in the list is chosen, so after
                // removing server 2 from servers 1..3, the next registration gets 2.
                while (true)
                {
                    var item = currentServers.Find(x => x.ServerId == nextServer);
                    if (item == null)
                    {
                        await AddServerToListAsync(currentServers, nextServer, msg.Capacity, ServiceDistnHelper.GetPanelServerQueue(nextServer), StrKey.RegisteredPanelServers);
                        break;
                    }
                    nextServer++;
                }
            }
            else
            {
                var currentServers = new List<ControllerServerInfo>();

                await AddServerToListAsync(currentServers, nextServer, msg.Capacity, ServiceDistnHelper.GetPanelServerQueue(nextServer), StrKey.RegisteredPanelServers);
            }
            }
            finally
            {
                // Released in finally, so an exception from the cache or the serializer does not
                // leave the semaphore held.
                _registerServerLock.Release();
            }

            // The queue name is derived again from the chosen id by the same helper that built the
            // name stored in the cache.
            var queName = ServiceDistnHelper.GetPanelServerQueue(nextServer);
            return JsonSerializer.Serialize(new ServiceRegisterResponseMsg()
            {
                ServerId = nextServer,
                QueueName = queName,
            });

        }

        /// <summary>
        /// Same algorithm as ProcessRegisterControllerService, but it uses the event server list
        /// and event queue names. Event server ids are numbered separately from panel server ids.
        /// </summary>
        private async Task<string> ProcessRegisterEventService(byte[] payload)
        {
            int nextServer = 1;

            var msg = JsonSerializer.Deserialize<IpcMsg<ServiceRegisterServerMsg>>(System.Text.Encoding.UTF8.GetString(payload)).Body;

            await _registerServerLock.WaitAsync();
            try
            {
            var propValue = await _distributedCache.GetStringAsync(StrKey.RegisteredEventServers);
            if (propValue != null)
            {
                var currentServers = JsonSerializer.Deserialize<List<ControllerServerInfo>>(propValue);
                while (true)
                {
                    var item = currentServers.Find(x => x.ServerId == nextServer);
                    if (item == null)
                    {
                        await AddServerToListAsync(currentServers, nextServer, msg.Capacity, ServiceDistnHelper.GetEventServerQueue(nextServer), StrKey.RegisteredEventServers);
                        break;
                    }
                    nextServer++;
                }
            }
            else
            {
                var currentServers = new List<ControllerServerInfo>();

                await AddServerToListAsync(currentServers, nextServer, msg.Capacity, ServiceDistnHelper.GetEventServerQueue(nextServer), StrKey.RegisteredEventServers);
            }
            }
            finally
            {
                _registerServerLock.Release();
            }

            var queName = ServiceDistnHelper.GetEventServerQueue(nextServer);
            return JsonSerializer.Serialize(new ServiceRegisterResponseMsg()
            {
                ServerId = nextServer,
                QueueName = queName,
            });

        }

        /// <summary>
        /// Waits until the ServiceInProgress key is absent, polling every 250 ms, then sets it.
        /// Next it seeds the queue key, appends the server, writes the whole list under key and
        /// removes the flag again. The list is passed in by reference, so the caller's copy also
        /// gains the new entry.
        /// </summary>
        private async Task AddServerToListAsync(List<ControllerServerInfo> list, int nextServer, int capacity, string queueName, string key)
        {
            //block the current operation if other controller service is in progress
            var inService = await _distributedCache.GetStringAsync(StrKey.ServiceInProgress);
            // There is no timeout, so the caller waits for as long as the flag stays in the cache.
            while (inService != null)
            {
                await Task.Delay(250);
                inService = await _distributedCache.GetStringAsync(StrKey.ServiceInProgress);
            }

            if (inService == null)
            {
                await _distributedCache.SetStringAsync(StrKey.ServiceInProgress, "1");
                // Seeding the queue key with the current ticks marks the server as alive before
                // its first keep-alive.
                await _distributedCache.SetStringAsync(queueName, DateTime.Now.Ticks.ToString());
                // A new server starts with no active panels and an empty controller set, so
                // GetAvailableServerAsync sees it as available whenever its capacity is above
                // zero.
                list.Add(new ControllerServerInfo()
                {
                    ServerId = nextServer,
                    Capacity = capacity,
                    ActiveCount = 0,
                    Controllers = new HashSet<int>()
                });
                // The entire list is written back, replacing what was read earlier under the same
                // key.
                await _distributedCache.SetStringAsync(key, JsonSerializer.Serialize(list));

                await _distributedCache.RemoveAsync(StrKey.ServiceInProgress);
            }
        }

        /// <summary>
        /// Both register and remove first drop any existing entry for the path, which also
        /// decrements its server's active count. On register, the server count is incremented
        /// through ServiceDistnHelper, and only if that succeeds is path to queue written into the
        /// controller's dictionary. The result is "True" or "False" from bool.ToString, and a pure
        /// removal always gives "False".
        /// </summary>
        private async Task<string> ProcessRegisterActivePanel(ServiceRegisterPanelMsg serviceRegisterPanelMsg, bool added)
        {
            bool success = false;

            if (serviceRegisterPanelMsg is not null)
            {
                //to handle panel withdraw, remove from registration list
                await RemoveRegistrationEntry(serviceRegisterPanelMsg.PathSignature);

                if (added)
                {
                    var idPath = serviceRegisterPanelMsg.PathSignature;
                    // The controller id is parsed out of the path signature and selects the
                    // per-controller cache key.
                    var id = TcUtility.ExtractIdAndPath(idPath).id;

                    success = await ServiceDistnHelper.IncrementServerActiveCount(_distributedCache, serviceRegisterPanelMsg);

                    if (success)
                    {
                        // One cache key per controller id, holding a JSON dictionary of path
                        // signature to queue name.
                        var newKey = $"{StrKey.RegisteredController}_{id}";
                        var propValue = await _distributedCache.GetStringAsync(newKey);
                        // If the key is absent, the path becomes the first entry of a new
                        // dictionary.
                        var controllerInfo = (propValue != null) ? JsonSerializer.Deserialize<Dictionary<string, string>>(propValue) : new Dictionary<string, string>();
                        _logger.LogInformation("AddRegistrationEntry for {id}", id);
                        // The indexer overwrites any earlier queue for the same path.
                        controllerInfo[serviceRegisterPanelMsg.PathSignature] = serviceRegisterPanelMsg.QueueName;
                        await _distributedCache.SetStringAsync(newKey, JsonSerializer.Serialize(controllerInfo));
                    }
                }
            }


            return success.ToString();
        }

        private Task<string> ProcessRegisterActivePanel(byte[] payload, bool added)
        {
            var serviceRegisterPanelMsg = JsonSerializer.Deserialize<IpcMsg<ServiceRegisterPanelMsg>>(System.Text.Encoding.UTF8.GetString(payload)).Body;
            return ProcessRegisterActivePanel(serviceRegisterPanelMsg, added);
        }

        /// <summary>
        /// To process request from Service client to get service register infomation
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        private async Task<string> ProcessGetPanelRegisterInfo(ServiceGetRegisterInfoMsg msg)
        {
            // Stays null unless a registered queue is found or a free server is assigned.
            string queName = null;
            var newKey = $"{StrKey.RegisteredController}_{msg.Id}";
            var propValue = await _distributedCache.GetStringAsync(newKey);
            if (propValue is not null)
            {
                var currentRef = JsonSerializer.Deserialize<Dictionary<string, string>>(propValue);
                if (currentRef.Count > 0)
                {
                    // Only the first registered path's queue is used for the controller.
                    var serverName = currentRef.ElementAt(0).Value;
                    // The stored queue is used only while it is still in the registered panel
                    // server list, so a mapping to a server that has gone is treated like no
                    // mapping.
                    if (await IsServerRegistered(serverName))
                    {
                        queName = serverName;
                    }
                }
            }

            if (queName is null)
            {
                // With NextAvailable false, the result is null when nothing usable is registered.
                // A server picked here is not written into the controller's mapping.
                if (msg.NextAvailable)
                {
                    //get next available Service based on current registered info/
                    queName = await GetAvailableServerAsync();
                }
            }

            // Callers test the result with string.IsNullOrEmpty, so null and empty both mean that
            // there is no queue.
            return queName;
        }


        /// <summary>
        /// To remove an item from the register information, if it was registered before
        /// </summary>
        /// <param name="pathKey"></param>
        /// <returns></returns>
        private async Task RemoveRegistrationEntry(string pathKey)
        {
            // The key is derived from the path's controller id in the same way as in
            // ProcessRegisterActivePanel.
            var id = TcUtility.ExtractIdAndPath(pathKey).id;
            var newKey = $"{StrKey.RegisteredController}_{id}";

            var propValue = await _distributedCache.GetStringAsync(newKey);
            if (propValue is not null)
            {
                var currentRef = JsonSerializer.Deserialize<Dictionary<string, string>>(propValue);
                // A path that is not registered leaves both the cache and the server counts
                // untouched.
                if (currentRef.ContainsKey(pathKey))
                {
                    // The server is found through the queue stored for this path. The returned
                    // success flag is not used here.
                    await DecrementServerActiveCount(new ServiceRegisterPanelMsg()
                    {
                        PathSignature = pathKey,
                        QueueName = currentRef[pathKey]
                    });
                    // When the last path is removed, the key is deleted instead of storing an
                    // empty dictionary, so ProcessGetPanelRegisterInfo sees null for that
                    // controller.
                    if (currentRef.Count > 1)
                    {
                        currentRef.Remove(pathKey);
                        await _distributedCache.SetStringAsync(newKey, JsonSerializer.Serialize(currentRef));
                    }
                    else
                    {
                        _logger.LogInformation("RemoveRegistrationEntry for {id}", id);
                        await _distributedCache.RemoveAsync(newKey);
                    }
                }
            }
        }

        /// <summary>
        /// The string body is passed to ServiceDistnHelper, and its result is returned as JSON.
        /// </summary>
        private async Task<string> ProcessGetUnRegisteredControllersAsync(byte[] payload)
        {
            var msg = JsonSerializer.Deserialize<IpcMsg<string>>(System.Text.Encoding.UTF8.GetString(payload));
            var unRegisteredPanels = await ServiceDistnHelper.GetUnRegisteredControllersAsync(_distributedCache, msg.Body);
            return JsonSerializer.Serialize(unRegisteredPanels);
        }

        /// <summary>
        /// For Panel Servers to update keep alive response
        /// </summary>
        /// <param name="payload"></param>
        /// <returns></returns>
        private async Task<string> ProcessPanelServerKeepAliveAsync(byte[] payload)
        {
            // The body is the server's queue name, which is also the cache key that holds its last
            // keep-alive ticks.
            var key = JsonSerializer.Deserialize<IpcMsg<string>>(System.Text.Encoding.UTF8.GetString(payload)).Body;
            // Only panel server queues appear in the checked list, so a queue that is not in it
            // gets "NotRegistered" and its key is not refreshed.
            if (await IsServerRegistered(key))
            {
                // DateTime.Now gives local time ticks, which is the same form AddServerToListAsync
                // uses when it seeds the key.
                var tick = DateTime.Now.Ticks;
                // Ticks are 100 ns, so dividing by 10,000 gives milliseconds.
                _logger.LogInformation("Update server {server} ticks {ticks}ms", key, tick / 1000 / 10);

                // The 50000 second sliding window is about 13.9 hours, and after that the key
                // expires unless it is refreshed or read.
                await _distributedCache.SetStringAsync(key, tick.ToString(),
                    new DistributedCacheEntryOptions()
                    {
                        SlidingExpiration = TimeSpan.FromSeconds(50000)
                    });

                // The queue key is echoed back to confirm that the keep-alive was stored.
                return key;
            }

            return "NotRegistered";
        }

        /// <summary>
        /// Under the shared semaphore, the first panel server whose queue matches and whose count
        /// is positive is decremented. The list is written back only when a server changed. The
        /// result tells whether a server was found.
        /// </summary>
        private async Task<bool> DecrementServerActiveCount(ServiceRegisterPanelMsg serviceRegisterPanelMsg)
        {
            var success = false;

            await _registerServerLock.WaitAsync();
            try
            {
            var propValue = await _distributedCache.GetStringAsync(StrKey.RegisteredPanelServers);
            if (propValue != null)
            {
                var currentServers = JsonSerializer.Deserialize<List<ControllerServerInfo>>(propValue);
                foreach (var serverInfo in currentServers)
                {
                    // Only the first matching server with a positive count is decremented. The
                    // controller id is dropped from its set only for path index 0.
                    if (serviceRegisterPanelMsg.QueueName == ServiceDistnHelper.GetPanelServerQueue(serverInfo.ServerId) && serverInfo.ActiveCount > 0)
                    {
                        serverInfo.ActiveCount--;
                        (int id, int pathIndex) = TcUtility.ExtractIdAndPath(serviceRegisterPanelMsg.PathSignature);
                        if (pathIndex == 0)
                        {
                            serverInfo.Controllers.Remove(id);
                        }
                        success = true;
                        break;
                    }
                }

                // With no match, the cached list is left exactly as it was read.
                if (success)
                {
                    await _distributedCache.SetStringAsync(StrKey.RegisteredPanelServers, JsonSerializer.Serialize(currentServers));
                }
            }
            }
            finally
            {
                _registerServerLock.Release();
            }

            return success;
        }


        /// <summary>
        /// To find a registered panel server that still has spare capacity.
        /// Returns null if no such server is found.
        /// </summary>
        /// <returns></returns>
        private async Task<string> GetAvailableServerAsync()
        {
            string serverQueue = null;
            var propValue = await _distributedCache.GetStringAsync(StrKey.RegisteredPanelServers);
            if (propValue != null)
            {
                var currentServers = JsonSerializer.Deserialize<List<ControllerServerInfo>>(propValue);
                // The last server in the list with ActiveCount below Capacity is returned, not the
                // first.
                foreach (var serverInfo in currentServers)
                {
                    // For example, servers 1 (3 of 5), 2 (5 of 5) and 3 (0 of 2) give the queue of
                    // server 3.
                    if (serverInfo.ActiveCount < serverInfo.Capacity)
                    {
                        serverQueue = ServiceDistnHelper.GetPanelServerQueue(serverInfo.ServerId);
                    }
                }
            }

            // Null when the list key is missing or every server is at capacity.
            return serverQueue;
        }

        /// <summary>
        /// A key counts as registered only when it equals the queue name derived from one of the
        /// panel server ids. Event servers are never checked here.
        /// </summary>
        private async Task<bool> IsServerRegistered(string serverKey)
        {
            _logger.LogInformation("Processing IsServerRegistered " + serverKey);
            var propValue = await _distributedCache.GetStringAsync(StrKey.RegisteredPanelServers);
            if (propValue is not null)
            {
                var currentServers = JsonSerializer.Deserialize<List<ControllerServerInfo>>(propValue);
                _logger.LogInformation("Processing IsServerRegistered, currentServers " + propValue);

                return currentServers.Any(x => ServiceDistnHelper.GetPanelServerQueue(x.ServerId) == serverKey);
            }

            return false;
        }

        #region Start/Process Worker Process

        /// <summary>
        /// Only one import runs per controller UID, and a second request returns an empty string at
        /// once. The worker is stored before it starts so that its completion handler can remove
        /// it.
        /// </summary>
        private Task<string> StartImportWorkerProcessAsync(ImportDevicesMsg msgBody, TaskCompletionSource<string> tcs)
        {
            // The UID uses the Controller type with controller 0 and the import's controller id as
            // the device number.
            var uidKey = UidHelper.BuildDeviceUid(DeviceType.Controller, 0, msgBody.ControllerId);

            // If another call adds the same key between this check and TryAdd, TryAdd fails and
            // the caller gets the failure text instead of a second worker.
            if (!_importTasks.ContainsKey(uidKey))
            {
                var worker = new ImportDevicesWorker(uidKey, msgBody, tcs, _logger);

                // Both handlers are attached before StartTask, so neither the started nor the
                // completed event can be missed.
                worker.TaskCompleted += WorkerTaskCompleted;
                worker.TaskStarted += WorkerTaskStarted;

                //keep it before starting the task
                if (_importTasks.TryAdd(uidKey, worker) == false)
                {
                    tcs.SetResult("Failed to start import WorkerTask");
                }
                else
                {
                    worker.StartTask();
                }
            }
            else
            {
                // A duplicate request finishes at once with an empty string while the existing
                // worker keeps running.
                tcs.SetResult(string.Empty);
            }
            return tcs.Task;
        }

        /// <summary>
        /// Completes the completion source carried in the event args with a fixed text, and does
        /// nothing when it is null. TaskCompletionSource.SetResult throws if that source already
        /// has a result.
        /// </summary>
        private void WorkerTaskStarted(object? sender, WorkerStartedEventArgs e)
        {
            e.Cts?.SetResult("WorkerTaskStarted");
        }

        /// <summary>
        /// Removes the finished worker by the UID in the event args, so a new import for that
        /// controller can start. A key that is absent is ignored.
        /// </summary>
        private void WorkerTaskCompleted(object? sender, WorkerEventArgs e)
        {
            //remove it from cache
            var key = e.DeviceUid;
            if (_importTasks.ContainsKey(key))
            {
                _importTasks.TryRemove(key, out var _);
            }
        }

        #endregion

        /// <summary>
        /// Wraps the data in an AddRequest DataStore message for the given model and passes it,
        /// serialized to bytes, to the handler that ServiceFactory returns for DataStore. This goes
        /// through the same byte-level entry point as an IPC request. The result is that handler's
        /// response, or an empty string after an error log when no handler exists.
        /// </summary>
        private async Task<string> AddConfigToQueueAsync(DataModelType modelType, string data)
        {
            var requestMsg = new IpcMsg<DataStoreMsg>((int)IpcMsgType.DataStore)
                { Body = new DataStoreMsg() { Model = modelType, RequestCommand = DataRequestCommand.AddRequest, DataInfo = data } };
            // The type is read back from the header that the IpcMsg constructor filled, and the
            // factory uses it to pick the handler.
            var messageType = (IpcMsgType)requestMsg.Header.MessageType;

            var handler = ServiceFactory.Instance.CreateServiceHandler(messageType, _distributedCache, _logger);
            if (handler != null)
            {
                var payload = JsonSerializer.Serialize(requestMsg);
                _logger.LogInformation($"{this} AddConfigToQueueAsync {messageType}");
                return await handler.HandleServiceRequestAsync(System.Text.Encoding.UTF8.GetBytes(payload));
            }

            _logger.LogError($"{this} invalid message type {messageType}");


            return string.Empty;
        }

        /// <summary>
        /// Follows the same in-process path as AddConfigToQueueAsync, but it always targets the
        /// UmsPanels model and passes the caller's command instead of AddRequest.
        /// </summary>
        private async Task<string> UpdatePanelDataAsync(DataRequestCommand cmd, string data)
        {
            var requestMsg = new IpcMsg<DataStoreMsg>((int)IpcMsgType.DataStore)
                { Body = new DataStoreMsg() { Model = DataModelType.UmsPanels, RequestCommand = cmd, DataInfo = data } };
            var messageType = (IpcMsgType)requestMsg.Header.MessageType;

            var handler = ServiceFactory.Instance.CreateServiceHandler(messageType, _distributedCache, _logger);
            if (handler != null)
            {
                var payload = JsonSerializer.Serialize(requestMsg);
                _logger.LogInformation($"{this} AddConfigToQueueAsync {messageType}");
                return await handler.HandleServiceRequestAsync(System.Text.Encoding.UTF8.GetBytes(payload));
            }

            _logger.LogError($"{this} invalid message type {messageType}");


            return string.Empty;
        }


        //---------------------------------------------------------------
        // Device conversion functions
        //---------------------------------------------------------------

        // Represents 4DC reader
        private class ReaderInfo
        {
            /// <summary>
            /// Either the RAS number from the polled mask (bit index + 1), or, for TS1067 and
            /// TS1068, a door number added in PrepareConversionData.
            /// </summary>
            public int _address;
            public bool _lcd;
            public bool _egress;
            /// <summary>
            /// LED option and card format are copied from the door matched by CheckReaderAddress,
            /// and when several doors match, the last one processed wins.
            /// </summary>
            public byte _ledOption;
            public byte _cardFormat;
            /// <summary>
            /// Indexed by area relative to the controller's starting area (0..15) and holding the
            /// absolute area number, with 0 meaning no mapping. All 16 entries are copied into
            /// LcdRasLeds.
            /// </summary>
            public byte[] _ledMapping = new byte[16];
        }

        // Represents 4DC door
        private class DoorInfo
        {
            /// <summary>
            /// Position 1..4 of the door within its 4DC, used to match readers and to compute the
            /// door address when saving.
            /// </summary>
            public byte _doorIndex;
            /// <summary>
            /// Used to reload the door row inside the conversion transaction when the NAC door is
            /// saved.
            /// </summary>
            public string _doorUID;

            /// <summary>
            /// Relay and input fields hold packed NAC addresses from ConvertRelayAddress or
            /// ConvertInputAddress, and 0 means unused.
            /// </summary>
            public int _lockRelay;
            public int _doorInput;
            public int _egressInput;
            public int _dotlRelay;
            public int _forcedRelay;
            public int _warningRelay;
            public int _faultRelay;

            /// <summary>
            /// Set only when DoorOptions bit 0x04 is on and the first door input converted to a
            /// nonzero address.
            /// </summary>
            public int _doorInput2;

            public byte _alarmOption;
            public byte _alarmControlOption;
            public byte? _authorisedRAS;
            public byte _randomPercentage;

            public byte? _lowSecurityTzNo;
            public byte? _overrideTzNo;

            /// <summary>
            /// Time fields are in seconds after Convert4DCTime, and anti-passback time is doubled
            /// again after conversion.
            /// </summary>
            public ushort _accessTime;
            public ushort _longAccessTime;
            
            public byte _shuntType;
            public ushort _shuntTime;
            public byte _shuntOptions;
            public ushort _extendedShuntTime;
            public ushort _warningTime;
            public ushort _antiPassBackTime;
            public byte _antiPassBack;

            public ushort? _egressTimezone;
            public byte _egressType;
            public byte _egressOptions;

            /// <summary>
            /// Source region numbers, which differ from the sequential NAC region addresses
            /// assigned in ProcessConvertDevice.
            /// </summary>
            public byte? _nacInRegion;
            public byte? _nacOutRegion;

            public byte _ledOption;

            /// <summary>
            /// Bit n is set when an interlock input is the door input of the door at offset n
            /// within the same 4DC.
            /// </summary>
            public byte _localInterlocks;
            public int _extInterlock1;
            public int _extInterlock2;
            public int _extInterlock3;

            /// <summary>
            /// Copied from controller-level options and the same for every door, or 0 when the
            /// controller options are null.
            /// </summary>
            public int _modeTime;
            public ushort _dualCustodyTime;
            public ushort _cardAndPinTime;

            /// <summary>
            /// A uint because some target bits, such as 0x1000000, lie above the low byte.
            /// </summary>
            public uint _accessOptions;
            public byte? _preferredCamera;
        }

        // Represents intermediate 4DC to NAC conversion data
        private class ConversionData
        {
            public DeviceConfig deviceConfig = new DeviceConfig();
            /// <summary>
            /// Serialized whole as the DGP's config blob, and its region, RAS and DGP lists also
            /// become separate sub-device rows.
            /// </summary>
            public NacConfigCombinedDto nacConfig = new NacConfigCombinedDto();
            public IList<DoorInfo> doors = new List<DoorInfo>();
            public List<ReaderInfo> readers = new List<ReaderInfo>();
            /// <summary>
            /// A set, so DGP numbers coming from both the DWI defaults and the polled mask appear
            /// only once.
            /// </summary>
            public HashSet<int> assignedDgps = new HashSet<int>();   // used by DWI
            /// <summary>
            /// A set of source region numbers gathered from every door's in and out regions,
            /// without duplicates.
            /// </summary>
            public HashSet<int> nacRegions = new HashSet<int>();

            /// <summary>
            /// The lists are created up front so that later steps can add to them without null
            /// checks.
            /// </summary>
            public ConversionData() 
            {
                nacConfig.OptionsData = new NacOptionsData();
                nacConfig.CommonDgpOptions = new DgpData();
                nacConfig.NacAssignedRases = new List<NacAssignedRasDto>();
                nacConfig.NacAssignedDgps = new List<NacAssignedDgpDto>();
                nacConfig.NacRegions = new List<NacRegionDto>();

            }
        }

        /// <summary>
        /// Returns non-deleted Door rows that share the 4DC's parent and whose Address lies in
        /// startDoorNo..endDoorNo inclusive, for example 17..20 for device 1.
        /// </summary>
        private async Task<IList<Device>> Get4dcDoors(quadavanDbContext db, Device umsDevice, int startDoorNo, int endDoorNo)
        {
            // atually we need only non-deleted doors
            return await db.Devices
                .Where(x => (int)x.Type == (int)DeviceType.Door &&
                            x.IsDeleted == false &&
                            x.ParentId == umsDevice.ParentId &&
                            x.Address >= startDoorNo &&
                            x.Address <= endDoorNo)
                .ToListAsync();
        }

        private async Task<V8DoorData> GetV8DoorData(quadavanDbContext db, Device door, string dgpUID, int userId)
        {
            // get door config
            var doorConfig = await db.DeviceConfigs.Where(x => !x.IsDeleted && x.DeviceId == door.Id).FirstOrDefaultAsync();
            // ConversionFailed raises the failure event and throws, so a missing config row ends
            // the conversion here.
            if (doorConfig == null)
            {
                await ConversionFailed(dgpUID, userId, $"Config record {door.Id} does not exist", ErrorCode.SqlRetrieveError);
            }

            // A JSON error is reported with the parser's message and JsonDeserializeException, and
            // any other error is reported with the door name and SqlRetrieveError. Both throw
            // through ConversionFailed.
            try
            {
                return JsonSerializer.Deserialize<V8DoorData>(doorConfig.ConfigData);
            } 
            catch (JsonException e)
            {
                await ConversionFailed(dgpUID, userId, e.Message, ErrorCode.JsonDeserializeException);
            }
            catch
            {
                await ConversionFailed(dgpUID, userId, "Failed to retrieve door config " + door.Name, ErrorCode.SqlRetrieveError);
            }

            return null;
        }

        /// <summary>
        /// Maps a 4DC input number to a NAC address, and 0 or negative means unused and is returned
        /// as is. For TS1068, inputs 1..16 become onboard inputs (5 becomes 0x1000005). Otherwise
        /// inputs 1..8 are onboard, and for TS1067 inputs 9..12 go to DWI1 and 13..16 to DWI2 (13
        /// becomes 0x2020001). Anything else raises a warning and becomes 0.
        /// </summary>
        private async Task<int> ConvertInputAddress(int inp, ConvertDeviceType targetType, string exceptionText, string dgpUID, int userId)
        {
            if (inp > 0)
            {
                if (targetType == ConvertDeviceType.DeviceTypeTs1068)
                {
                    if (inp <= 16) inp += NAC_OnboardBase;
                    else
                    {
                        await ConversionWarning(dgpUID, userId, $"Failed to convert {exceptionText} input number {inp} (out of range). Default to 0.");
                        inp = 0;
                    }
                }
                else if (inp > 8)   // input is larger than on-board input
                {
                    if (targetType == ConvertDeviceType.DeviceTypeTs1067)
                    {
                        // For example, 9 becomes 0x2010001 and 12 becomes 0x2010004.
                        if (inp >= 9 && inp <= 12) inp = NAC_AddressBase_DWI1 + (inp - 8);
                        else if (inp >= 13 && inp <= 16) inp = NAC_AddressBase_DWI2 + (inp - 12);
                        else
                        {
                            // On TS1067, this branch is reached only for inputs above 16.
                            await ConversionWarning(dgpUID, userId, $"Failed to convert {exceptionText} input number {inp}. Default to 0.");
                            inp = 0;
                        }
                    }
                    else
                    {
                        // Targets other than TS1067 and TS1068 have no expansion board mapping, so
                        // any input from 9 upwards warns here.
                        await ConversionWarning(dgpUID, userId, $"Failed to convert {exceptionText} input number {inp} (out of range). Default to 0.");
                        inp = 0;
                    }
                }
                else
                {
                    inp += NAC_OnboardBase;
                }
            }

            return inp;
        }

        /// <summary>
        /// Relays map only to onboard addresses, so relay 3 becomes 0x1000003 and 0 stays 0.
        /// </summary>
        private int ConvertRelayAddress(int relay)
        {
            // Negative values also pass through unchanged.
            if (relay > 0)
            {
                relay += NAC_OnboardBase;
            }

            return relay;
        }

        /// <summary>
        /// V8 option 3 depends on a button that has no NAC equivalent, so it falls back to 0 with a
        /// warning. Option 4 maps to 3, and every other value is kept unchanged.
        /// </summary>
        private async Task<byte> ConvertDoorAlarmOption(byte v8Option, string deviceName, string dgpUID, int userId)
        {
            byte option = v8Option;
            if (v8Option == 3) // with button "Alarm control determined by card and Request to exit button"
            {
                await ConversionWarning(dgpUID, userId, "Failed to convert " + deviceName + " alarm control with button option. Default to No alarm control.");
                option = 0 ; // button has no significance, change it to "No alarm control"
            }
            else if (v8Option == 4)  
            {
                option = 3; // "Alarm control determined by a timezone", similar to TS1068
            }

            return option;
        }

        /// <summary>
        /// A 4DC time value with bit 0x80 set holds minutes in its low 7 bits, and the result is
        /// converted to seconds. For example, 0x85 becomes 5 * 60 = 300. Values without that bit
        /// pass through unchanged.
        /// </summary>
        private ushort Convert4DCTime(ushort t)
        {
            // Bits above 0x80 are dropped in the minutes case, so 0x185 also gives 300.
            if ((t & 0x80) != 0)
            {
                // t is in minutes
                t = (ushort)((t & 0x7F) * 60);
            }

            return t;
        }

        /// <summary>
        /// Only formats 2 and 4 have NAC equivalents (they become 1 and 2). Every other format
        /// becomes 0 with a warning.
        /// </summary>
        private async Task<byte> ConvertCardFormat(int cardFormat, string exceptionText, string dgpUID, int userId)
        {
            if (cardFormat == 2)
                return 1;
            else if (cardFormat == 4)
                return 2;
            else
            {
                await ConversionWarning(dgpUID, userId, exceptionText + " card format is not supported. Default to automatic.");
                return 0;
            }
        }

        /// <summary>
        /// A reader serves a door when its address equals the door index 1..4, the index plus 4, 8
        /// or 12, or the absolute door number. So door index 2 matches readers 2, 6, 10, 14 and the
        /// door number.
        /// </summary>
        private bool CheckReaderAddress(int rdrAddress, int doorIndex, int DoorNo)
        {
            return rdrAddress == doorIndex ||
                   rdrAddress == doorIndex + 4 ||
                   rdrAddress == doorIndex + 8 ||
                   rdrAddress == doorIndex + 12 ||
                   rdrAddress == DoorNo;
        }

        private async Task ConvertInterlockInputs(quadavanDbContext db,
                                                  DoorInfo dr,
                                                  V8DoorData v8DoorData,
                                                  IList<Device> v8Doors,
                                                  ConvertDeviceType targetType,
                                                  string dgpUID,
                                                  int userId,
                                                  int startDoorNo)
        {
            // The four fields are cleared first, so a door without interlock bits always ends with
            // zero values.
            dr._localInterlocks = 0;
            dr._extInterlock1 = 0;
            dr._extInterlock2 = 0;
            dr._extInterlock3 = 0;

            // A zero mask skips all database reads for this door.
            if (v8DoorData.InterlockInputs != 0)
            {
                for (int i = 0; i < 16; ++i)
                {
                    // Bit i of InterlockInputs means input i+1. If that input is the door input of
                    // a door in this 4DC, it becomes a local interlock bit for that door.
                    // Otherwise it takes the next free external slot, and there are at most three.
                    if ((v8DoorData.InterlockInputs & (1 << i)) != 0)
                    {
                        int inputNo = i + 1;
                        bool externalDoor = true;
                        // Every door of this 4DC is checked, including the current one. If several
                        // doors share the input, each of them sets its own local bit.
                        foreach (var door in v8Doors)
                        {
                            // Each door's config is read from the database again for every set
                            // bit, and a missing or unreadable config throws through
                            // ConversionFailed.
                            var doorData = await GetV8DoorData(db, door, dgpUID, userId);
                            if (doorData != null && doorData.DoorInput == inputNo)
                            {
                                // Door addresses run from startDoorNo to startDoorNo+3, so this
                                // shift stays within the low four bits.
                                int doorIndex = (int)door.Address - startDoorNo; // 0..3
                                // For example, door address 19 with startDoorNo 17 sets bit 0x04.
                                dr._localInterlocks |= (byte)(1 << doorIndex);
                                externalDoor = false;
                            }
                        }

                        if (externalDoor)  // external input or unknown door
                        {
                            // allocate to next external interlock input slot
                            if (dr._extInterlock1 == 0)
                                dr._extInterlock1 = await ConvertInputAddress(inputNo, targetType, "External interlock 1", dgpUID, userId);
                            else if (dr._extInterlock2 == 0)
                                dr._extInterlock2 = await ConvertInputAddress(inputNo, targetType, "External interlock 2", dgpUID, userId);
                            else if (dr._extInterlock3 == 0)
                                dr._extInterlock3 = await ConvertInputAddress(inputNo, targetType, "External interlock 3", dgpUID, userId);
                            else
                            {
                                await ConversionWarning(dgpUID,
                                                        userId,
                                                        $"Interlock input {inputNo} cannot be converted due to too many extenal interlock inputs");
                            }
                        }
                    }
                }
            }
        }

        // Prepare data structures for target controller, readers and doors
        private async Task<ConversionData> PrepareConversionData(quadavanDbContext db, Device umsDevice, V8ControllerOptionsGroupedData srcData, ConvertDeviceType targetType, int userId)
        {
            // Builds everything from the source data before anything is written. Controller relays
            // and flags come first, then readers and DGPs from the polled masks, then extra
            // door-number readers for TS1067 and TS1068. Last, each door is converted, and
            // matching readers get its LED option, card format and area mapping.
            var res = new ConversionData();

            // base config
            res.deviceConfig.DeviceId = umsDevice.Id;
            res.deviceConfig.TenantId = umsDevice.TenantId;
            res.deviceConfig.SubType = 0;   // NAC_GENERIC

            // general options. NAC mgmt not implemented in V8
            res.nacConfig.OptionsData = new NacOptionsData();
            // With null controller options, OptionsData keeps its defaults and no readers or DGPs
            // come from the masks, not even DWI DGPs 1 and 2.
            if (srcData.V8ControllerOptions != null)
            {
                res.nacConfig.OptionsData.MainFail = (uint)ConvertRelayAddress(srcData.V8ControllerOptions.MainsFailRelay);
                res.nacConfig.OptionsData.TamperRelay = (uint)ConvertRelayAddress(srcData.V8ControllerOptions.TamperRelay);
                res.nacConfig.OptionsData.LowBattery = (uint)ConvertRelayAddress(srcData.V8ControllerOptions.LowBatteryRelay);
                // Source flag bit 0x1 becomes 0x1 and bit 0x4 becomes 0x2, so Flags 0x5 gives 0x3.
                res.nacConfig.OptionsData.ControllerOptions = (byte)((srcData.V8ControllerOptions.Flags & 0x1) != 0 ? 0x1 : 0);
                res.nacConfig.OptionsData.ControllerOptions |= (byte)((srcData.V8ControllerOptions.Flags & 0x4) != 0 ? 0x2 : 0);
                res.nacConfig.OptionsData.RelayController = srcData.V8ControllerOptions.RelayController;

                int pollRas = srcData.V8ControllerOptions.PolledRas;
                int lcdRas = srcData.V8ControllerOptions.LcdRas;
                int egressRas = srcData.V8ControllerOptions.EgressRas;
                int pollDgp = srcData.V8ControllerOptions.PolledDgp;

                // for DWI, assigned DGPs 1 & 2 are always there but not listed in polled array
                if (targetType == ConvertDeviceType.DeviceTypeTs1067)
                {
                    res.assignedDgps.Add(1);
                    res.assignedDgps.Add(2);
                }

                // Bit i of each mask refers to RAS or DGP number i+1. Only polled RASes become
                // readers, and LCD or egress flags on unpolled RASes only produce warnings.
                for (int i = 0; i < 16; ++i)
                {
                    // For example, pollRas 0x0005 gives readers at addresses 1 and 3.
                    if (((pollRas & (1 << i)) != 0))
                    {
                        // polled ras
                        res.readers.Add(new ReaderInfo() { _address = i + 1, _lcd = (lcdRas & (1 << i)) != 0, _egress = (egressRas & (1 << i)) != 0, _ledOption = 0, _cardFormat = 0 });
                    }
                    else
                    {
                        int rasNo = i + 1;
                        if ((lcdRas & (1 << i)) != 0)
                        {
                            await ConversionWarning(umsDevice.DeviceUid, userId, $"Assigned RAS {rasNo} has LCD enabled but not polled");
                        }

                        if ((egressRas & (1 << i)) != 0)
                        {
                            await ConversionWarning(umsDevice.DeviceUid, userId, $"Assigned RAS {rasNo} has Egress enabled but not polled");
                        }
                    }

                    if ((pollDgp & (1 << i)) != 0)
                    {
                        int dgpNo = i + 1;
                        // assigned DGPs
                        if (targetType == ConvertDeviceType.DeviceTypeTs1067)
                        {
                            // The continue skips adding the DGP, because the DWI numbers are
                            // already in the set.
                            if (dgpNo == 1 || dgpNo == 2)  // 1 & 2 are reserved for DWI
                            {
                                await ConversionWarning(umsDevice.DeviceUid, userId, $"Ignored polled DGP {dgpNo}, it is used by DWI");
                                continue;
                            }
                        }

                        res.assignedDgps.Add(i + 1);
                    }
                }
            }

            int devNo = UidHelper.GetDeviceNumber(umsDevice.DeviceUid);
            // Each 4DC device covers four doors. Device numbers 1..12 map to doors 17..64 (device
            // 1 gives 17..20, device 12 gives 61..64). Any other number uses (devNo - 16) * 4 +
            // 77, so device 17 gives doors 81..84.
            int startDoorNo = devNo >= 1 && devNo <= 12 ? devNo * 4 + 17 - 4 : (devNo - 16) * 4 + 81 - 4;   // devices for doors 1-4, 5-8, ...
            int endDoorNo = startDoorNo + 3;

            // Readers numbered by door are added only where missing, so device 1 adds 17..20.
            // Other target types get no such readers.
            if (targetType == ConvertDeviceType.DeviceTypeTs1067 || targetType == ConvertDeviceType.DeviceTypeTs1068)
            {
                // for TC4DC firmware, default reader address when created new is 1-16 and all readers are assigned
                for (int addr = startDoorNo; addr <= endDoorNo; ++addr)
                {
                    if (!res.readers.Exists(x => x._address == addr))
                    {
                        res.readers.Add(new ReaderInfo() { _address = addr });
                    }
                }
            }

            var srcDoors = await Get4dcDoors(db, umsDevice, startDoorNo, endDoorNo);
            foreach (var door in srcDoors)
            {
                var v8DoorData = await GetV8DoorData(db, door, umsDevice.DeviceUid, userId);
                // ConversionFailed throws, so a null door config never reaches the conversion
                // below.
                if (v8DoorData == null)
                {
                    await ConversionFailed(umsDevice.DeviceUid, userId, "Failed to get data for door " + door.Name, ErrorCode.SqlRetrieveError);
                }

                var dstDoor = new DoorInfo();

                dstDoor._doorUID = door.DeviceUid;
                dstDoor._lockRelay = ConvertRelayAddress(v8DoorData.LockRelay);
                dstDoor._dotlRelay = ConvertRelayAddress(v8DoorData.DOTLRelay);
                dstDoor._warningRelay = ConvertRelayAddress(v8DoorData.WarningRelay);
                dstDoor._forcedRelay = ConvertRelayAddress(v8DoorData.ForcedRelay);
                dstDoor._faultRelay = ConvertRelayAddress(v8DoorData.FaultRelay);

                // Bits 10..12 of DoorOptions hold the V8 alarm option that is converted here.
                dstDoor._alarmOption = await ConvertDoorAlarmOption((byte)((v8DoorData.DoorOptions >> 10) & 0x07), "Door " + door.Address, umsDevice.DeviceUid, userId);
                dstDoor._authorisedRAS = v8DoorData.AuthorisedRAS;
                // Source bit 0x80 becomes 0x1 and bit 0x800000 becomes 0x2.
                dstDoor._alarmControlOption = (byte)((v8DoorData.DoorOptions & 0x80) != 0 ? 0x1 : 0);
                dstDoor._alarmControlOption |= (byte)((v8DoorData.DoorOptions & 0x800000) != 0 ? 0x2 : 0);

                dstDoor._lowSecurityTzNo = v8DoorData.LowSecurityTimezone;
                dstDoor._overrideTzNo = v8DoorData.OverrideTimezone;
                dstDoor._randomPercentage = v8DoorData.RandomPercentage;

                // Interlocks are worked out against all doors of this 4DC using the raw V8 door
                // inputs, before this door's own input is converted.
                await ConvertInterlockInputs(db, dstDoor, v8DoorData, srcDoors, targetType, umsDevice.DeviceUid, userId, startDoorNo);

                if (srcData.V8ControllerOptions != null)
                {
                    dstDoor._modeTime = srcData.V8ControllerOptions.ModeTime;
                    dstDoor._dualCustodyTime = srcData.V8ControllerOptions.DualCustodyTime;
                    dstDoor._cardAndPinTime = srcData.V8ControllerOptions.CardToPinTime;
                }

                dstDoor._doorInput = await ConvertInputAddress(v8DoorData.DoorInput, targetType, "Door input", umsDevice.DeviceUid, userId);
                dstDoor._egressInput = await ConvertInputAddress(v8DoorData.EgressInput, targetType, "Egress input", umsDevice.DeviceUid, userId);

                // The second input is the next input number. For example, door input 4 gives input
                // 5, which becomes 0x1000005 when it is onboard.
                if (((v8DoorData.DoorOptions & 0x04) != 0) && (dstDoor._doorInput > 0))
                {
                    dstDoor._doorInput2 = await ConvertInputAddress(v8DoorData.DoorInput + 1, targetType, "Door input 2", umsDevice.DeviceUid, userId);
                }

                dstDoor._accessTime = Convert4DCTime(v8DoorData.AccessTime);
                dstDoor._longAccessTime = Convert4DCTime(v8DoorData.ExtendedAccessTime);
                dstDoor._shuntTime = Convert4DCTime(v8DoorData.ShuntTime);
                dstDoor._extendedShuntTime = Convert4DCTime(v8DoorData.ExtendedShuntTime);
                // The source value goes through Convert4DCTime first and is then multiplied by
                // 120. For example, 3 becomes 360. The ushort cast wraps for results above 65535.
                dstDoor._antiPassBackTime = (ushort)(Convert4DCTime(v8DoorData.AntiPassbackTime) * 2 * 60); // NAC use double time in seconds

                // Anti-passback comes from bits 0..1 and shunt type from bits 8..9. Shunt options
                // take bit 41 as 0x1 and bit 43 as 0x2.
                dstDoor._antiPassBack = (byte)(v8DoorData.DoorOptions & 0x03);
                dstDoor._shuntType = (byte)((v8DoorData.DoorOptions >> 8) & 0x03);
                dstDoor._shuntOptions = (byte)((v8DoorData.DoorOptions >> 41) & 0x01);
                dstDoor._shuntOptions |= (byte)(((v8DoorData.DoorOptions >> 43) & 0x01) == 0 ? 0 : 2);
                dstDoor._warningTime = Convert4DCTime(v8DoorData.WarningTime);

                // Source DoorOptions bits map to target bits as follows: 4 to 0x01, 20 to 0x02, 5
                // to 0x04, 21 to 0x08, 36 to 0x10, 37 to 0x20, 6 to 0x40, 22 to 0x80, 48 to 0x200,
                // 40 to 0x10000, 15 to 0x20000, 38 to 0x800000, 18 to 0x400000, 31 to 0x200000, 30
                // to 0x100000, 25 to 0x80000, 45 to 0x40000 and 46 to 0x1000000.
                dstDoor._accessOptions = (byte)((v8DoorData.DoorOptions >> 4) & 0x01) != 0 ? (byte)0x01 : (byte)0;
                dstDoor._accessOptions |= (byte)((v8DoorData.DoorOptions >> 20) & 0x01) == 0 ? (byte)0 : (byte)0x02;
                dstDoor._accessOptions |= (byte)((v8DoorData.DoorOptions >> 5) & 0x01) == 0 ? (byte)0 : (byte)0x04;
                dstDoor._accessOptions |= (byte)((v8DoorData.DoorOptions >> 21) & 0x01) == 0 ? (byte)0 : (byte)0x08;
                dstDoor._accessOptions |= (byte)((v8DoorData.DoorOptions >> 36) & 0x01) == 0 ? (byte)0 : (byte)0x10;
                dstDoor._accessOptions |= (byte)((v8DoorData.DoorOptions >> 37) & 0x01) == 0 ? (byte)0 : (byte)0x20;
                dstDoor._accessOptions |= (byte)((v8DoorData.DoorOptions >> 6) & 0x01) == 0 ? (byte)0 : (byte)0x40;
                dstDoor._accessOptions |= (byte)((v8DoorData.DoorOptions >> 22) & 0x01) == 0 ? (byte)0 : (byte)0x80;
                dstDoor._accessOptions |= (byte)((v8DoorData.DoorOptions >> 48) & 0x01) == 0 ? (uint)0 : (uint)0x200;
                dstDoor._accessOptions |= (byte)((v8DoorData.DoorOptions >> 40) & 0x01) == 0 ? (uint)0 : (uint)0x10000;
                dstDoor._accessOptions |= (byte)((v8DoorData.DoorOptions >> 15) & 0x01) == 0 ? (uint)0 : (uint)0x20000;
                dstDoor._accessOptions |= (byte)((v8DoorData.DoorOptions >> 38) & 0x01) == 0 ? (uint)0 : (uint)0x800000;
                dstDoor._accessOptions |= (byte)((v8DoorData.DoorOptions >> 18) & 0x01) == 0 ? (uint)0 : (uint)0x400000;
                dstDoor._accessOptions |= (byte)((v8DoorData.DoorOptions >> 31) & 0x01) == 0 ? (uint)0 : (uint)0x200000;
                dstDoor._accessOptions |= (byte)((v8DoorData.DoorOptions >> 30) & 0x01) == 0 ? (uint)0 : (uint)0x100000;
                dstDoor._accessOptions |= (byte)((v8DoorData.DoorOptions >> 25) & 0x01) == 0 ? (uint)0 : (uint)0x080000;
                dstDoor._accessOptions |= (byte)((v8DoorData.DoorOptions >> 45) & 0x01) == 0 ? (uint)0 : (uint)0x040000;
                dstDoor._accessOptions |= (byte)((v8DoorData.DoorOptions >> 46) & 0x01) == 0 ? (uint)0 : (uint)0x1000000;

                dstDoor._egressTimezone = v8DoorData.EgressTimezone == null ? null : (ushort?)v8DoorData.EgressTimezone;
                // Egress type is bits 16..17. Egress options take bit 13 as 0x1 and bit 24 as 0x4.
                dstDoor._egressType = (byte)((v8DoorData.DoorOptions >> 16) & 0x03);
                dstDoor._egressOptions = (byte)((v8DoorData.DoorOptions >> 13) & 0x01);
                dstDoor._egressOptions |= (byte)((v8DoorData.DoorOptions >> 24) & 0x01) == 0 ? (byte)0 : (byte)0x04;

                // The LED option is bits 32..34, and the matching readers below copy it.
                dstDoor._ledOption = (byte)((v8DoorData.DoorOptions >> 32) & 0x07);

                // Both region numbers go into the shared set, so a region used by several doors
                // becomes a single NAC region.
                if (v8DoorData.InRegion != null)
                {
                    res.nacRegions.Add((int)v8DoorData.InRegion);
                }
                dstDoor._nacInRegion = v8DoorData.InRegion;

                if (v8DoorData.OutRegion != null)
                {
                    res.nacRegions.Add((int)v8DoorData.OutRegion);
                }
                dstDoor._nacOutRegion = v8DoorData.OutRegion;

                // Converted once per door, so an unsupported format warns once for each door.
                byte cardFormat = await ConvertCardFormat(v8DoorData.CardFormat, "Door " + door.Address, umsDevice.DeviceUid, userId);
                // For example, door number 19 with startDoorNo 17 gives index 3.
                dstDoor._doorIndex = (byte)(UidHelper.GetDeviceNumber(door.DeviceUid) - startDoorNo + 1); // 1..4

                // for DWI, based on 4DC readers with matching or relative address of the door, set LED option and update 4DC reader
                // the door is set to one of the possible readers
                foreach (var rdr in res.readers)
                {
                    // When several doors match the same reader, the door processed last decides
                    // its LED option and card format.
                    if (CheckReaderAddress(rdr._address, dstDoor._doorIndex, UidHelper.GetDeviceNumber(door.DeviceUid)))
                    {
                        rdr._ledOption = dstDoor._ledOption;
                        rdr._cardFormat = cardFormat;
                    }
                }

                // Only a warning is raised, and conversion of this door continues.
                int alarmGroup = v8DoorData.AlarmGroup;
                if (alarmGroup > 1)
                {
                    await ConversionWarning(umsDevice.DeviceUid, userId, $"Skipped Door {door.Address} - alarm group {alarmGroup}. Need to reconfig to use alarm control level.");
                }

                // Null when the source door has no event flag trigger data.
                dstDoor._preferredCamera = v8DoorData.EventFlagTriggerData?.PreferredCamera;

                // for DWI, based on 4DC readers with matching or relative address of the door, set LED option and update ledmapping in 4DC reader
                int startingArea = srcData.V8ControllerOptions != null ? srcData.V8ControllerOptions.StartingArea : 1;
                for (int x = 0; x < v8DoorData.Areas.Count(); ++x)
                {
                    var areaByte = v8DoorData.Areas[x];
                    for (int idx = 0; idx < 8; ++idx)
                    {
                        if ((areaByte & (1 << (idx))) != 0)
                        {
                            // This is the area number relative to the controller's starting area.
                            // Because it is a byte, areas below the start wrap above 15 and are
                            // skipped by the check that follows. For example, bit 2 of byte 0 with
                            // starting area 1 gives 2.
                            byte rdrArea = (byte)(1 + idx + x * 8 - startingArea);
                            // Keeps the index inside the 16-entry _ledMapping array.
                            if (rdrArea <= 15)
                            {
                                foreach (var rdr in res.readers)
                                {
                                    if (CheckReaderAddress(rdr._address, dstDoor._doorIndex, UidHelper.GetDeviceNumber(door.DeviceUid)))
                                    {
                                        // For example, with starting area 1, area 5 is stored at
                                        // index 4 with value 5.
                                        rdr._ledMapping[rdrArea] = (byte)(rdrArea + startingArea);
                                    }
                                }
                            }
                        }
                    }
                }

                // yet fill out door data
                res.doors.Add(dstDoor);
            }


            return res;
        }

        /// <summary>
        /// A pure field-by-field mapping into the NAC grouped data, with no database access and no
        /// warnings.
        /// </summary>
        private NacDoorGroupedData V8Door2NacDoor(DoorInfo no)
        {
            var config = new NacDoorGroupedData();

            config.AccessOptionsData = new NacDoorAccessOptionsData();
            config.ShuntPassbackEgressData = new NacDoorShuntPassbackEgressData();
            config.HardwareOptionsData = new NacDoorHardwareOptionsData();
            config.AlarmControlData = new NacDoorAlarmControlData();
            config.EventFlagTriggerData = new DoorEventFlagTriggerData();

            config.AccessOptionsData.AccessTime = no._accessTime;
            config.AccessOptionsData.ExtendedAccessTime = no._longAccessTime;
            // Nullable byte timezone numbers are widened to nullable ushort, and null is kept as
            // null.
            config.AccessOptionsData.LowSecurityTimezone = no._lowSecurityTzNo == null ? (ushort?)null : (ushort)no._lowSecurityTzNo;
            config.AccessOptionsData.OverrideTimezone = no._overrideTzNo == null ? (ushort?)null : (ushort)no._overrideTzNo;

            config.AccessOptionsData.DualCustodyTime = no._dualCustodyTime;
            config.AccessOptionsData.CardPinTime = no._cardAndPinTime;
            config.AccessOptionsData.AccessOptions = no._accessOptions;
            config.AccessOptionsData.RandomPercentage = no._randomPercentage;

            config.ShuntPassbackEgressData.ShuntType = no._shuntType;

            config.ShuntPassbackEgressData.ShuntTime = no._shuntTime;
            config.ShuntPassbackEgressData.ShuntOptions = no._shuntOptions;
            config.ShuntPassbackEgressData.ExtendedShuntTime = no._extendedShuntTime;
            config.ShuntPassbackEgressData.WarningTime = no._warningTime;
            config.ShuntPassbackEgressData.AntipassbackTime = no._antiPassBackTime;
            config.ShuntPassbackEgressData.Antipassback = no._antiPassBack;

            config.ShuntPassbackEgressData.NacInRegion = no._nacInRegion;
            config.ShuntPassbackEgressData.NacOutRegion = no._nacOutRegion;

            config.ShuntPassbackEgressData.EgressType = no._egressType;
            config.ShuntPassbackEgressData.EgressOptions = no._egressOptions;
            config.ShuntPassbackEgressData.EgressTimezone = no._egressTimezone;

            config.HardwareOptionsData.LockRelay1 = new NacMappingData(no._lockRelay);
            // The second lock relay is always written as unused.
            config.HardwareOptionsData.LockRelay2 = new NacMappingData(0);

            // Each packed address from DoorInfo is wrapped in NacMappingData, and 0 stands for no
            // mapping.
            config.HardwareOptionsData.DoorInput1 = new NacMappingData(no._doorInput);
            config.HardwareOptionsData.EgressInput = new NacMappingData(no._egressInput);

            config.HardwareOptionsData.DOTLRelay = new NacMappingData(no._dotlRelay);
            config.HardwareOptionsData.WarningRelay = new NacMappingData(no._warningRelay);
            config.HardwareOptionsData.ForceRelay = new NacMappingData(no._forcedRelay);

            config.HardwareOptionsData.DoorInput2 = new NacMappingData(no._doorInput2);
            config.HardwareOptionsData.LocalInterlocks = no._localInterlocks;
            config.HardwareOptionsData.ExternalInterlockInput1 = new NacMappingData(no._extInterlock1);
            config.HardwareOptionsData.ExternalInterlockInput2 = new NacMappingData(no._extInterlock2);
            config.HardwareOptionsData.ExternalInterlockInput3 = new NacMappingData(no._extInterlock3);

            config.AlarmControlData.InReadersAlarmControlMode = no._alarmOption;
            config.AlarmControlData.AuthorisedRAS = no._authorisedRAS;
            config.AlarmControlData.AlarmControlOption = no._alarmControlOption;

            config.EventFlagTriggerData.PreferredCamera = no._preferredCamera;

            return config;
        }

        /// <summary>
        /// Builds a packed NAC device id as bus &lt;&lt; 24 | sub-address &lt;&lt; 16 | number. A
        /// reader whose address equals the door number sits at offset 0..3 of the door group. Any
        /// other reader is a RAS, so reader 5 gives 0x3050001.
        /// </summary>
        private int GetReaderDevice(int rdrAddress, int doorNo, int startDoorNo, bool bTS1067)
        {
            int dev;

            // When the flag is true, offsets 0..3 give 0x1000001..0x1000004. Otherwise offsets 0
            // and 1 give 0x2010001 and 0x2010002, and offsets 2 and 3 give 0x2020001 and
            // 0x2020002.
            if (rdrAddress == doorNo)
            {
                int ofs = doorNo - startDoorNo; // 0..3
                if (bTS1067)
                {
                    dev = NAC_OnboardBase + ofs + 1;
                }
                else
                {
                    if (ofs < 2)
                    {
                        dev = NAC_AddressBase_DWI1 + ofs + 1;
                    }
                    else
                    {
                        dev = NAC_AddressBase_DWI2 + ofs - 1;
                    }
                }
            }
            else
            {
                dev = NAC_AddressBase_RAS + (rdrAddress << 16) + 1;
            }

            return dev;
        }

        // create sub device UmsDevice object
        private static Device CreateNacSubDevice(Device nacDevice, DeviceType deviceType, int subDeviceAddress, string name = null, bool? enabled = null)
        {
            // The UID combines the sub-device type, the NAC device's parent id and address, and
            // the sub address. The new row copies parent, site and tenant, and it is not saved
            // here.
            string uid = UidHelper.BuildDeviceUid(deviceType, (int)nacDevice.ParentId, (int)nacDevice.Address, subDeviceAddress);
            if (string.IsNullOrEmpty(name))
            {
                name = UidHelper.BuildDefaultDeviceName(deviceType, uid);
            }
            
            return new Device() {
                Address = subDeviceAddress, Name = name, DeviceUid = uid, Type = deviceType,
                ParentId = nacDevice.ParentId, SiteId = nacDevice.SiteId, TenantId = nacDevice.TenantId, Enabled = enabled };
        }

        // create sub device UmsConfig object
        private static async Task AddSubDeviceConfigAsync(quadavanDbContext db, Device umsDevice, string configData)
        {
            // The device is saved first so that EF Core fills in its generated Id before the
            // config row refers to it as DeviceId.
            await db.Devices.AddAsync(umsDevice);
            await db.SaveChangesAsync();

            DeviceConfig umsConfig = new DeviceConfig();
            umsConfig.DeviceId = umsDevice.Id;
            umsConfig.TenantId = umsDevice.TenantId;
            umsConfig.ConfigData = configData;
            await db.DeviceConfigs.AddAsync(umsConfig);
            await db.SaveChangesAsync();
        }

        // update sub device UmsConfig object
        private static async Task UpdateSubDeviceConfigAsync(quadavanDbContext db, Device umsDevice, string configData)
        {
            // update device supply parent id, subtype and deviceuid
            db.Devices.Update(umsDevice);

            // The config is looked up by device Id without a deleted filter. If none exists, only
            // the device row is updated.
            var umsConfig = await db.DeviceConfigs.Where(e => e.DeviceId == (int)umsDevice.Id).FirstOrDefaultAsync();
            if (umsConfig != null)
            {
                umsConfig.ConfigData = configData;
                db.DeviceConfigs.Update(umsConfig);
            }

            await db.SaveChangesAsync();
        }

        /// <summary>
        /// Regions, RASes and DGPs each become a sub-device row with its own config row. Any JSON
        /// or database error is turned into ConversionFailed, which throws a UserFriendlyException.
        /// </summary>
        private async Task SaveNacConfigDataAsync(quadavanDbContext db, Device umsDevice, NacConfigCombinedDto nacCombinedConfig, int userId)
        {
            // save NAC data in UmsDevice/UmsConfig tables
            try
            {
                if (nacCombinedConfig.NacRegions != null)
                {
                    foreach (var nac in nacCombinedConfig.NacRegions)
                    {
                        // Because the declared type is NacRegionData, the generic Serialize call
                        // writes only the members of that type.
                        NacRegionData region = nac;
                        var subDevice = CreateNacSubDevice(umsDevice, DeviceType.NacRegion, nac.Address);
                        await AddSubDeviceConfigAsync(db, subDevice, JsonSerializer.Serialize(region));

                    }
                }

                if (nacCombinedConfig.NacAssignedRases != null)
                {
                    foreach (var nac in nacCombinedConfig.NacAssignedRases)
                    {
                        var rdr = nac;
                        // Enabled follows bit 0x1 of Options, which ProcessConvertDevice sets to 1
                        // for every RAS and DGP it creates.
                        bool enabled = (rdr.Options & 0x1) > 0;
                        var subDevice = CreateNacSubDevice(umsDevice, DeviceType.NacAssignedRas, nac.Address, nac.Name, enabled);
                        // The cast to NacAssignedRasData limits the serialized members to the data
                        // type, while address and name are stored on the device row.
                        var configData = JsonSerializer.Serialize((NacAssignedRasData)rdr);
                        await AddSubDeviceConfigAsync(db, subDevice, configData);
                    }
                }

                if (nacCombinedConfig.NacAssignedDgps != null)
                {
                    foreach (var nac in nacCombinedConfig.NacAssignedDgps)
                    {
                        // Only model and option fields go into the config, while address and name
                        // go to the device row.
                        var rdr = new NacAssignedDgpData() {
                            DeviceModel = nac.DeviceModel,
                            Options = nac.Options,
                            DgpOptions = nac.DgpOptions
                        };

                        bool enabled = (rdr.Options & 0x1) > 0;
                        // Assigned DGPs are stored as DoorLift sub-devices.
                        var subDevice = CreateNacSubDevice(umsDevice, DeviceType.DoorLift, nac.Address, nac.Name, enabled);
                        var configData = JsonSerializer.Serialize(rdr);
                        await AddSubDeviceConfigAsync(db, subDevice, configData);
                    }
                }
            }
            catch (JsonException e)
            {
                await ConversionFailed(umsDevice.DeviceUid, userId, e.Message, ErrorCode.JsonDeserializeException);
            }
            catch (Exception e)
            {
                await ConversionFailed(umsDevice.DeviceUid, userId, e.Message, ErrorCode.SqlRetrieveError);
            }
        }

        // Error code is taken by DeviceEvent and LogEvent as event code if valid to allow display in event viewer
        private async Task ConversionFailedHelper(string dgpUID, int userId, string text, bool error, ErrorCode errorCode = ErrorCode.SqlRetrieveError)
        {
            // The event is raised first for both errors and warnings, so a failure is recorded
            // even though the thrown exception leaves the conversion transaction uncommitted. Only
            // errors throw, and errorCode is used only as the exception's code.
            await EventServiceClient.RaiseEventAsync(new EventCosInfo()
            {
                DeviceUid = dgpUID,
                OperatorId = userId,
                EventCode = error ? EventCode.NacConversionFailed : EventCode.NacConversionWarning,
                ControllerId = UidHelper.GetControllerId(dgpUID),
                EventInfoData = new EventInfoData()
                {
                    ControllerInfo = ControlCommand.UpgradeDevice.ToString(),
                    OtherInfo = text,
                }
            }, true);

            if (error)
            {
                _logger.LogError("Conversion failed: " + text);
                throw new UserFriendlyException((int)errorCode, "Conversion failed: " + text);
            }
            else
            {
                _logger.LogWarning("Conversion warning: " + text);
            }
        }

        /// <summary>
        /// Convenience overload for a failure tied to a device UID, which always throws through the
        /// helper.
        /// </summary>
        private async Task ConversionFailed(string dgpUID, int userId, string errorText, ErrorCode errorCode = ErrorCode.SqlRetrieveError)
        {
            await ConversionFailedHelper(dgpUID, userId, errorText, true, errorCode);
        }

        /// <summary>
        /// Used before a device is known, so the event carries a null UID.
        /// </summary>
        private async Task ConversionFailed(int userId, string errorText)
        {
            await ConversionFailedHelper(null, userId, errorText, true, ErrorCode.SqlRetrieveError);
        }

        /// <summary>
        /// A warning raises the event and logs it without throwing, so the conversion goes on.
        /// </summary>
        private async Task ConversionWarning(string dgpUID, int userId, string warningText)
        {
            await ConversionFailedHelper(dgpUID, userId, warningText, false, ErrorCode.SqlRetrieveError);
        }

        //
        // Convert from legacy controller to dgp
        //   payload: original controller uid and target device type
        private async Task<string> ProcessConvertDevice(byte[] payload)
        {
            // Validates the request and loads the 4DC row and its config. It then works out the
            // target type, builds the conversion data and rewrites the controller and its doors,
            // adding NAC, RAS, DGP and reader sub-devices. Everything after the context is opened
            // runs in one transaction. The return value is "Migration succeeded", and any failure
            // throws a UserFriendlyException.
            var msg = JsonSerializer.Deserialize<IpcMsg<DeviceActionMsg>>(System.Text.Encoding.UTF8.GetString(payload)).Body;

            var actions = msg.Actions;
            // ConversionFailed throws, so the indexing below runs only on a non-empty list.
            if (actions.Count == 0)
            {
                await ConversionFailed(0, "Unexpected empty Actions field");
            }
            // Only the first action is used, and any further actions are ignored.
            var action = actions[0];

            if (action.ExtraParameters.Count == 0)
            {
                await ConversionFailed((int)action.UserId, "Unexpected empty ExtraParameters field");
            }

            // The first extra parameter must be UMSINT, because its text is parsed as the target
            // type.
            if (action.ExtraParameters[0].ActionParameterType != ActionParameterType.UMSINT)
            {
                await ConversionFailed((int)action.UserId, "Unexpected type of ActionParameterType field");
            }

            // Every database change made during the conversion runs inside this transaction, which
            // is committed only after all doors and readers are saved. A throw before CommitAsync
            // leaves the transaction uncommitted when it is disposed.
            using (var db = quadavanServiceDbContext.CreateDbContext())
            using (var tr = await db.Database.BeginTransactionAsync())
            {
                // The 4DC is found by UID among non-deleted devices, and a missing row throws
                // through ConversionFailed.
                var umsDevice = await db.Devices.Where(x => x.IsDeleted == false && x.DeviceUid == action.DeviceUid).FirstOrDefaultAsync();
                if (umsDevice == null)
                {
                    await ConversionFailed((int)action.UserId, $"Device record {action.DeviceUid} does not exist");
                }

                var deviceId = umsDevice.Id;
                var umsConfig = await db.DeviceConfigs.Where(x => !x.IsDeleted && x.DeviceId == deviceId).FirstOrDefaultAsync();
                if (umsConfig == null)
                {
                    await ConversionFailed(umsDevice.DeviceUid, (int)action.UserId, $"Config record {umsDevice.Name} does not exist", ErrorCode.SqlRetrieveError);
                }

                // Stays as the cast of 0 when neither Value nor Default is present. Only the catch
                // branch assigns DeviceTypeTs1066 explicitly.
                ConvertDeviceType targetType = 0;

                try
                {   
                    if (action.ExtraParameters[0].Value != null)
                    {
                        // int.Parse throws on non-numeric text such as "abc", and the catch below
                        // then uses TS1066 with a warning.
                        targetType = (ConvertDeviceType)int.Parse(action.ExtraParameters[0].Value);
                    }
                    else if (action.ExtraParameters[0].Default != null)
                    {
                        targetType = (ConvertDeviceType)int.Parse(action.ExtraParameters[0].Default);
                    }
                    else
                    {
                        await ConversionWarning(umsDevice.DeviceUid, (int)action.UserId, $"No target NAC type supplied, use default TS1066");
                    }
                }
                catch
                {

                    targetType = ConvertDeviceType.DeviceTypeTs1066;
                    await ConversionWarning(umsDevice.DeviceUid, (int)action.UserId, $"No target NAC type supplied, use default TS1066");
                }

                string migrationStatus;
                try
                {
                    V8ControllerOptionsGroupedData srcData = null;
                    try
                    {
                        // The whole 4DC config blob is parsed into the V8 grouped data type, and a
                        // parse error throws through ConversionFailed.
                        srcData = JsonSerializer.Deserialize<V8ControllerOptionsGroupedData>(umsConfig.ConfigData);
                    }
                    catch (JsonException e)
                    {
                        await ConversionFailed(umsDevice.DeviceUid, (int)action.UserId, e.Message, ErrorCode.JsonDeserializeException);
                    }
                    catch (Exception ex)
                    {
                        await ConversionFailed(umsDevice.DeviceUid, (int)action.UserId, "Failed to retrieve 4DC config", ErrorCode.SqlRetrieveError);
                    }

                    if (srcData == null)
                    {
                        await ConversionFailed(umsDevice.DeviceUid, (int)action.UserId, "Null 4DC config", ErrorCode.SqlRetrieveError);
                    }
                    var convData = await PrepareConversionData(db, umsDevice, srcData, targetType, (int)action.UserId);

                    if (convData == null)
                    {
                        await ConversionFailed(umsDevice.DeviceUid, (int)action.UserId, "Failed to prepare DGP conversion data", ErrorCode.SqlRetrieveError);
                    }

                    // Common DGP options are fixed values plus the flags copied from the source. A
                    // null source CommonDgpOptions throws here and ends up in the generic catch
                    // below.
                    convData.nacConfig.CommonDgpOptions.Model = 0;
                    convData.nacConfig.CommonDgpOptions.Mode = NacMode.NAC_MODE_NAC; // NAC mode by default
                    convData.nacConfig.CommonDgpOptions.Flags = srcData.CommonDgpOptions.Flags;
                    // Advanced options are always written with these fixed values and are not
                    // taken from the source.
                    convData.nacConfig.AdvancedOptionsData = new NacAdvancedOptionsData() { InterlockTimer = 3000, TransformerSize = 1, BatterySize = 1, Options = 0};

                    foreach (var dgpNo in convData.assignedDgps)
                    {
                        // Only DGPs 1 and 2 on TS1067 get the TSDM16 model and the "DWI" name, and
                        // every other DGP is named "StdDGP n".
                        DgpModel model = (dgpNo == 1 || dgpNo == 2) && targetType == ConvertDeviceType.DeviceTypeTs1067 ? DgpModel.DEVICE_MODEL_TSDM16 : DgpModel.DEVICE_MODEL_UNKNOWN;

                        var nacDgp = new NacAssignedDgpDto { Address = dgpNo, Name = (model == DgpModel.DEVICE_MODEL_TSDM16 ? "DWI " : "StdDGP ") + dgpNo.ToString() };
                        nacDgp.DeviceModel = (ushort)model;
                        nacDgp.Options = 1; //valid bit

                        convData.nacConfig.NacAssignedDgps.Add(nacDgp);
                    }

                    foreach (var rdr in convData.readers)
                    {
                        // Door-number readers above 16 are not listed as assigned RASes, but they
                        // still become door lift readers below.
                        if (rdr._address <= 16)
                        {
                            var nacRdr = new NacAssignedRasDto { Address = rdr._address, Name = "RAS " + rdr._address.ToString() };
                            nacRdr.DeviceModel = (ushort)DgpModel.DEVICE_MODEL_UNKNOWN;
                            nacRdr.Options = 1; //valid bit
                            convData.nacConfig.NacAssignedRases.Add(nacRdr);
                        }
                    }

                    // NAC region addresses are assigned sequentially from 1 in set iteration
                    // order, separately from the source region numbers.
                    int regionAddress = 1;
                    foreach (var regionNo in convData.nacRegions)
                    {
                        var nacRegion = new NacRegionDto { Address = regionAddress++ };
                        // For example, the region set {5, 9} becomes addresses 1 and 2 with region
                        // numbers 5 and 9.
                        nacRegion.RegionNumber = (byte)regionNo;
                        convData.nacConfig.NacRegions.Add(nacRegion);
                    }

                    //
                    // Save DGP data
                    //
                    Device dgpDevice = umsDevice;
                    // The legacy controller record is reused in place as the DGP, so its type,
                    // model and UID are rewritten rather than a new row being created.
                    dgpDevice.Type = DeviceType.Dgp;
                    // Only a TS1068 target gets the TS1068 model, and every other target,
                    // including TS1066, is saved with the TS1067 model.
                    dgpDevice.Model = (short)(targetType == ConvertDeviceType.DeviceTypeTs1068 ? DgpModel.DEVICE_MODEL_TS1068 : DgpModel.DEVICE_MODEL_TS1067);
                    // The UID is rebuilt for the Dgp type from the same parent and address, and
                    // the new UID is stored when the device is updated.
                    dgpDevice.DeviceUid = UidHelper.BuildDeviceUid(dgpDevice.Type, (int)dgpDevice.ParentId, (int)dgpDevice.Address);

                    //
                    // Save controller config blob
                    //
                    await UpdateSubDeviceConfigAsync(db, dgpDevice, JsonSerializer.Serialize(convData.nacConfig));

                    //
                    // Save Common Dgp and other NAC config data
                    //
                    await SaveNacConfigDataAsync(db, dgpDevice, convData.nacConfig, (int)action.UserId);

                    //
                    // Save Doors
                    //
                    foreach (var no in convData.doors)
                    {
                        // Door from UmsDevice objects from UMS+ DB
                        var umsDoor = await db.Devices.Where(x => x.IsDeleted == false && x.DeviceUid == no._doorUID).FirstOrDefaultAsync();
                        // A door that has disappeared since preparation throws through
                        // ConversionFailed, which rolls back the whole conversion.
                        if (umsDoor == null)
                        {
                            await ConversionFailed(umsDevice.DeviceUid, (int)action.UserId, $"Device record {no._doorUID} does not exist");
                            continue;
                        }

                        var doorDeviceId = umsDoor.Id;
                        var doorUmsConfig = await db.DeviceConfigs.Where(x => !x.IsDeleted && x.DeviceId == doorDeviceId).FirstOrDefaultAsync();
                        if (doorUmsConfig == null)
                        {
                            await ConversionFailed(umsDevice.DeviceUid, (int)action.UserId, $"Door config record {umsDoor.Name} does not exist");
                        }

                        V8DoorData v8DoorData = null;
                        try
                        {
                            // The door config is read again here only to check that it still
                            // parses; the values saved come from the prepared DoorInfo.
                            v8DoorData = JsonSerializer.Deserialize<V8DoorData>(doorUmsConfig.ConfigData);
                        }
                        catch (JsonException e)
                        {
                            await ConversionFailed(umsDevice.DeviceUid, (int)action.UserId, e.Message, ErrorCode.JsonDeserializeException);
                        }
                        catch
                        {
                            await ConversionFailed(umsDevice.DeviceUid, (int)action.UserId, "Failed to retrieve door config " + umsDoor.Name, ErrorCode.SqlRetrieveError);
                        }

                        // This uses the same door numbering as the 1..12 range in
                        // PrepareConversionData, so address 2 starts at door 21.
                        int startDoorNo = ((int)dgpDevice.Address - 1) * 4 + 17;
                        // For example, DGP address 2 and door index 3 give door address 23.
                        int doorAddress = startDoorNo + no._doorIndex - 1;
                        if (v8DoorData == null)
                        {
                            await ConversionFailed(umsDevice.DeviceUid, (int)action.UserId, $"Null door config {umsDoor.Name}", ErrorCode.SqlRetrieveError);
                        }
                        var nacDoor = V8Door2NacDoor(no);

                        //
                        // Save NAC sub device config
                        //
                        Device nacDoorDevice = umsDoor;
                        // The existing door row becomes the NAC door in place, with its type and
                        // UID rewritten.
                        nacDoorDevice.Type = DeviceType.NacDoor;
                        nacDoorDevice.DeviceUid = UidHelper.BuildDeviceUid(nacDoorDevice.Type, (int)nacDoorDevice.ParentId, (int)nacDoorDevice.Address);
                        await UpdateSubDeviceConfigAsync(db, nacDoorDevice, JsonSerializer.Serialize(nacDoor));

                        //
                        // Save Door lift reader data
                        //
                        bool bTS1068 = targetType == ConvertDeviceType.DeviceTypeTs1068;

                        // Reader numbers restart at 1 for each door, and these numbers are used
                        // only in the NAC configuration.
                        int liftReaderNo = 1;   // reader no used by NAC config only
                        // The door's device number is taken from the UID kept during preparation,
                        // before that UID was rewritten.
                        int doorNo = UidHelper.GetDeviceNumber(no._doorUID);

                        foreach (var rdr in convData.readers)
                        {
                            // Uses the same matching as in preparation, so a reader can become a
                            // lift reader under more than one door.
                            if (CheckReaderAddress(rdr._address, no._doorIndex, doorNo))
                            {
                                // add sub device
                                Device umsReader = new Device();

                                // Each reader copies tenant, parent, region, site and enabled from
                                // the converted DGP row.
                                umsReader.TenantId = umsDevice.TenantId;
                                umsReader.ParentId = umsDevice.ParentId;  // parent device Id for reader
                                umsReader.Type = DeviceType.DoorLiftReader;
                                umsReader.Address = liftReaderNo++;
                                // The reader UID is keyed by the computed door address and the
                                // per-door reader number.
                                umsReader.DeviceUid = UidHelper.BuildDeviceUid(umsReader.Type, (int)umsReader.ParentId, doorAddress, (int)umsReader.Address);
                                umsReader.Name = "reader " + umsReader.Address;
                                umsReader.RegionId = umsDevice.RegionId;
                                umsReader.SiteId = umsDevice.SiteId;
                                umsReader.Enabled = umsDevice.Enabled;

                                var nacRdr = new NacDoorLiftReaderDto();
                                nacRdr.Address = rdr._address; // physical address
                                nacRdr.Name = umsReader.Name;
                                // Same door numbering as startDoorNo above, computed from the DGP
                                // row's address.
                                int startRdrDoorNo = ((int)umsDevice.Address - 1) * 4 + 17;
                                // For example, door 21 with reader 21 and the flag true gives
                                // 0x1000001, meaning bus 1, sub-address 0 and number 1. Reader 6
                                // gives 0x3060001, meaning bus 3, sub-address 6 and number 1.
                                int rdrDevId = GetReaderDevice(nacRdr.Address, doorNo, startRdrDoorNo, bTS1068);
                                // The three fields unpack the id from GetReaderDevice: the top
                                // byte is the bus, the next byte the sub-address, and the low byte
                                // the device number.
                                nacRdr.Bus = (byte)((rdrDevId >> 24) & 0xff);
                                nacRdr.SubAddress = (byte)((rdrDevId >> 16) & 0xff);
                                nacRdr.DeviceNumber = (ushort)(rdrDevId & 0xff);
                                // The egress flag sets both 0x8 and 0x4. Bit 0x2 is always set.
                                // Bit 0x1 is set only for addresses outside 9..16.
                                nacRdr.ReaderOptions = (byte)((rdr._egress ? 0x8 : 0) |
                                    (rdr._egress ? 0x4 : 0) | 0x2 |
                                    ((nacRdr.Address >= 9 && nacRdr.Address <= 16) ? 0 : 1));
                                // All 16 relative-area entries are copied, with 0 where no area is
                                // mapped.
                                nacRdr.LcdRasLeds = new List<byte>();
                                for (int i = 0; i < 16; i++)
                                {
                                    nacRdr.LcdRasLeds.Add(rdr._ledMapping[i]);
                                }
                                nacRdr.WiegandLedOptions = rdr._ledOption;
                                nacRdr.CardFormat = rdr._cardFormat;

                                // Each reader is saved with two SaveChanges calls inside the open
                                // transaction.
                                await AddSubDeviceConfigAsync(db, umsReader, JsonSerializer.Serialize(nacRdr));
                            }
                        }
                    }

                    // Reached only when every step above finished without throwing, so doors and
                    // readers are committed together.
                    await tr.CommitAsync();

                    // The success event is raised only after the commit, under the DGP's rewritten
                    // UID.
                    await EventServiceClient.RaiseEventAsync(new EventCosInfo()
                    {
                        DeviceUid = dgpDevice.DeviceUid,
                        OperatorId = action.UserId,
                        EventCode = EventCode.NacUpgradeSucceeded,
                        ControllerId = UidHelper.GetControllerId(dgpDevice.DeviceUid),
                        EventInfoData = new EventInfoData()
                        {
                            ControllerInfo = ControlCommand.UpgradeDevice.ToString(),
                        }
                    }, true);

                    migrationStatus = "Migration succeeded";
                }
                catch (Abp.UI.UserFriendlyException e)
                {
                    // The code and message are rethrown in a new exception, so the original stack
                    // trace is not carried, and the using blocks dispose the uncommitted
                    // transaction.
                    throw new Abp.UI.UserFriendlyException(e.Code, e.Message);
                }
                catch
                {
                    // Any other exception is reported through ConversionFailed, which raises the
                    // failure event and throws a UserFriendlyException with SqlRetrieveError.
                    await ConversionFailed(umsDevice.DeviceUid, (int)action.UserId, "Unknown error while migrating", ErrorCode.SqlRetrieveError);
                    migrationStatus = string.Empty;
                }

                // Returns "Migration succeeded" when the conversion above finished without
                // throwing.
                return migrationStatus;
            }
        }

    }
}
