/*
 * Answers IPC requests whose payload is UTF-8 JSON. The payload is read once with an untyped body
 * to get the header's message type, then read again with the concrete body type by the chosen
 * handler. Card-format requests are answered from CachedManager. Data requests are routed on
 * Body.Model: panel data goes to PanelDataHandler, licence data is read from FeatureSettings, and
 * retrieve, send and control requests each add one RequestQueue row keyed by the owning panel's
 * uid, unless an identical row already exists. Every database step opens and disposes its own
 * context, and the shared semaphore limits how many of the gated steps run at once.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore.Internal;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Logging;
using quadavan.Entities;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using quadavan.DataService;
using quadavan.ServiceCore;

namespace quadavan.Services
{
    //default Handler for all Data requests
    [Service(IpcMsgType.DataRequest)]
    [Service(IpcMsgType.GetCardFormatRequest)]
    public partial class DataServiceHandler : ServiceBaseHandler, IServiceHandler
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Starts with 10 free slots and allows at most 10. It is shared by every call on this
        /// instance and gates panel-data, send-config and retrieve requests. Control actions and
        /// licence reads do not wait on it.
        /// </summary>
        private SemaphoreSlim _semaphoreSlim;
        /// <summary>
        /// Set only here, to 1, and written as the TenantId of every RequestQueue row this class
        /// adds.
        /// </summary>
        private int _tenantId = 1;
        public DataServiceHandler(IDistributedCache distributedCache, ILogger logger)
        {
            _distributedCache = distributedCache;
            _logger = logger;
            _semaphoreSlim = new SemaphoreSlim(10, 10);
        }

        /// <summary>
        /// Returns null when the payload deserializes to null or the message type is neither of the
        /// two handled types.
        /// </summary>
        public async Task<string?> HandleServiceRequestAsync(byte[] payload)
        {
            string? response = null;
            var message = JsonSerializer.Deserialize<IpcMsg<object>>(Encoding.UTF8.GetString(payload));
            if(message is not null)
            {
                switch ((IpcMsgType)message.Header.MessageType)
                {
                    case IpcMsgType.DataRequest:
                        response = await ProcessRequestData(payload);
                        break;
                    case IpcMsgType.GetCardFormatRequest:
                        response = this.ProcessGetCardFormatSupport(payload);
                        break;
                }
            }
            return response;
        }

        private string ProcessGetCardFormatSupport(byte[] payload)
        {
            string strResponse = string.Empty;
            var message = JsonSerializer.Deserialize<IpcMsg<GetCardFormatMsg>>(Encoding.UTF8.GetString(payload));
            //find format info in cache
            SupportFormat? supportFormat = message.Body.Technology == 0 ? CachedManager.Instance.GetCardFormatInfo(message.Body.RawCardData) : CachedManager.Instance.GetCardFormatInfo(message.Body.Technology);
            if (supportFormat != null)
            {
                strResponse = JsonSerializer.Serialize(supportFormat);
            }
            // An empty string, not null, means no format was found.
            return strResponse;
        }

        private async Task<string?> ProcessRequestData(byte[] payload)
        {
            var message = JsonSerializer.Deserialize<IpcMsg<DataStoreMsg>>(Encoding.UTF8.GetString(payload));
            string response = string.Empty;
            // A model with no matching case returns an empty string.
            switch (message!.Body.Model)
            {
                case DataModelType.PanelData:
                    response = await ProcessPanelDataModelAsync(message.Body);
                    break;
                case DataModelType.GetLicenseData:
                    response = GetLicenseData(message.Body);
                    break;
                case DataModelType.RetrieveConfigData:
                    response = await ProcessRetrieveConfigQueueModelAsync(message.Body, QueueRequestType.RetrieveConfiguration);
                    break;
                case DataModelType.RetrieveStatus:
                    response = await ProcessRetrieveConfigQueueModelAsync(message.Body, QueueRequestType.RetrieveDeviceStatus);
                    break;
                case DataModelType.SendConfigData:
                    response = await ProcessSendConfigQueueModelAsync(message.Body);
                    break;
                case DataModelType.ControlAction:
                    response = this.ProcessControlActionQueueModel(message.Body);
                    break;
                case DataModelType.GetCardProgrammerData:
                    response = GetCardProgrammerData(message.Body);
                    break;
                default: break;
            }
            return response;
        }

        private async Task<string?> ProcessPanelDataModelAsync(DataStoreMsg dataStoreMsg)
        {
            string response = string.Empty;
            // The release in the finally block frees the slot even when HandleDataRequest throws.
            // Without it, ten failed requests would block every later gated call.
            await _semaphoreSlim.WaitAsync();

            try
            {
                using (quadavanDbContext db = quadavanServiceDbContext.CreateDbContext())
                {
                    var panelDataManager = new PanelDataHandler(db);
                    response = await panelDataManager.HandleDataRequest(dataStoreMsg);
                }
            }
            finally
            {
                _semaphoreSlim.Release();
            }

            return response;
        }

        private string ProcessControlActionQueueModel(DataStoreMsg dataStoreMsg)
        {
            DeviceActionMsg deviceActionMsg = JsonSerializer.Deserialize<DeviceActionMsg>(dataStoreMsg.DataInfo);
            // A ControllerId of 0 or less queues nothing and returns "False". A positive id
            // returns "True", even when the row already existed and nothing was added.
            if (deviceActionMsg.ControllerId > 0)
            {
                // The row belongs to the panel uid built from the controller id with 0 in the
                // middle position, not to any individual device.
                string panelUid = UidHelper.BuildDeviceUid(DeviceType.Panel, 0, deviceActionMsg.ControllerId);
                using (quadavanDbContext db = quadavanServiceDbContext.CreateDbContext())
                {
                    string requestInfo = JsonSerializer.Serialize(deviceActionMsg);
                    // A row counts as a duplicate when the panel uid and the exact serialized JSON
                    // match. The request type is not compared here.
                    var firstRetrieveRequest = db.RequestQueues.FirstOrDefault(x => x.DeviceUid == panelUid && x.RequestInfo == requestInfo);
                    if (firstRetrieveRequest == null)
                    {
                        //add command only if it is not already in the queue
                        db.Add(new RequestQueue()
                        {
                            TenantId = _tenantId,
                            DeviceUid = panelUid,
                            RequestType = (short)QueueRequestType.ControlAction,
                            RequestInfo = JsonSerializer.Serialize(deviceActionMsg),
                        });
                        db.SaveChanges();
                    }
                }
                return true.ToString();
            }
            else
            {
                return false.ToString();
            }
        }

        private async Task<string?> ProcessSendConfigQueueModelAsync(DataStoreMsg dataStoreMsg)
        {
            //request_info is IpcMsg object
            //example:  { "Header":{"MessageType":5,"AgentId":"","AgentName":"","RequestParameter":"","Reserved":0},
            //      "Body":{"TenantId":1,"DataInfo":
            //"{\"TenantId\":1,\"DeviceUid\":\"3_5_1\",\"SendAllSettings\":true,\"IncludePrivateValues\":false,\"ConfigData\":[{\"Name\":\"ReaderLed\",\"Value\":\"1\",
            //\"Type\":\"int\"},{\"Name\":\"ReaderBeep\",\"Value\":\"1\",\"Type\":\"int\"}],\"ControlCommands\":[],\"ChangeIdentity\":false,\"ConfigDataString\":null}",
            //      "Model":3}}

            //message here is the ipc3 message which needs to parsed ones more to obtain actual request data

            SendConfigMsg message = JsonSerializer.Deserialize<SendConfigMsg>(dataStoreMsg.DataInfo);
            // The target may be any device under a controller. Its controller id selects the panel
            // queue, so configuration for a device with uid "3_5_1" lands on that controller's
            // panel uid.
            var controllerId = UidHelper.GetControllerId(message.DeviceUid);
            if (controllerId > 0)
            {
                string panelUid = UidHelper.BuildDeviceUid(DeviceType.Panel, 0, controllerId);
                // The type of the target device, not of the panel, chooses the queue type: PanelV8
                // gives SendConfigurationV8, and any other type gives SendConfiguration.
                var deviceType = UidHelper.GetDeviceType(message.DeviceUid);
                await _semaphoreSlim.WaitAsync();
                try
                {
                    using (quadavanDbContext db = quadavanServiceDbContext.CreateDbContext())
                    {
                        // One serialization is used for both the duplicate check and the stored
                        // RequestInfo, so a resend of the same message matches the earlier row.
                        string requestInfo = JsonSerializer.Serialize(message);
                        var firstRetrieveRequest = db.RequestQueues.FirstOrDefault(x => x.DeviceUid == panelUid && x.RequestInfo == requestInfo);
                        if (firstRetrieveRequest == null)
                        {
                            //add config only if it is not already in the queue
                            db.Add(new RequestQueue()
                            {
                                TenantId = _tenantId,
                                DeviceUid = panelUid,
                                RequestType = deviceType == DeviceType.PanelV8 ? (short)QueueRequestType.SendConfigurationV8 : (short)QueueRequestType.SendConfiguration,
                                RequestInfo = requestInfo
                            });
                            db.SaveChanges();
                        }
                    }
                }
                finally
                {
                    _semaphoreSlim.Release();
                }
                return true.ToString();
            }
            else
            {
                return false.ToString();
            }
        }

        /// <summary>
        /// Serves both RetrieveConfiguration and RetrieveDeviceStatus; the caller's
        /// queueRequestType is what tells them apart.
        /// </summary>
        private async Task<string?> ProcessRetrieveConfigQueueModelAsync(DataStoreMsg dataStoreMsg, QueueRequestType queueRequestType)
        {
            RetrieveDeviceMsg retrieveDeviceMsg = JsonSerializer.Deserialize<RetrieveDeviceMsg>(dataStoreMsg.DataInfo);
            // The controller id is checked before waiting on the semaphore, so invalid requests
            // return "False" without taking a slot.
            if (UidHelper.GetControllerId(retrieveDeviceMsg.StartUid) > 0)
            {
                await _semaphoreSlim.WaitAsync();
                try
                {
                    this.AddRetrieveRequestToDb(queueRequestType, retrieveDeviceMsg);
                }
                finally
                {
                    _semaphoreSlim.Release();
                }
                return true.ToString();
            }
            else
            {
                return false.ToString();
            }
        }

        private void AddRetrieveRequestToDb(QueueRequestType queueRequestType, RetrieveDeviceMsg retrieveDeviceMsg)
        {
            using (quadavanDbContext db = quadavanServiceDbContext.CreateDbContext())
            {
                var controllerId = UidHelper.GetControllerId(retrieveDeviceMsg.StartUid);
                string panelUid = UidHelper.BuildDeviceUid(DeviceType.Panel, 0, controllerId);
                string requestInfo = JsonSerializer.Serialize(retrieveDeviceMsg);
                // Unlike the send and control paths, this match also includes RequestType. The
                // same message queued once as configuration and once as status therefore gives two
                // rows.
                var firstRetrieveRequest = db.RequestQueues.FirstOrDefault(x => x.DeviceUid == panelUid && x.RequestType == (short)queueRequestType && x.RequestInfo == requestInfo);
                if (firstRetrieveRequest == null && controllerId > 0)
                {
                    //if not already exist
                    db.Add(new RequestQueue()
                    {
                        TenantId = _tenantId,
                        DeviceUid = panelUid,
                        RequestType = (short)queueRequestType,
                        RequestInfo = requestInfo
                    });
                    db.SaveChanges();
                }
            }
        }

        /// <summary>
        /// DataInfo is read as a tenant id. "5" selects only tenant 5's row, and "-1" selects every
        /// tenant's row. Text that does not parse leaves tenantId null.
        /// </summary>
        private string? GetLicenseData(DataStoreMsg dataStoreMsg)
        {
            int? tenantId = null;
            if (Int32.TryParse(dataStoreMsg.DataInfo, out var tenantIdInt))
            {
                tenantId = tenantIdInt;
            }
            using (quadavanDbContext db = quadavanServiceDbContext.CreateDbContext())
            {
                //get all licensed data for single tenant or all tenants 
                var controllerLicensedData = db.FeatureSettings.Where(p => p.Name == "Quadavan.MaxControllerLicensed" && (p.TenantId == tenantId || tenantId == -1)).Select(p => new { p.TenantId, p.Value }).ToList();
                // ToList returns a list, never null, so no match serializes as "[]". Rows
                // serialize as objects with TenantId and Value.
                if (controllerLicensedData != null)
                {
                    return JsonSerializer.Serialize(controllerLicensedData);
                }
            }
            return null;
        }
    }
}
