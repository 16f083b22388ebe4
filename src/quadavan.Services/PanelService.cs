using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using RabbitMQ.Client.Events;
using quadavan.Configuration;
using quadavan.DataService;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using quadavan.Services.Drivers;

namespace quadavan.Services
{
    /// <summary>
    /// The panel communications service of the comms host. It registers with the service
    /// distribution as a panel server, keeps one connection per controller it serves (TCP to the
    /// controller's network address, or UltraSync through the relay server), and answers the
    /// requests the service clients send to its queue (PanelCommsServiceClient): data for a panel,
    /// remote control and controller commands, the send, retrieve and action workers, firmware
    /// upgrades and the controllers handed over by the service distribution.
    /// </summary>
    public class PanelService : UmsServiceBase, IPanelCommsService, IPanelComms
    {
        private const int KeepAliveInterval = 10 * 1000;

        private ILogger _logger => ServiceLogger.Instance.GetLogger();
        private readonly IServiceResourceManager _serviceResourceManager;
        private readonly IAppConfigurationAccessor _appConfigurationAccessor;
        private readonly ConcurrentDictionary<int, ICommsConnection> _connections = new ConcurrentDictionary<int, ICommsConnection>();
        private readonly ConcurrentDictionary<int, PanelData> _panels = new ConcurrentDictionary<int, PanelData>();
        private readonly ConcurrentDictionary<int, string> _addresses = new ConcurrentDictionary<int, string>();

        private readonly IProcessPanelRequest _sendPanelDataRequest;
        private readonly IProcessPanelRequest _remoteControlHandler;
        private readonly IProcessPanelRequest _sendDeviceActionHandler;
        private readonly IProcessPanelRequest _sendConfigDataHandler;
        private readonly IProcessPanelRequest _retrieveConfigDataHandler;
        private readonly IProcessPanelRequest _upgradeFirmwareHandler;

        private Timer _keepAliveTimer;
        private string _queueName;

        public PanelService(IServiceResourceManager serviceResourceManager, IAppConfigurationAccessor appConfigurationAccessor)
            : base(null)
        {
            _serviceResourceManager = serviceResourceManager;
            _appConfigurationAccessor = appConfigurationAccessor;

            _sendPanelDataRequest = new SendPanelDataRequest(this);
            _remoteControlHandler = new RemoteControlHandler(this);
            _sendDeviceActionHandler = new SendDeviceActionHandler(this);
            _sendConfigDataHandler = new SendConfigDataHandler(this, (_serviceResourceManager.GetServiceSettings() ?? new ServiceSettings()).MaxUploadTasksAllowed);
            _retrieveConfigDataHandler = new RetrieveConfigDataHandler(this);
            _upgradeFirmwareHandler = new UpgradeFirmwareHandler(this);
        }

        /// <summary>
        /// The queue of this panel server, given by the service distribution when it registered.
        /// </summary>
        public string QueueName => _queueName;

        #region IPanelCommsService

        /// <summary>
        /// Registers as a panel server and starts the connections of the controllers it is given;
        /// without an answer from the service distribution it tries again with each keep-alive.
        /// </summary>
        public override async Task RunAsync()
        {
            await RegisterAsync();
            _keepAliveTimer = new Timer(OnKeepAliveTimer, null, KeepAliveInterval, Timeout.Infinite);
        }

        private async Task RegisterAsync()
        {
            var response = await ServiceDistributionClient.RegisterPanelServiceAsync();
            // the service distribution answers NotLicensed while no licence is in force
            if (string.IsNullOrEmpty(response) || response == "NotLicensed")
            {
                _logger.LogWarning("Panel service is not registered with the service distribution {reply}", response);
                return;
            }

            var registration = JsonSerializer.Deserialize<ServiceRegisterResponseMsg>(response);
            _queueName = registration.QueueName;
            await SetupRabbitReceiver(_queueName);
            _logger.LogInformation("Panel service registered as {queue}", _queueName);

            await StartAssignedConnectionsAsync();
        }

        private void OnKeepAliveTimer(object state)
        {
            Task.Run(async () =>
            {
                try
                {
                    if (_queueName == null)
                        await RegisterAsync();
                    else
                        await ServiceDistributionClient.KeepAliveAsync(_queueName);
                }
                catch (Exception e)
                {
                    _logger.LogWarning("Panel service keep alive failed " + e.Message);
                }
                finally
                {
                    _keepAliveTimer?.Change(KeepAliveInterval, Timeout.Infinite);
                }
            });
        }

        /// <summary>
        /// Starts the enabled TCP controllers that the service distribution gives to this server.
        /// </summary>
        private async Task StartAssignedConnectionsAsync()
        {
            List<int> controllerIds;
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                controllerIds = db.Devices
                    .Where(d => d.Type == DeviceType.Controller && d.Enabled == true && !d.IsDeleted)
                    .Select(d => d.Id)
                    .ToList();
            }

            foreach (var controllerId in controllerIds)
            {
                var panelData = LoadPanelData(controllerId);
                if (panelData?.CommsType != ControllerCommsType.TcpClient)
                    continue;

                var queueName = await ServiceDistributionClient.GetPanelRegisteredInfoAsync(controllerId, true);
                if (queueName == _queueName)
                {
                    await StartConnection(panelData);
                }
            }
        }

        #endregion

        #region IPanelComms

        public ICommsConnection GetCommsConnection(int controllerId)
        {
            _connections.TryGetValue(controllerId, out var connection);
            return connection;
        }

        /// <summary>
        /// Sends the payload (hex) to the controller and returns its reply in hex; null when the
        /// controller has no connection or does not answer.
        /// </summary>
        public async Task<string> SendPanelDataAsync(CommsMsg request)
        {
            var connection = GetCommsConnection(request.ControllerId);
            if (connection == null)
            {
                return null;
            }

            var reply = await connection.SendPacketAsync(ByteArrayUtils.ConvertHexStringToByteArray(request.Payload));
            return reply != null ? BitConverter.ToString(reply).Replace("-", "") : null;
        }

        public Task StartConnection(int controllerId)
        {
            var panelData = LoadPanelData(controllerId);
            if (panelData == null)
            {
                _logger.LogWarning("Controller {id} not found", controllerId);
                return Task.CompletedTask;
            }
            return StartConnection(panelData);
        }

        public async Task StopConnection(int controllerId)
        {
            if (_connections.TryRemove(controllerId, out var connection))
            {
                connection.StopConnection();
                _panels.TryRemove(controllerId, out _);
                await ServiceDistributionClient.DeregisterPanelConnectionAsync(PathSignature(controllerId));
            }
        }

        #endregion

        #region Connections

        private static string PathSignature(int controllerId) => $"{controllerId}:0";

        /// <summary>
        /// Makes the connection the controller's comms type asks for, gives it the controller's
        /// settings and starts it; a running connection of the controller is stopped first.
        /// </summary>
        private async Task StartConnection(PanelData panelData)
        {
            TcpConnection connection;
            if (panelData.CommsType == ControllerCommsType.UltraSync)
            {
                connection = new UltraSyncConnection(_serviceResourceManager, _appConfigurationAccessor, panelData);
            }
            else if (panelData.CommsType == ControllerCommsType.TcpClient && _addresses.TryGetValue(panelData.Id, out var address)
                && !string.IsNullOrEmpty(address) && panelData.NetworkPort.HasValue)
            {
                connection = new TcpClientConnection(_serviceResourceManager, _appConfigurationAccessor, panelData.Id, address, panelData.NetworkPort.Value);
            }
            else
            {
                _logger.LogWarning("Controller {id} has no network address for comms type {type}", panelData.Id, panelData.CommsType);
                return;
            }

            if (_connections.TryRemove(panelData.Id, out var previous))
            {
                previous.StopConnection();
            }

            var settings = _serviceResourceManager.GetServiceSettings() ?? new ServiceSettings();
            await connection.SetConnectionInfo(new ConnectionInfo
            {
                EncryptionKey = panelData.EncryptionKey,
                DisableAutoTimeSync = panelData.DisableAutoTimeSync,
                DisableRandomiseKey = settings.DisableRandomiseKey,
                SecurityPassword = panelData.SecurityPassword,
                ControllerTzChanged = panelData.TimezoneIdChanged == true,
                UltraSyncEnabled = panelData.UltraSyncEnabled,
                Model = panelData.Model,
                LocationTimezoneId = panelData.LocationTimezoneId ?? 0,
                VersionNumber = panelData.VersionNumber,
                UserCapacity = panelData.UserCapacity
            });
            connection.CommsDisconnected += OnCommsDisconnected;

            // the service distribution answers whether the licensed controller count takes the controller
            if (_queueName != null && !(bool.TryParse(await ServiceDistributionClient.RegisterPanelConnectionAsync(PathSignature(panelData.Id), _queueName), out var registered) && registered))
            {
                _logger.LogWarning("Controller {id} connection is refused by the service distribution", panelData.Id);
                return;
            }
            _panels[panelData.Id] = panelData;
            _connections[panelData.Id] = connection;
            connection.Start();
        }

        private void OnCommsDisconnected(object sender, CommsDisconnectedEventArgs e)
        {
            _logger.LogInformation("Controller {id} disconnected", e.ControllerId);
        }

        /// <summary>
        /// The controller's settings from its device record and its enrolment config (the config
        /// without a sub type), secrets decrypted; the address is the device's IPAddress and
        /// PortNumber, else the config's NetworkPort. Null when there is no such controller.
        /// </summary>
        private PanelData LoadPanelData(int controllerId)
        {
            using var db = quadavanServiceDbContext.CreateDbContext();
            var device = db.Devices.FirstOrDefault(d => d.Id == controllerId && !d.IsDeleted);
            if (device == null)
            {
                return null;
            }

            var panelData = new PanelData
            {
                Id = device.Id,
                SerialNo = device.Identity,
                DeviceUid = device.DeviceUid,
                DeviceName = device.Name,
                TenantId = device.TenantId,
                Enabled = device.Enabled,
                Model = (PanelModel)(device.Model ?? 0),
                Type = device.Type,
                NetworkPort = device.PortNumber
            };
            _addresses[device.Id] = device.IPAddress;

            var configData = db.DeviceConfigs.FirstOrDefault(c => c.DeviceId == device.Id && c.SubType == null)?.ConfigData;
            if (!string.IsNullOrEmpty(configData))
            {
                var config = JsonSerializer.Deserialize<EnrollmentConfig>(configData);
                panelData.CommsType = config.CommsType;
                panelData.NetworkPort ??= config.NetworkPort;
                panelData.WebAuthServer = config.WebAuthServer;
                panelData.LocationTimezoneId = config.LocationTimezoneId;
                panelData.DisableAutoTimeSync = config.DisableAutoTimeSync;
                panelData.TimezoneIdChanged = config.TimezoneIdChanged;
                panelData.VersionNumber = config.VersionNumber;
                panelData.UserCapacity = config.UserCapacity;
                PanelDataHandler.DecryptControllerSecrets(config, panelData);
            }
            return panelData;
        }

        /// <summary>
        /// Whether the controller's device record is disabled, read through the caller's context
        /// or, without one, a context of its own.
        /// </summary>
        public static bool IsControllerDisabled(quadavanDbContext dbContext, int controllerId)
        {
            if (dbContext == null)
            {
                using var db = quadavanServiceDbContext.CreateDbContext();
                return IsControllerDisabled(db, controllerId);
            }
            return dbContext.Devices.Any(d => d.Id == controllerId && d.Enabled == false);
        }

        /// <summary>
        /// Message priority of a change-of-state packet from a controller.
        /// </summary>
        public static RawEventPriority GetEventPriority(byte[] cosPacket)
        {
            return RawEventPriority.ChangeOfState;
        }

        #endregion

        #region Queue requests

        protected override async Task OnMessageReceived(object sender, BasicDeliverEventArgs ea)
        {
            string response = string.Empty;
            try
            {
                response = await ProcessRequestAsync(ea.Body.ToArray());
            }
            catch (Exception ex)
            {
                _logger.LogError($"{this} {ex.Message}");
            }
            finally
            {
                await _rmq.ReplyToClient(ea, response);
            }
        }

        /// <summary>
        /// Hands a request of the panel queue to its handler and returns the handler's answer.
        /// </summary>
        internal async Task<string> ProcessRequestAsync(byte[] request)
        {
            var msg = JsonSerializer.Deserialize<IpcMsg<object>>(Encoding.UTF8.GetString(request));
            switch ((IpcMsgType)msg.Header.MessageType)
            {
                case IpcMsgType.CommsRequestToPanel:
                    return await _sendPanelDataRequest.ProcessDataRequestAsync(request);
                case IpcMsgType.RemoteControl:
                    return await _remoteControlHandler.ProcessDataRequestAsync(request);
                case IpcMsgType.SendDeviceAction:
                    // A StartCommsWorker uid starts the worker that sends the queued actions; any
                    // other device's action is carried out at once.
                    var action = JsonSerializer.Deserialize<IpcMsg<DeviceCommandAction>>(request).Body;
                    return UidHelper.GetDeviceType(action.DeviceUid) == DeviceType.StartCommsWorker
                        ? await _sendDeviceActionHandler.ProcessDataRequestAsync(request)
                        : await _remoteControlHandler.ProcessDataRequestAsync(request);
                case IpcMsgType.SendControllerCommand:
                    return await ProcessControllerCommandAsync(JsonSerializer.Deserialize<IpcMsg<DeviceCommandAction>>(request).Body);
                case IpcMsgType.SendDeviceConfig:
                    return await _sendConfigDataHandler.ProcessDataRequestAsync(request);
                case IpcMsgType.RetrieveDeviceConfig:
                case IpcMsgType.RecallDeviceStatus:
                    return await _retrieveConfigDataHandler.ProcessDataRequestAsync(request);
                case IpcMsgType.SendFirmware:
                    return await _upgradeFirmwareHandler.ProcessDataRequestAsync(request);
                case IpcMsgType.TransferControllers:
                    foreach (var panelData in JsonSerializer.Deserialize<IpcMsg<IList<PanelData>>>(request).Body)
                    {
                        await StartConnection(panelData);
                    }
                    return string.Empty;
                case IpcMsgType.SetControllersOnlineState:
                    await RaiseOnlineStatesAsync(JsonSerializer.Deserialize<IpcMsg<int?>>(request).Body);
                    return string.Empty;
                default:
                    _logger.LogError($"{this} invalid message type {msg.Header.MessageType}");
                    return string.Empty;
            }
        }

        /// <summary>
        /// Enable starts the controller's connection; Disable and StopComms stop it.
        /// </summary>
        private async Task<string> ProcessControllerCommandAsync(DeviceCommandAction action)
        {
            var controllerId = UidHelper.GetControllerId(action.DeviceUid);
            switch (action.ControlCommand)
            {
                case ControlCommand.Enable:
                    await StartConnection(controllerId);
                    break;
                case ControlCommand.Disable:
                case ControlCommand.StopComms:
                    await StopConnection(controllerId);
                    break;
                default:
                    throw new ArgumentException($"Invalid controller command {action.ControlCommand}");
            }
            return string.Empty;
        }

        /// <summary>
        /// Raises the connected event again for each online controller of the tenant (all
        /// tenants for null), after the status server saw this service come back.
        /// </summary>
        private async Task RaiseOnlineStatesAsync(int? tenantId)
        {
            foreach (var (controllerId, connection) in _connections)
            {
                if (!connection.IsOnline() || (tenantId.HasValue && _panels.TryGetValue(controllerId, out var panel) && panel.TenantId != tenantId))
                    continue;

                await EventServiceClient.RaiseEventAsync(new EventCosInfo
                {
                    DeviceUid = UidHelper.BuildDeviceUid(DeviceType.ServicePanel, 0, controllerId),
                    EventCode = EventCode.EvPanelConnected,
                    ControllerId = controllerId,
                    EventInfoData = new EventInfoData()
                }, (byte)RawEventPriority.StatusChanged, connection.WorkerId);
            }
        }

        #endregion
    }

    /// <summary>
    /// Starts the worker that sends a controller's queued configuration (SendDataWorker, the
    /// default worker of CommsHandlerBase), at most maxTasksAllowed at once (0: no limit).
    /// </summary>
    internal class SendConfigDataHandler : CommsHandlerBase, IProcessPanelRequest
    {
        public SendConfigDataHandler(IPanelComms panelComms, int maxTasksAllowed) : base(panelComms)
        {
            _maxTasksAllowed = maxTasksAllowed;
        }

        public async Task<string> ProcessDataRequestAsync(byte[] request)
        {
            var msg = JsonSerializer.Deserialize<IpcMsg<SendConfigMsg>>(Encoding.UTF8.GetString(request));
            var controllerId = UidHelper.GetControllerId(msg.Body.DeviceUid);
            if (controllerId <= 0)
            {
                throw new ArgumentException("Invalid send config request");
            }
            return await StartWorkerProcessAsync(controllerId, new TaskCompletionSource<string>());
        }
    }
}
