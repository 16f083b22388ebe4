/*
 * Sends a device's stored configuration, or a delete command for it, to its controller as binary
 * protocol packets. SetParameterAsync must run first: it stores the message, derives the
 * controller id, opens the database context, reads the controller's cached model and tenant, and
 * raises a "config sending" event. ExecuteCommandAsync then either encodes the stored config and
 * sends its packets plus the entity name, or sends a delete packet and clears the name. Every
 * packet goes through SendPacketToController and SendToController, which skip disabled
 * controllers, resend while the controller answers Busy, and turn the reply into an ErrorCode.
 * Virtual hooks let derived classes supply the encoding, record length, repeat-config batching and
 * delay.
 */
using Microsoft.Extensions.Logging;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using quadavan.Entities;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.SendConfig
{
    internal partial class SendBaseConfig : ISendConfigCommand
    {
        protected readonly ILogger _logger = ServiceLogger.Instance.GetLogger();
        /// <summary>
        /// Set by SetParameterAsync; until then it is null and every member that reads it
        /// (ExecuteCommandAsync, the event methods, SendToController) cannot run.
        /// </summary>
        protected SendConfigMsg _msg;
        protected int _controllerId;
        protected int? _tenantId;
        protected PanelModel _nodeType;
        protected quadavanDbContext _dbContext;
        protected readonly ICommsConnection _commsConnection;
        /// <summary>
        /// Set to 0 by the constructor; nothing in this class changes it afterwards.
        /// </summary>
        protected int ConfigSubType { get; set; }
        /// <summary>
        /// Filled from the loaded config row in SendDeviceConfigAsync before encoding starts, so an
        /// EncodeConfigDataAsync override can read these two values.
        /// </summary>
        protected bool? _deviceEnabled;
        protected short? _deviceModel;
        protected int? _versionNumber;

        public SendBaseConfig(ICommsConnection commsConnection)
        {
            _commsConnection = commsConnection;
            ConfigSubType = 0;
        }

        /// <summary>
        /// Initialises all per-command state and must be awaited before ExecuteCommandAsync; it
        /// ends by raising the sending event with the default reason.
        /// </summary>
        public async Task SetParameterAsync(SendConfigMsg msg)
        {
            _msg = msg;
            _controllerId = msg.DeviceUid.GetControllerId();
            // NxtDisplay is the fallback model when the controller is not cached or its cached
            // Model is null.
            _nodeType = PanelModel.NxtDisplay;
            // This context is kept for the whole command and is shared by SendToController,
            // GetConfigSubType, GetDeviceName() and SendConfigAsync(DeviceType).
            _dbContext = quadavanServiceDbContext.CreateDbContext();

            string controllerUid = UidHelper.BuildDeviceUid(DeviceType.device_controller, 0, _controllerId);
            CachedInfo? cachedInfo = CachedManager.Instance.GetDbDeviceInfo(controllerUid);
            if (cachedInfo != null)
            {
                _tenantId = cachedInfo.TenantId;
                // The tenant is taken from any cache hit, but the model and version number are
                // taken only together and only when Model is set.
                if (cachedInfo.Model != null)
                {
                    _nodeType = (PanelModel)(short)cachedInfo.Model;
                    _versionNumber = cachedInfo.VersionNumber;
                }
            }
            await RaiseSendingEventAsync();
        }

        /// <summary>
        /// Picks EV_CONFIG_DATA_GET for a Get command and EV_CONFIG_DATA_SEND for anything else.
        /// With no reason given, the reason is the device type's name, with the group name appended
        /// for access groups.
        /// </summary>
        protected virtual async Task RaiseSendingEventAsync(string? reason = null)
        {
            string controllerDeviceUid = UidHelper.BuildDeviceUid(DeviceType.device_controller, 0, _controllerId);
            EventCosInfo cosInfo = new()
            {
                DeviceUid = controllerDeviceUid,
                EventCode = _msg.ConfigCommand == ConfigCommand.Get ? EventCode.EV_CONFIG_DATA_GET : EventCode.EV_CONFIG_DATA_SEND,
                ControllerId = _controllerId,
                EventInfoData = new EventInfoData()
            };
            DeviceType deviceType = _msg.DeviceUid.GetDeviceType();
            if (reason == null)
            {
                reason = $"{deviceType}";
                if (deviceType == DeviceType.device_accessGroupV3 || deviceType == DeviceType.device_accessGroup)
                {
                    // The lookup can return null, in which case only a trailing space follows the
                    // type name.
                    reason += " " + GetDeviceName(_msg.DeviceUid);
                }
            }

            AddSendEventControllerInfo(cosInfo);
            cosInfo.EventInfoData.OtherInfo = reason;
            await EventServiceClient.RaiseEventAsync(cosInfo, 90, 0);
        }

        /// <summary>
        /// Writes nothing unless the device number is positive. Parent 3 with device 12 gives "
        /// 3.[12]"; a parent of 0 or 16 with device 12 gives " [12]".
        /// </summary>
        protected virtual void AddSendEventControllerInfo(EventCosInfo eventCosInfo)
        {
            int deviceId = UidHelper.GetDeviceNumber(_msg.DeviceUid);
            if (deviceId > 0)
            {
                int ioBoardId = UidHelper.GetParentNumber(_msg.DeviceUid);
                if (ioBoardId > 0 && ioBoardId != 16)
                {
                    eventCosInfo.EventInfoData.ControllerInfo = $" {ioBoardId}.[{deviceId}]";
                }
                else
                {
                    eventCosInfo.EventInfoData.ControllerInfo = $" [{deviceId}]";
                }
            }
        }

        private bool IsAllConfigDevice(DeviceType deviceType)
        {
            return (int)deviceType == (int)DeviceType.device_all
                || deviceType == DeviceType.device_accessGroupAll;
        }

        /// <summary>
        /// Opens its own short-lived context, apart from _dbContext, and returns null for an empty
        /// uid, for any type other than the two access-group types, or when no row matches.
        /// </summary>
        private string? GetDeviceName(string deviceUid)
        {
            if (!string.IsNullOrEmpty(deviceUid))
            {
                DeviceType deviceType = deviceUid.GetDeviceType();
                int deviceId = UidHelper.GetDeviceNumber(deviceUid);

                using var db = quadavanServiceDbContext.CreateDbContext();
                if (deviceType == DeviceType.device_accessGroupV3)
                {
                    return db.UnifiedAccessGroups.Where(g => g.Id == deviceId).Select(g => g.Name).FirstOrDefault();
                }
                else if (deviceType == DeviceType.device_accessGroup)
                {
                    return db.ControllerAccessGroups.Where(g => g.Id == deviceId).Select(g => g.Name).FirstOrDefault();
                }
            }

            return null;
        }
        /// <summary>
        /// Builds the inner name record: header, device id as two bytes low first, then a length
        /// byte and the name bytes. A null name (delete) sends only the header and id, an empty
        /// name sends length 0, and a device number of 0 sends the header alone. NAC models and
        /// types without a name header return Success without sending anything.
        /// </summary>
        private async Task<ErrorCode> SendEntityNamePacketAsync(string deviceUid, string? name)
        {
            if (_nodeType.IsNACModel())
            {
                return ErrorCode.Success;
            }

            GalbevexProtocol.Header nameHeader = GalbevexProtocol.GetEntityNameHeader(deviceUid.GetDeviceType());
            if (nameHeader == GalbevexProtocol.Header.Header_0_Default)
            {
                return ErrorCode.Success;
            }

            List<byte> namePacket = new();
            int deviceId = UidHelper.GetDeviceNumber(deviceUid);
            namePacket.Add((byte)nameHeader);
            if (deviceId > 0)
            {
                namePacket.Add((byte)deviceId);
                namePacket.Add((byte)(deviceId >> 8));
                if (name != null)
                {
                    if (name.Length == 0)
                    {
                        namePacket.Add(0);
                    }
                    else
                    {
                        string filteredName = TcUtility.FilterTextString(name);
                        // The filtered name is cut to at most 30 characters before encoding.
                        string truncatedName = ((filteredName.Length <= 30) ? filteredName : filteredName.Substring(0, 30));
                        namePacket.Add((byte)truncatedName.Length);
                        namePacket.AddRange(Encoding.UTF8.GetBytes(truncatedName));
                    }
                }
            }

            // Wraps the record in an outer packet of 152 and the record length. Device 300 named
            // "Gate A" gives the record [header, 0x2C, 0x01, 6, six name bytes], 10 bytes long,
            // sent as [152, 10, ...].
            List<byte> packet = new()
            {
                152,
                (byte)namePacket.Count
            };
            packet.AddRange(namePacket);

            return await SendPacketToController(packet);
        }

        protected virtual Task<ErrorCode> SendEntityNameAsync(string deviceUid, string? name)
        {
            return SendEntityNamePacketAsync(deviceUid, name);
        }

        /// <summary>
        /// Passing null makes the record carry only the header and device id.
        /// </summary>
        protected virtual Task<ErrorCode> DeleteEntityNameAsync(string deviceUid)
        {
            return SendEntityNamePacketAsync(deviceUid, null);
        }

        /// <summary>
        /// The default encoding yields no packets, so ProcessConfigDataAsync sends nothing and
        /// reports Success.
        /// </summary>
        protected virtual Task<IList<byte[]>?> EncodeConfigDataAsync(string? configData)
        {
            TaskCompletionSource<IList<byte[]>?> taskCompletionSource = new();
            taskCompletionSource.SetResult(null);
            return taskCompletionSource.Task;
        }

        /// <summary>
        /// Sends the encoded packets in order and skips null entries. It stops at the first code
        /// that CheckErrorCodeAndContinue rejects and returns the last code it received.
        /// </summary>
        protected async Task<ErrorCode> ProcessConfigDataAsync(string? configData)
        {
            IList<byte[]>? packetsList = await EncodeConfigDataAsync(configData);
            ErrorCode erc = ErrorCode.Success;
            if (packetsList != null)
            {
                foreach (byte[]? packet in packetsList)
                {
                    if (packet != null)
                    {
                        erc = await SendPacketToController(packet.ToList());
                        if (!ErrorCodeHelper.CheckErrorCodeAndContinue(erc))
                        {
                            break;
                        }
                    }
                }
            }

            return erc;
        }

        /// <summary>
        /// No stored config yields Success; an exception while encoding or sending is logged and
        /// returns an error code.
        /// </summary>
        protected async Task<ErrorCode> SendDeviceConfigAsync(string deviceUid)
        {
            // When no stored config is found, nothing is sent and the method falls through to
            // Success.
            QueryConfigData? data = LoadConfigData(deviceUid);
            if (data != null)
            {
                _deviceEnabled = data.Enabled;
                _deviceModel = data.Model;
                try
                {
                    ErrorCode erc = await ProcessConfigDataAsync(data.ConfigData);
                    DeviceType deviceType = deviceUid.GetDeviceType();
                    // The name goes out only after the config succeeds and never for walk-through
                    // gates; the returned code reflects the config packets alone.
                    if (erc == ErrorCode.Success && deviceType != DeviceType.device_walkThruGate)
                    {
                        await SendEntityNameAsync(deviceUid, data.Name);
                    }
                    return erc;
                }
                catch (JsonException e)
                {
                    _logger.LogError("Failed to parse config data " + data.ConfigData + ":" + e.Message);
                    return ErrorCode.DeviceNotSupport_1006;
                }
                catch (Exception e2)
                {
                    _logger.LogError("Failed to send config data " + data.ConfigData + ":" + e2.Message);
                    return ErrorCode.ConnectionError_1000;
                }
            }

            return ErrorCode.Success;
        }

        /// <summary>
        /// Get sends the stored config; every other command deletes it and returns the delete
        /// result.
        /// </summary>
        public virtual async Task<ErrorCode> ExecuteCommandAsync()
        {
            ErrorCode erc = ErrorCode.Success;
            if (_msg.ConfigCommand == ConfigCommand.Get)
            {
                erc = await SendDeviceConfigAsync(_msg.DeviceUid);
            }
            else
            {
                erc = await SendDeleteConfig(_msg.DeviceUid);
            }

            return erc;
        }

        /// <summary>
        /// The number of device-id bytes, lowest byte first, that SendDeleteConfig places after the
        /// length byte.
        /// </summary>
        protected virtual int GetRecordLength()
        {
            return 1;
        }

        /// <summary>
        /// Builds [header, recordLength, id bytes low first]. With a record length of 2 and device
        /// 300 this gives [header, 2, 0x2C, 0x01]. Types without a config header send no delete
        /// packet and return Success.
        /// </summary>
        protected virtual async Task<ErrorCode> SendDeleteConfig(string deviceUid)
        {
            ErrorCode erc = ErrorCode.Success;
            DeviceType deviceType = deviceUid.GetDeviceType();
            GalbevexProtocol.Header header = GalbevexProtocol.GetConfigHeader(deviceType);
            if (header != GalbevexProtocol.Header.Header_0_Default)
            {
                List<byte> packet = new()
                {
                    (byte)header
                };
                int recordLength = GetRecordLength();
                packet.Add((byte)recordLength);

                int deviceId = UidHelper.GetDeviceNumber(deviceUid);
                for (int i = 0; i < recordLength; i++)
                {
                    packet.Add((byte)deviceId);
                    deviceId >>= 8;
                }

                erc = await SendPacketToController(packet);
            }
            // The name of the message's device is cleared even when no delete packet was sent, and
            // its result does not affect the returned code.
            if (deviceType != DeviceType.device_walkThruGate)
            {
                await DeleteEntityNameAsync(_msg.DeviceUid);
            }

            return erc;
        }

        /// <summary>
        /// Milliseconds SendToController waits before resending after a Busy reply.
        /// </summary>
        protected virtual int GetBusyDelayTime()
        {
            return 2000;
        }

        /// <summary>
        /// Raises EV_CONFIG_DATA_CMD_FAIL with the same reason and board/device text rules as the
        /// sending event, except that no custom reason can be passed in.
        /// </summary>
        protected virtual async Task RaiseCommandFailedEventAsync()
        {
            string controllerDeviceUid = UidHelper.BuildDeviceUid(DeviceType.device_controller, 0, _controllerId);
            EventCosInfo cosInfo = new()
            {
                DeviceUid = controllerDeviceUid,
                EventCode = EventCode.EV_CONFIG_DATA_CMD_FAIL,
                ControllerId = _controllerId,
                EventInfoData = new EventInfoData()
            };
            DeviceType deviceType = _msg.DeviceUid.GetDeviceType();
            string reason = $"{deviceType}";
            if (deviceType == DeviceType.device_accessGroupV3 || deviceType == DeviceType.device_accessGroup)
            {
                reason += " " + GetDeviceName(_msg.DeviceUid);
            }

            cosInfo.EventInfoData.OtherInfo = reason;

            int deviceId = UidHelper.GetDeviceNumber(_msg.DeviceUid);
            if (deviceId > 0)
            {
                int ioBoardId = UidHelper.GetParentNumber(_msg.DeviceUid);
                if (ioBoardId > 0 && ioBoardId != 16)
                {
                    cosInfo.EventInfoData.ControllerInfo = $" {ioBoardId}.[{deviceId}]";
                }
                else
                {
                    cosInfo.EventInfoData.ControllerInfo = $" [{deviceId}]";
                }
            }
            await EventServiceClient.RaiseEventAsync(cosInfo, 90, 0);
        }

        /// <summary>
        /// A null response, meaning no reply or a disabled controller, maps to
        /// ConnectionError_1000. Success and Acknowledged both count as success, and any other
        /// code, including Fail and Busy, maps to InvalidControllerResp_1001.
        /// </summary>
        protected ErrorCode ConvertResponseToErrorCode(byte[]? response)
        {
            if (response != null)
            {
                return GalbevexProtocol.GetResponseCode(response) switch
                {
                    ResponseCode.Success or ResponseCode.Acknowledged => ErrorCode.Success,
                    ResponseCode.StorageFull => ErrorCode.DeviceStorageFull_1002,
                    _ => ErrorCode.InvalidControllerResp_1001,
                };
            }
            return ErrorCode.ConnectionError_1000;
        }

        protected virtual async Task<byte[]?> SendToController(IList<byte> packet)
        {
            // This checks the connection's own ControllerId, not _controllerId, and returns null
            // without sending anything.
            if (PanelService.IsControllerDisabled(_dbContext, _commsConnection.ControllerId))
            {
                return null;
            }

            byte[]? response;
            bool busy = false;
            // Resends the same packet after GetBusyDelayTime for as long as the reply is Busy. The
            // first attempt is sent with no delay.
            do
            {
                if (busy)
                {
                    await Task.Delay(GetBusyDelayTime());
                }
                response = await _commsConnection.SendPacketAsync(packet.ToArray());
                busy = response != null && GalbevexProtocol.GetResponseCode(response) == ResponseCode.Busy;
                if (response != null)
                {
                    // A Fail reply raises the failure event, but the response is still returned
                    // and converted by the caller.
                    if (GalbevexProtocol.GetResponseCode(response) == ResponseCode.Fail)
                    {
                        await RaiseCommandFailedEventAsync();
                    }
                }

            } while (busy);

            return response;
        }

        /// <summary>
        /// Prefixes the payload with the header and its byte count. The count is cast to byte, so
        /// only its low 8 bits are kept.
        /// </summary>
        protected Task<ErrorCode> SendPayload(GalbevexProtocol.Header header, List<byte> payload)
        {
            List<byte> payload2 = new()
            {
                (byte)header,
                (byte)payload.Count
            };
            payload2.AddRange(payload);
            return SendPacketToController(payload2);
        }

        protected async Task<ErrorCode> SendPacketToController(List<byte> packet)
        {
            var response = await SendToController(packet);
            return ConvertResponseToErrorCode(response);
        }

        /// <summary>
        /// The SubType of the config row of the current DeviceUid, cast to a byte before becoming a
        /// SubHeader; a device with no config row or no SubType gives 0.
        /// </summary>
        protected GalbevexProtocol.SubHeader GetConfigSubType()
        {
            return (GalbevexProtocol.SubHeader)(byte)((from dev in _dbContext.Devices
                                             join cfg in _dbContext.DeviceConfigs on dev.Id equals cfg.DeviceId
                                             where dev.DeviceUid == _msg.DeviceUid
                                             select new
                                             {
                                                 SubType = cfg.SubType
                                             }).FirstOrDefault()?.SubType ?? 0);
        }

        /// <summary>
        /// Skips soft-deleted rows and returns an empty string when no device matches, unlike the
        /// overload taking a uid, which returns null.
        /// </summary>
        protected virtual string? GetDeviceName()
        {
            Device? device = _dbContext.Devices.FirstOrDefault((Device d) => d.DeviceUid == _msg.DeviceUid && !d.IsDeleted);
            if (device == null)
            {
                return string.Empty;
            }

            return device.Name;
        }

        /// <summary>
        /// Overwrites _msg.DeviceUid with each uid in turn, so later code sees the last uid. Uids
        /// with no stored config are skipped.
        /// </summary>
        public virtual async Task<ErrorCode> SendRepeatConfig(List<string> uids)
        {
            List<byte> repeatPayload = new();
            int eachPacketSize = 0;
            foreach (string uid in uids)
            {
                _msg.DeviceUid = uid;
                QueryConfigData? data = LoadConfigData(_msg.DeviceUid);
                if (data != null)
                {
                    List<byte>? eachPacket = GetRepeatConfigPayload(data.ConfigData);
                    if (eachPacket != null)
                    {
                        eachPacketSize = eachPacket.Count;
                        // A batch is flushed when adding the next payload would reach 120 bytes.
                        // With 25-byte payloads, four fill 100 bytes; the fifth would make 125, so
                        // the 100 bytes are sent and the fifth starts a new batch.
                        if (repeatPayload.Count + eachPacketSize < 120)
                        {
                            repeatPayload.AddRange(eachPacket);
                        }
                        else
                        {
                            // The size passed along is that of the payload that triggered the
                            // flush.
                            await SendRepeatConfigToController(repeatPayload, eachPacketSize);
                            repeatPayload.Clear();
                            repeatPayload.AddRange(eachPacket);
                        }
                    }
                    else
                    {
                        // A null payload ends the whole call at once, and any batch not yet sent
                        // is dropped. Because the default payload hook returns null, the base
                        // class stops at the first uid that has config.
                        return ErrorCode.DeviceNotSupport_1006;
                    }
                }
            }

            if (repeatPayload.Count > 0)
            {
                await SendRepeatConfigToController(repeatPayload, eachPacketSize);
            }

            return ErrorCode.Success;
        }

        /// <summary>
        /// Returning null makes SendRepeatConfig report DeviceNotSupport_1006.
        /// </summary>
        protected virtual List<byte>? GetRepeatConfigPayload(string? configData)
        {
            return null;
        }

        protected virtual Task SendRepeatConfigToController(List<byte> repeatPayload, int eachPacketSize)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Forwards a request to the panel comms service only when the controller's model supports
        /// this device type. Otherwise it completes at once with an empty string.
        /// </summary>
        protected virtual Task<string> SendConfigAsync(string deviceUid, ConfigCommand configCommand = ConfigCommand.Get, int options = 0)
        {
            DeviceType deviceType = deviceUid.GetDeviceType();
            if (_nodeType.IsSupportedConfig(deviceType))
            {
                return PanelCommsServiceClient.SendConfigRequestAsync(new SendConfigMsg
                {
                    ConfigCommand = configCommand,
                    DeviceUid = deviceUid,
                    Options = options
                });
            }

            return Task.FromResult(string.Empty);
        }

        protected virtual async Task SendConfigAsync(DeviceType deviceType)
        {
            // Selects non-deleted devices of the given type whose ParentId equals the controller
            // id, ordered by Address.
            var devices = from dev in _dbContext.Devices
                          where dev.ParentId == _controllerId
                          where (int)dev.Type == (int)deviceType && !dev.IsDeleted
                          orderby dev.Address
                          select dev.DeviceUid;
            // ToList finishes the query before the first await. Each device then gets a Get
            // request in turn, and the returned strings are discarded.
            foreach (string deviceUid in devices.ToList())
            {
                await SendConfigAsync(deviceUid);
            }
        }
    }
}
