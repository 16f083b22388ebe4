/*
 * Sends one device's configuration, or a delete record for it, to a controller as
 * header-plus-length byte packets, and raises events that describe the send. SetParameterAsync
 * must run first. It stores the message, derives the controller id, opens the _dbContext that
 * later queries and the disabled check use, reads the model, tenant and version from the cache,
 * and raises the sending event. ExecuteCommandAsync then either loads config data and sends the
 * segments an override encodes, or builds a delete record. Every packet passes through
 * SendPacketToController, which repeats while the controller answers Busy and maps the reply to an
 * ErrorCode.
 */
using System.Linq.Expressions;
using System.Text;
using System.Text.Json;

using Microsoft.EntityFrameworkCore;

using quadavan.EntityFrameworkCore;
using quadavan.Entities;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Shared;

using Microsoft.Extensions.Logging;

namespace quadavan.Services.SendConfig
{
    class SendBaseConfig : ISendConfigCommand
    {
        protected readonly ILogger _logger = ServiceLogger.Instance.GetLogger();
        /// <summary>
        /// Holds the command being executed; SendRepeatConfig overwrites its DeviceUid for each uid
        /// it visits.
        /// </summary>
        protected SendConfigMsg _msg;
        protected int _controllerId;
        protected int? _tenantId;
        /// <summary>
        /// Stays TC1 when the controller has no cache entry or its cached model is null.
        /// </summary>
        protected PanelModel _nodeType;
        protected quadavanDbContext _dbContext;
        protected readonly ICommsConnection _commsConnection;
        /// <summary>
        /// Copied from the loaded config data before encoding starts, so EncodeConfigDataAsync
        /// overrides can read it.
        /// </summary>
        protected bool? _deviceEnabled;
        protected short? _deviceModel;
        /// <summary>
        /// Only set when the cached entry has a model, and otherwise left null.
        /// </summary>
        protected int? _versionNumber;

        protected int ConfigSubType { get; set; }

        public SendBaseConfig(ICommsConnection commsConnection)
        {
            _commsConnection = commsConnection;
            ConfigSubType = 0;
        }

        public async Task SetParameterAsync(SendConfigMsg msg)
        {
            _msg = msg;
            // The cache key is built from the controller id with parent 0, so model and tenant
            // come from the controller, not from the target device.
            _controllerId = UidHelper.GetControllerId(_msg.DeviceUid);
            _nodeType = PanelModel.TC1;
            _dbContext = quadavanServiceDbContext.CreateDbContext();
            var controllerUid = UidHelper.BuildDeviceUid(DeviceType.Controller, 0, _controllerId);
            CachedInfo cachedInfo = CachedManager.Instance.GetDbDeviceInfo(controllerUid);
            if (cachedInfo != null)
            {
                _tenantId = cachedInfo.TenantId;
                if (cachedInfo.Model != null)
                {
                    _nodeType = (PanelModel)cachedInfo.Model;
                    _versionNumber = cachedInfo.VersionNumber;
                }
            }
            // The sending event is raised before any packet leaves.
            await RaiseSendingEventAsync();
        }

        protected virtual Task RaiseSendingEventAsync(string reason = null)
        {
            var controllerUid = UidHelper.BuildDeviceUid(DeviceType.Controller, 0, _controllerId);
            var deviceType = UidHelper.GetDeviceType(_msg.DeviceUid);
            EventCosInfo eventCosInfo = new EventCosInfo();
            eventCosInfo.DeviceUid = controllerUid;
            // Load commands report SendedAccessGroupConfig and every other command reports
            // SendedDeviceConfig.
            eventCosInfo.EventCode = _msg.ConfigCommand == ConfigCommand.Load ? EventCode.SendedAccessGroupConfig : EventCode.SendedDeviceConfig;
            eventCosInfo.ControllerId = _controllerId;
            eventCosInfo.EventInfoData = new EventInfoData();
            // With no reason given, the device type name is used, and for access group types the
            // group name is appended, e.g. "UnifiedAccessGroup Lobby"; a missing name leaves a
            // trailing space.
            if (reason == null)
            {
                reason = $"{deviceType}";
                if (deviceType == DeviceType.ControllerAccessGroup || deviceType == DeviceType.UnifiedAccessGroup)
                {
                    reason += $" {GetDeviceName(_msg.DeviceUid)}";
                }               
            }

            AddSendEventControllerInfo(eventCosInfo);
            eventCosInfo.EventInfoData.OtherInfo = reason;
            return EventServiceClient.RaiseEventAsync(eventCosInfo);
        }

        protected virtual void AddSendEventControllerInfo(EventCosInfo eventCosInfo)
        {
            // A device number of 0 leaves ControllerInfo unset. Example: parent 3 and device 12
            // give " 3.[12]", while parent 0 or 16 gives " [12]".
            int deviceId = UidHelper.GetDeviceNumber(_msg.DeviceUid);
            if (deviceId > 0)
            {
                int parentId = UidHelper.GetParentNumber(_msg.DeviceUid);
                eventCosInfo.EventInfoData.ControllerInfo = (parentId > 0 && parentId != 16) ? $" {parentId}.[{deviceId}]" : $" [{deviceId}]";
            }
        }

        private bool IsAllConfigDevice(DeviceType deviceType)
        {
            return deviceType == DeviceType.Controller || deviceType == DeviceType.All;
        }

        private string GetDeviceName(string deviceUid)
        {
            // Opens a short-lived context of its own, disposed by the using block, instead of
            // _dbContext. Only the two access group types resolve a name; an empty uid or any
            // other type returns null.
            if (!string.IsNullOrEmpty(deviceUid))
            {
                var deviceType = UidHelper.GetDeviceType(deviceUid);
                var deviceId = UidHelper.GetDeviceNumber(deviceUid);
                using (var dbc = quadavanServiceDbContext.CreateDbContext())
                {
                    if (deviceType == DeviceType.UnifiedAccessGroup)
                    {
                        return dbc.UnifiedAccessGroups.Where(g => g.Id == deviceId).Select(g => g.Name).FirstOrDefault();
                    }
                    else if (deviceType == DeviceType.ControllerAccessGroup)
                    {
                        return dbc.ControllerAccessGroups.Where(g => g.Id == deviceId).Select(g => g.Name).FirstOrDefault();
                    }
                }
            }
            return null;
        }

        protected virtual async Task<ErrorCode> SendEntityNameAsync(string deviceUid, string name)
        {
            ErrorCode errorCode = ErrorCode.Success;
            // NAC models and device types with no entity-name header return Success without
            // sending anything.
            if (TcUtility.IsNACModel(_nodeType))
            {
                return errorCode;
            }
            var header = TecomProtocol.GetEntityNameHeader(UidHelper.GetDeviceType(deviceUid));
            if (header == TecomProtocol.Header.None)
            {
                return errorCode;
            }
            List<byte> reqPacket = new List<byte>();
            var address = UidHelper.GetDeviceNumber(deviceUid);
            reqPacket.Add((byte)header);
            // Address 0 sends only the header byte. Otherwise the address goes low byte first, so
            // 300 becomes 0x2C then 0x01, followed by a name length and the name bytes.
            if (address > 0)
            {
                reqPacket.Add((byte)address);
                reqPacket.Add((byte)(address >> 8));
                if (!string.IsNullOrEmpty(name))
                {
                    var str = TcUtility.FilterTextString(name);
                    // After filtering, the name is cut to at most 30 characters, and the length
                    // byte holds that character count.
                    var subStr = (str.Length <= 30) ? str : str.Substring(0, 30);
                    reqPacket.Add((byte)subStr.Length);
                    reqPacket.AddRange(Encoding.UTF8.GetBytes(subStr));
                }
                else
                {
                    // entity name is not mandatory for recording
                    reqPacket.Add(0);
                }
            }
            // The request is wrapped in a Chain packet whose second byte is the request length.
            // Example: address 5 with name "Door" gives 1 + 2 + 1 + 4 = 8.
            List<byte> packet = new List<byte>();
            packet.Add((byte)TecomProtocol.Header.Chain);
            packet.Add((byte)reqPacket.Count);
            packet.AddRange(reqPacket);
            errorCode = await SendPacketToController(packet);
            return errorCode;
        }

        /// <summary>
        /// The base returns a completed task holding null, so ProcessConfigDataAsync sends nothing
        /// and reports Success unless an override encodes segments.
        /// </summary>
        protected virtual Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
        {
            var source = new TaskCompletionSource<IList<byte[]>>();
            source.SetResult(null);
            return source.Task;
        }

        protected async Task<ErrorCode> ProcessConfigDataAsync(string configData)
        {
            // Segments are sent in order and null ones are skipped. The loop stops at the first
            // code that CheckErrorCodeAndContinue rejects, and the last code is returned, so an
            // empty list gives Success.
            var segments = await EncodeConfigDataAsync(configData);
            ErrorCode errorCode = ErrorCode.Success;
            if (segments != null)
            {
                foreach (var segment in segments)
                {
                    if (segment != null)
                    {
                        errorCode = await SendPacketToController(segment.ToList());
                        if (!errorCode.CheckErrorCodeAndContinue())
                        {
                            break;
                        }
                    }
                }
            }
            return errorCode;
        }

        protected async Task<ErrorCode> SendDeviceConfigAsync(string deviceUid)
        {
            // When no config data is found, nothing is sent and Success is returned.
            QueryConfigData queryData = LoadConfigData(deviceUid);
            {
                if (queryData != null)
                {
                    _deviceEnabled = queryData.Enabled;
                    _deviceModel = queryData.Model;
                    try
                    {
                        var errorCode = await ProcessConfigDataAsync(queryData.ConfigData);
                        var deviceType = UidHelper.GetDeviceType(deviceUid);
                        // The entity name follows only after a successful config send to a
                        // non-controller device, and its own result is ignored.
                        if (errorCode == ErrorCode.Success && deviceType != DeviceType.Controller)
                        {
                            await SendEntityNameAsync(deviceUid, queryData.Name);
                        }                       
                        return errorCode;
                    }
                    catch (JsonException ex)
                    {
                        _logger.LogError("Failed to parse config data " + queryData.ConfigData + ":" + ex.Message);
                        return ErrorCode.DataError;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError("Failed to send config data " + queryData.ConfigData + ":" + ex.Message);
                        return ErrorCode.FailedSendToController;
                    }
                }
            }
            return ErrorCode.Success;
        }

        public virtual async Task<ErrorCode> ExecuteCommandAsync()
        {
            ErrorCode errorCode = ErrorCode.Success;
            // Any command other than Load is treated as a delete.
            if (_msg.ConfigCommand == ConfigCommand.Load)
            {
                errorCode = await SendDeviceConfigAsync(_msg.DeviceUid);
            }
            else
            {
                // The delete result is returned to the caller.
                errorCode = await SendDeleteConfig(_msg.DeviceUid);
            }
            return errorCode;
        }

        /// <summary>
        /// Number of device-number bytes written into a delete record; the base uses one.
        /// </summary>
        protected virtual int GetRecordLength()
        {
            return 1;
        }

        protected virtual async Task<ErrorCode> SendDeleteConfig(string deviceUid)
        {
            ErrorCode errorCode = ErrorCode.Success;
            DeviceType deviceType = UidHelper.GetDeviceType(deviceUid);
            var header = TecomProtocol.GetConfigHeader(deviceType);
            if (header != TecomProtocol.Header.None)
            {
                List<byte> packet = new List<byte>();
                packet.Add((byte)header);
                // Example: record length 2 and device 300 give header, 2, 0x2C, 0x01. With the
                // base length of 1, only the low byte is sent.
                var recordLen = GetRecordLength();
                packet.Add((byte)recordLen);
                int devNum = UidHelper.GetDeviceNumber(deviceUid);
                for (int i = 0; i < recordLen; i++)
                {
                    packet.Add((byte)devNum);
                    devNum >>= 8;
                }
                errorCode = await SendPacketToController(packet);
            }

            // Runs even when no delete packet was sent. It clears the name of _msg.DeviceUid with
            // an empty string, which becomes length byte 0, and its result is ignored.
            if (deviceType != DeviceType.Controller)
            {
                await SendEntityNameAsync(_msg.DeviceUid, string.Empty);
            }
            return errorCode;
        }

        /// <summary>
        /// Milliseconds to wait before each resend while the controller answers Busy.
        /// </summary>
        protected virtual int GetBusyDelayTime()
        {
            return 2000;
        }

        /// <summary>
        /// Builds the same reason and ControllerInfo text as the sending event, but with the
        /// DownloadCommandFailed code.
        /// </summary>
        protected virtual Task RaiseCommandFailedEventAsync()
        {
            var controllerUid = UidHelper.BuildDeviceUid(DeviceType.Controller, 0, _controllerId);
            EventCosInfo eventCosInfo = new EventCosInfo();
            eventCosInfo.DeviceUid = controllerUid;
            eventCosInfo.EventCode = EventCode.DownloadCommandFailed;
            eventCosInfo.ControllerId = _controllerId;
            eventCosInfo.EventInfoData = new EventInfoData();
            var deviceType = UidHelper.GetDeviceType(_msg.DeviceUid);
            var reason = $"{deviceType}";
            if (deviceType == DeviceType.ControllerAccessGroup || deviceType == DeviceType.UnifiedAccessGroup)
            {
                reason += $" {GetDeviceName(_msg.DeviceUid)}";
            }
            eventCosInfo.EventInfoData.OtherInfo = reason;
            var deviceNumber = UidHelper.GetDeviceNumber(_msg.DeviceUid);
            if (deviceNumber > 0)
            {
                int parentId = UidHelper.GetParentNumber(_msg.DeviceUid);
                eventCosInfo.EventInfoData.ControllerInfo = (parentId > 0 && parentId != 16) ? $" {parentId}.[{deviceNumber}]" : $" [{deviceNumber}]";
            }
            return EventServiceClient.RaiseEventAsync(eventCosInfo);
        }

        protected ErrorCode ConvertResponseToErrorCode(byte[] response)
        {
            // A null response, which also comes back for a disabled controller, is reported as
            // TimeoutError.
            if (response != null)
            {
                switch (TecomProtocol.GetResponseCode(response))
                {
                    case ResponseCode.Ack:
                    case ResponseCode.AckMore:
                        return ErrorCode.Success;
                    case ResponseCode.Nak_DataErr:
                        return ErrorCode.DataError;
                    default:
                        return ErrorCode.FailedSendToController;
                }
            }
            return ErrorCode.TimeoutError;
        }

        protected virtual async Task<byte[]> SendToController(IList<byte> packet)
        {
            // A disabled controller returns null at once, and that later maps to TimeoutError.
            if (PanelService.IsControllerDisabled(_dbContext, _commsConnection.ControllerId))
            {
                return null;
            }
            bool busy = false;
            byte[] response;
            // The same packet is resent for as long as the reply is Busy, with the delay applied
            // only before a resend and no retry limit. A null reply ends the loop.
            do
            {
                if (busy)
                {
                    await Task.Delay(GetBusyDelayTime());
                }
                response = await _commsConnection.SendPacketAsync(packet.ToArray());
                busy = response != null && TecomProtocol.GetResponseCode(response) == ResponseCode.Busy;
                if (response != null)
                {
                    // A Nak_BadPingAck reply raises the command-failed event but is still
                    // returned, so the caller maps it to FailedSendToController.
                    if (TecomProtocol.GetResponseCode(response) == ResponseCode.Nak_BadPingAck)
                    {
                        await RaiseCommandFailedEventAsync();
                    }
                }
            }
            while (busy);
            return response;
        }

        /// <summary>
        /// Prefixes the payload with the header and a single count byte before sending.
        /// </summary>
        protected Task<ErrorCode> SendPayload(TecomProtocol.Header header, List<byte> payload)
        {
            List<byte> packet = new List<byte>();
            packet.Add((byte)header);
            packet.Add((byte)payload.Count);
            packet.AddRange(payload);
            return SendPacketToController(packet);
        }

        protected async Task<ErrorCode> SendPacketToController(List<byte> packet)
        {
            var response = await SendToController(packet);
            return ConvertResponseToErrorCode(response);
        }

        protected TecomProtocol.SubHeader GetConfigSubType()
        {
            // Joins devices with their configs on device id and takes the first match for the
            // current uid. No match gives 0, which is cast through byte to a SubHeader.
            return (TecomProtocol.SubHeader)(byte)(_dbContext.Devices.Join(_dbContext.DeviceConfigs,
                    dev => dev.Id,
                    cfg => cfg.DeviceId,
                    (dev, cfg) => new { dev, cfg })
                .Where(h => h.dev.DeviceUid == _msg.DeviceUid)
                .Select(h => new { SubType = h.cfg.SubType })
                .FirstOrDefault()?.SubType ?? 0);
        }

        protected virtual string GetDeviceName()
        {
            // Deleted or missing devices give an empty string, whereas the uid-based overload
            // returns null.
            var device = _dbContext.Devices.FirstOrDefault(d => d.DeviceUid == _msg.DeviceUid && !d.IsDeleted);
            if (device == null)
            {
                return string.Empty;
            }
            return device.Name;
        }

        public virtual async Task<ErrorCode> SendRepeatConfig(List<string> uids)
        {
            List<byte> repeatPayload = new List<byte>();
            int eachPacketSize = 0;
            // Payloads are packed into batches kept under 120 bytes. Example: with 50-byte
            // payloads, the first two make 100; the third would reach 150, so those 100 are sent
            // and a new batch starts with the third. Uids without config data are skipped.
            foreach (var uid in uids)
            {
                // Changes the shared message, so after the loop _msg refers to the last uid, and
                // later events or name lookups use that uid.
                _msg.DeviceUid = uid;
                QueryConfigData queryData = LoadConfigData(_msg.DeviceUid);
                if (queryData != null)
                {
                    List<byte> eachPacket = GetRepeatConfigPayload(queryData.ConfigData);
                    if (eachPacket != null)
                    {
                        eachPacketSize = eachPacket.Count;
                        if (repeatPayload.Count + eachPacketSize < 120)
                        {
                            repeatPayload.AddRange(eachPacket);
                        }
                        else
                        {
                            // Passes the size of the payload that just arrived, not the size of
                            // the batch, and ignores the send result.
                            await SendRepeatConfigToController(repeatPayload, eachPacketSize);
                            repeatPayload.Clear();
                            repeatPayload.AddRange(eachPacket);
                        }
                    }
                    else
                    {
                        // Returns at once and drops any batch not yet sent. With the base
                        // GetRepeatConfigPayload, which returns null, this happens at the first
                        // uid that has data.
                        return ErrorCode.DatabaseError;
                    }
                }
            }

            if (repeatPayload.Count > 0)
            {
                await SendRepeatConfigToController(repeatPayload, eachPacketSize);
            }
            return ErrorCode.Success;
        }



        protected virtual List<byte> GetRepeatConfigPayload(string configData)
        {
            return null;
        }

        protected virtual Task SendRepeatConfigToController(List<byte> repeatPayload, int eachPacketSize)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Does not send to the controller itself. It posts a new SendConfigMsg through
        /// PanelCommsServiceClient, and device types the model does not support return an empty
        /// string without any request.
        /// </summary>
        protected virtual Task<string> SendConfigAsync(string deviceUid, ConfigCommand configCommand = ConfigCommand.Load, int options = 0)
        {
            DeviceType deviceType = UidHelper.GetDeviceType(deviceUid);
            if (TcUtility.IsSupportedConfig(_nodeType, deviceType))
            {
                var msg = new SendConfigMsg
                {
                    ConfigCommand = configCommand,
                    DeviceUid = deviceUid,
                    Options = options
                };
                return PanelCommsServiceClient.SendConfigRequestAsync(msg);
            }
            return Task.FromResult(string.Empty);
        }

        protected virtual async Task SendConfigAsync(DeviceType deviceType)
        {
            // Selects this controller's non-deleted children of the given type in address order
            // and lists them before looping. Each one is requested in turn, one at a time, and the
            // results are discarded.
            var deviceUids = _dbContext.Devices.Where(dev => dev.ParentId == _controllerId && dev.Type == deviceType && !dev.IsDeleted).OrderBy(dev => dev.Address).Select(dev => dev.DeviceUid);
            var uids = deviceUids.ToList();
            foreach (var uid in uids)
            {
                await SendConfigAsync(uid);
            }
        }
    }
}
