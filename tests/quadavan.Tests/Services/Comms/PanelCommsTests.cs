/*
 * Integration tests for PanelService's comms jobs. Each test starts a panel process on a free
 * loopback port, uses the database the class fixture recreates, and drives the service with JSON
 * IPC requests through ProcessRequestAsync. Results are read from three places: the panel
 * process's output lines, rows in RequestQueues, and messages on the topic exchange that EventBus
 * consumes. Controllers go into the database through AddController, with the panel's address and a
 * password in their enrollment config, before StartConnection or a queued job can use them.
 * Dispose stops every connection the test made, then kills the panel process.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Abp;
using Abp.Dependency;
using Abp.Modules;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using quadavan.Configuration;
using quadavan.DeviceControls;
using quadavan.Entities;
using quadavan.EntityFrameworkCore;
using quadavan.Firmware;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Ipc;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using quadavan.Services;
using quadavan.Services.Drivers;
using quadavan.Services.RecallStatus;
using quadavan.Tests.Services.CommsConfig;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using Xunit;

namespace quadavan.Tests.Services.Comms
{
    /// <summary>
    /// A database of its own (made anew) for the tests of the class; the services module runs on
    /// IocManager.Instance from the comms config collection's fixture, which starts it once.
    /// </summary>
    public sealed class PanelCommsFixture
    {
        /// <summary>
        /// This connection string is written into appsettings.CommsTests.json for the service's own
        /// DbContext factory to read.
        /// </summary>
        public const string ConnectionString = "Host=localhost;Database=quadavan_comms_tests;Username=quadavan;Password=quadavan";

        public PanelCommsFixture()
        {
            // quadavanServiceDbContext.CreateDbContext reads the connection string from the host's settings file
            Environment.SetEnvironmentVariable("DOTNET_ENVIRONMENT", "CommsTests");
            // The settings file must exist in the base directory and the environment must be
            // CommsTests before the first CreateDbContext call, or the factory reads other
            // settings.
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.CommsTests.json"),
                JsonSerializer.Serialize(new { ConnectionStrings = new { Default = ConnectionString } }));
            using var db = quadavanServiceDbContext.CreateDbContext();
            // Dropping and recreating the database gives each test class an empty schema, so ids
            // and queued requests from earlier runs cannot match.
            db.Database.EnsureDeleted();
            db.Database.EnsureModelCreated();
        }
    }

    /// <summary>
    /// The comms jobs of the panel service against the panel stand-in (stubs/PanelStandIn, started
    /// on a free port for each test, password 1234): connect, remote control, queued device
    /// actions, status recall, and the firmware store behind the S3 stand-in. What the service
    /// reports goes to the event workers' topics, which the test reads from the local RabbitMQ.
    /// </summary>
    [Collection(CommsConfigCollection.Name)]
    public class PanelCommsTests : IClassFixture<PanelCommsFixture>, IDisposable
    {
        /// <summary>
        /// The panel process is started with this password. Controllers added with it connect, and
        /// one added with another password is refused.
        /// </summary>
        private const string PanelPassword = "1234";

        private readonly Process _panel;
        /// <summary>
        /// Filled from the process's stdout on its reader thread. WaitForLine takes lines out, so a
        /// line already passed over cannot be found again.
        /// </summary>
        private readonly BlockingCollection<string> _panelOutput = new BlockingCollection<string>();
        private readonly int _port;
        private readonly PanelService _panelService;
        /// <summary>
        /// Ids of the controllers this test added, so Dispose can stop their connections.
        /// </summary>
        private readonly List<int> _controllers = new List<int>();

        public PanelCommsTests(CommsConfigFixture services, PanelCommsFixture fixture)
        {
            Environment.SetEnvironmentVariable("DOTNET_ENVIRONMENT", "CommsTests");
            _port = FreePort();
            // The panel program is run with dotnet on the chosen port and password. Its stdin and
            // stdout are redirected so its output lines can be read.
            _panel = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "PanelStandIn.dll")}\" --port {_port} --password {PanelPassword}")
            { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false });
            _panel.OutputDataReceived += (_, e) => { if (e.Data != null) _panelOutput.Add(e.Data); };
            _panel.BeginOutputReadLine();
            // The constructor blocks until the process prints "listening", at most 20 seconds, so
            // no test connects before the panel accepts connections.
            WaitForLine("listening").GetAwaiter().GetResult();

            // ServiceResourceManager cannot be made without the system resources, which the source lacks
            _panelService = new PanelService(new ServiceResources(), IocManager.Instance.Resolve<IAppConfigurationAccessor>());
        }

        [Fact]
        public async Task Connecting_to_a_controller_at_its_address_brings_it_online()
        {
            // The bus is bound before the connection starts, so the connect event cannot be
            // published before the queue exists.
            using var bus = await EventBus.WatchAsync();
            int controllerId = AddController(PanelPassword);

            await _panelService.StartConnection(controllerId);

            // The null check is needed because the connection may not be registered yet right
            // after StartConnection returns.
            await WaitFor(() => _panelService.GetCommsConnection(controllerId)?.IsOnline() == true);
            Assert.Contains(bus.Events(), e => e.ControllerId == controllerId && e.EventCode == EventCode.EvPanelConnected);
        }

        [Fact]
        public async Task A_wrong_password_leaves_the_controller_offline_with_the_reason()
        {
            using var bus = await EventBus.WatchAsync();
            int controllerId = AddController("9999");

            await _panelService.StartConnection(controllerId);

            var refused = await bus.WaitFor(e => e.ControllerId == controllerId && e.EventCode == EventCode.EvPanelNotConnected);
            // The refusal reason is compared as the exact text the service puts into OtherInfo.
            Assert.Equal("Open connection: Command failed", refused.EventInfoData.OtherInfo);
            Assert.False(_panelService.GetCommsConnection(controllerId).IsOnline());
        }

        [Fact]
        public async Task A_controller_whose_connection_the_service_distribution_refuses_is_not_connected()
        {
            int controllerId = AddController(PanelPassword);
            // The distribution consumer is bound before RunAsync, so the service's registration
            // requests reach it rather than going unanswered.
            using var distribution = await FullServiceDistribution.StartAsync(controllerId);

            await _panelService.RunAsync();   // registers, then starts the controllers the distribution gives it

            // There is no event to wait for when a connection is refused, so the test waits a
            // fixed second before checking nothing happened.
            await Task.Delay(1000);
            Assert.Equal(1, distribution.Refused);
            Assert.Null(_panelService.GetCommsConnection(controllerId));
            // Only lines still in the collection are checked; none were taken, since WaitForLine
            // is not called in this test.
            Assert.DoesNotContain(_panelOutput, line => line.StartsWith("Connected"));
        }

        [Fact]
        public async Task Remote_control_unlocks_and_locks_a_door_and_the_panel_reports_the_change()
        {
            int controllerId = await ConnectAsync();
            using var bus = await EventBus.WatchAsync();

            await _panelService.ProcessRequestAsync(Request(IpcMsgType.RemoteControl,
                new DeviceCommandAction { ControlCommand = ControlCommand.DoorOpen, DeviceUid = UidHelper.BuildDeviceUid(DeviceType.Door, controllerId, 3) }));
            await WaitForLine("Door 3 unlocked");
            // the panel's change of state (DoorUnlocked, 134) goes on to the event workers as sent
            var cos = await bus.WaitForCos(controllerId);
            Assert.Equal(134, ByteArrayUtils.ConvertHexStringToByteArray(cos.Payload)[11]);

            await _panelService.ProcessRequestAsync(Request(IpcMsgType.RemoteControl,
                new DeviceCommandAction { ControlCommand = ControlCommand.DoorClose, DeviceUid = UidHelper.BuildDeviceUid(DeviceType.DoorA, controllerId, 3) }));
            await WaitForLine("Door 3 locked");
        }

        [Fact]
        public async Task Queued_device_actions_are_sent_when_the_action_worker_starts()
        {
            int controllerId = await ConnectAsync();
            // The panel uid takes the controller id as its third argument, unlike the door uids,
            // which take it second.
            string panelUid = UidHelper.BuildDeviceUid(DeviceType.Panel, 0, controllerId);
            // queued as the data service queues a DeviceActionRequest
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                // The row holds a ControlAction whose RequestInfo is a serialized DeviceActionMsg,
                // so the action worker reads it as a device action.
                db.RequestQueues.Add(new RequestQueue
                {
                    DeviceUid = panelUid,
                    RequestType = (short)QueueRequestType.ControlAction,
                    RequestInfo = JsonSerializer.Serialize(new DeviceActionMsg
                    {
                        ControllerId = controllerId,
                        TimeStamped = DateTime.UtcNow.Ticks,
                        Actions = new List<DeviceCommandAction>
                        {
                            new DeviceCommandAction { ControlCommand = ControlCommand.DoorOpen, DeviceUid = UidHelper.BuildDeviceUid(DeviceType.Door, controllerId, 4) }
                        }
                    })
                });
                db.SaveChanges();
            }

            // as PanelCommsServiceClient.StartActionWorkerAsync asks
            await _panelService.ProcessRequestAsync(Request(IpcMsgType.SendDeviceAction,
                new DeviceCommandAction { ControlCommand = ControlCommand.None, DeviceUid = UidHelper.BuildDeviceUid(DeviceType.StartCommsWorker, controllerId, 0) }));

            await WaitForLine("Door 4 unlocked");
            // A new context on each poll reads the table fresh. The row must be gone once the
            // worker has sent the action.
            await WaitFor(() => { using var db = quadavanServiceDbContext.CreateDbContext(); return !db.RequestQueues.Any(r => r.DeviceUid == panelUid); });
        }

        [Fact]
        public async Task Recalling_a_door_status_reports_what_the_panel_holds()
        {
            int controllerId = await ConnectAsync();
            // Door 2 is unlocked first, so the recall has a known state to report.
            await _panelService.ProcessRequestAsync(Request(IpcMsgType.RemoteControl,
                new DeviceCommandAction { ControlCommand = ControlCommand.DoorOpen, DeviceUid = UidHelper.BuildDeviceUid(DeviceType.Door, controllerId, 2) }));
            await WaitForLine("Door 2 unlocked");
            // The recall reports under a NacDoor uid for the same door number, so events are
            // matched on that uid.
            string doorUid = UidHelper.BuildDeviceUid(DeviceType.NacDoor, controllerId, 2);
            // queued as the data service queues a status recall
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                db.RequestQueues.Add(new RequestQueue
                {
                    DeviceUid = UidHelper.BuildDeviceUid(DeviceType.Panel, 0, controllerId),
                    RequestType = (short)QueueRequestType.RetrieveDeviceStatus,
                    RequestInfo = JsonSerializer.Serialize(new RetrieveDeviceMsg { StartUid = doorUid })
                });
                db.SaveChanges();
            }
            // The bus is bound after the unlock, so its DoorUnlocked event is not seen here; any
            // DoorUnlocked event must come from the recall.
            using var bus = await EventBus.WatchAsync();

            await _panelService.ProcessRequestAsync(Request(IpcMsgType.RecallDeviceStatus,
                new RetrieveDeviceMsg { StartUid = UidHelper.BuildDeviceUid(DeviceType.Recall, controllerId, 0) }));

            // Either door state ends the wait, so a wrong reported state fails the assert below
            // rather than timing out.
            var unlocked = await bus.WaitFor(e => e.DeviceUid == doorUid && (e.EventCode == EventCode.DoorUnlocked || e.EventCode == EventCode.DoorLocked));
            Assert.Equal(EventCode.DoorUnlocked, unlocked.EventCode);
        }

        [Fact]
        public async Task A_queued_status_recall_of_a_door_range_reports_the_range_end_door()
        {
            int controllerId = await ConnectAsync();
            await _panelService.ProcessRequestAsync(Request(IpcMsgType.RemoteControl,
                new DeviceCommandAction { ControlCommand = ControlCommand.DoorOpen, DeviceUid = UidHelper.BuildDeviceUid(DeviceType.Door, controllerId, 3) }));
            await WaitForLine("Door 3 unlocked");
            // The range ends at door 3, the only door unlocked, so a report for the end door shows
            // that the whole range was walked.
            string endUid = UidHelper.BuildDeviceUid(DeviceType.NacDoor, controllerId, 3);
            // a RetrieveDevice action for doors 1 to 3, queued as a DeviceActionRequest
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                db.RequestQueues.Add(new RequestQueue
                {
                    DeviceUid = UidHelper.BuildDeviceUid(DeviceType.Panel, 0, controllerId),
                    RequestType = (short)QueueRequestType.ControlAction,
                    RequestInfo = JsonSerializer.Serialize(new DeviceActionMsg
                    {
                        ControllerId = controllerId,
                        TimeStamped = DateTime.UtcNow.Ticks,
                        Actions = new List<DeviceCommandAction>
                        {
                            new DeviceCommandAction
                            {
                                // The range starts at door 1 and reaches the end door through the
                                // EndDeviceUid parameter.
                                ControlCommand = ControlCommand.RetrieveDevice, DeviceUid = UidHelper.BuildDeviceUid(DeviceType.NacDoor, controllerId, 1),
                                ExtraParameters = new List<ActionParameter> { new ActionParameter { ActionParameterType = ActionParameterType.EndDeviceUid, Value = endUid } }
                            }
                        }
                    })
                });
                db.SaveChanges();
            }
            using var bus = await EventBus.WatchAsync();

            await _panelService.ProcessRequestAsync(Request(IpcMsgType.SendDeviceAction,
                new DeviceCommandAction { ControlCommand = ControlCommand.None, DeviceUid = UidHelper.BuildDeviceUid(DeviceType.StartCommsWorker, controllerId, 0) }));

            var unlocked = await bus.WaitFor(e => e.DeviceUid == endUid && (e.EventCode == EventCode.DoorUnlocked || e.EventCode == EventCode.DoorLocked));
            Assert.Equal(EventCode.DoorUnlocked, unlocked.EventCode);
        }

        [Fact]
        public async Task A_bulk_save_the_database_refuses_is_logged()
        {
            // AddController has already saved a device with this id, so saving a second device
            // with the same id is refused by the database.
            int controllerId = AddController(PanelPassword);
            var log = new ErrorLog();
            // Errors logged through ServiceLogger go to ErrorLog until the finally block puts
            // NullLogger back, so later tests do not write into this list.
            ServiceLogger.Instance.RegisterLogger(log);
            try
            {
                using var db = quadavanServiceDbContext.CreateDbContextWithBulkSave();
                db.Devices.Add(new Device { Id = controllerId, Type = DeviceType.Controller, Name = "Same key" });
                db.BulkSaveChanges();   // the first call defers: the timer saves 250 ms later
                await WaitFor(() => !log.Errors.IsEmpty);
            }
            finally
            {
                ServiceLogger.Instance.RegisterLogger(NullLogger.Instance);
            }
        }

        [Fact]
        public async Task A_status_recall_ends_when_the_panel_stops_answering_after_a_busy_reply()
        {
            // The handler gets a connection that answers Busy once and then returns null, without
            // any panel process involved.
            var handler = RecallStatusFactory.Instance.GetRecallHandler(DeviceType.Door, new BusyThenSilentConnection());
            await handler.SetParameterAsync(new RetrieveDeviceMsg { StartUid = UidHelper.BuildDeviceUid(DeviceType.Door, 0, 2) });

            // no reply is a timeout
            Assert.Equal(ErrorCode.CommandTimedout, await handler.ExecuteCommandAsync().WaitAsync(TimeSpan.FromSeconds(20)));
        }

        [Fact]
        public async Task A_firmware_upgrade_that_has_ended_lets_the_panel_be_upgraded_again()
        {
            int controllerId = await ConnectAsync();
            // as PanelCommsServiceClient.UpgradeFirmwareAsync asks
            var upgrade = Request(IpcMsgType.SendFirmware, new FirmwareUpgardeMsg
            {
                FirmwareCommand = FirmwareCommand.UpgradeFirmware,
                DeviceUid = UidHelper.BuildDeviceUid(DeviceType.Controller, 0, controllerId),
                FirmwareContentBase64 = Convert.ToBase64String(Encoding.ASCII.GetBytes("image"))
            });
            // ProcessRequestAsync returns the service's answer as text, which is compared
            // directly.
            Assert.Equal("Firmware upgrade started", await _panelService.ProcessRequestAsync(upgrade));

            // no upgrade command is declared for the panel's type, so the first upgrade ends at once
            var sw = Stopwatch.StartNew();
            string again;
            // The same request is sent again every 100 ms while the answer is "InProgress", for at
            // most 20 seconds. The assert below then checks that a new upgrade started.
            while ((again = await _panelService.ProcessRequestAsync(upgrade)) == "InProgress" && sw.Elapsed < TimeSpan.FromSeconds(20))
                await Task.Delay(100);
            Assert.Equal("Firmware upgrade started", again);
        }

        [Fact]
        public async Task The_firmware_store_lists_and_hands_out_the_files_of_its_folder()
        {
            // The "firmware" subfolder is served as the bucket named in the settings below.
            // firmware.json lists a TS1016 and a TS1053 entry, but only the TS1016 file is
            // written.
            var folder = Directory.CreateTempSubdirectory("firmware").FullName;
            Directory.CreateDirectory(Path.Combine(folder, "firmware"));
            var image = Encoding.ASCII.GetBytes("TS1016 image 10.1.900002");
            File.WriteAllBytes(Path.Combine(folder, "firmware", "ts1016-10.1.900002.bin"), image);
            File.WriteAllText(Path.Combine(folder, "firmware", "firmware.json"), JsonSerializer.Serialize(new FirmwareRepoJson
            {
                firmware_list = new List<FirmwareInfo>
                {
                    new FirmwareInfo { version = "10.1.900002", firmware_type = FirmwareType.TS1016, path = "ts1016-10.1.900002.bin" },
                    new FirmwareInfo { version = "1.0", firmware_type = FirmwareType.TS1053, path = "ts1053-1.0.bin" },
                }
            }));
            int s3Port = FreePort();
            using var store = new S3StandIn.ObjectStore(folder, s3Port);
            using var cts = new CancellationTokenSource();
            // The store runs in the background until cts is cancelled. Its task is not awaited, so
            // its failures do not reach the test.
            _ = store.RunAsync(cts.Token);
            var settings = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["S3Firmware:ServiceUrl"] = $"http://127.0.0.1:{s3Port}",
                ["S3Firmware:BucketName"] = "firmware",
            }).Build();
            var s3Service = new S3ClientService(new ConfigurationAccessor(settings));
            // RunAsync starts the service that answers the firmware queue requests made below.
            await s3Service.RunAsync();

            // as the panel service's action worker and the web host ask for them, over the firmware queue
            var firmwares = await FirmwareServiceClient.GetAvailableFirmwaresAsync(FirmwareType.TS1016);
            // The type filter must leave exactly one entry, the TS1016 one, whose path is then
            // fetched.
            var content = await FirmwareServiceClient.FetchFirmwareContentAsync(Assert.Single(firmwares).path);

            // The content comes back as base64, so decoding it must give the bytes written to the
            // folder.
            Assert.Equal(image, Convert.FromBase64String(content));
            cts.Cancel();
        }

        #region Helpers

        /// <summary>
        /// Saves the device first so its generated Id exists, then sets DeviceUid from that Id. The
        /// enrollment config points the service at the panel process on loopback as a TCP client.
        /// </summary>
        private int AddController(string securityPassword)
        {
            using var db = quadavanServiceDbContext.CreateDbContext();
            var device = new Device { Type = DeviceType.Controller, Name = "Controller", Enabled = true, IPAddress = "127.0.0.1", PortNumber = _port };
            db.Devices.Add(device);
            db.SaveChanges();
            device.DeviceUid = UidHelper.BuildDeviceUid(DeviceType.Controller, 0, device.Id);
            db.DeviceConfigs.Add(new DeviceConfig
            {
                DeviceId = device.Id,
                ConfigData = JsonSerializer.Serialize(new EnrollmentConfig { CommsType = ControllerCommsType.TcpClient, SecurityPassword = securityPassword })
            });
            db.SaveChanges();
            _controllers.Add(device.Id);
            return device.Id;
        }

        /// <summary>
        /// Adds a controller with the right password, starts it and waits up to 20 seconds until
        /// its connection is online.
        /// </summary>
        private async Task<int> ConnectAsync()
        {
            int controllerId = AddController(PanelPassword);
            await _panelService.StartConnection(controllerId);
            await WaitFor(() => _panelService.GetCommsConnection(controllerId)?.IsOnline() == true);
            return controllerId;
        }

        /// <summary>
        /// Wraps the body in an IpcMsg with the numeric message type and serializes it to UTF-8
        /// JSON, the byte form ProcessRequestAsync takes.
        /// </summary>
        private static byte[] Request<T>(IpcMsgType type, T body)
        {
            return Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new IpcMsg<T>((int)type) { Body = body }));
        }

        /// <summary>
        /// Waits without holding the thread: a request's answer may come on the thread of the
        /// worker it started (TaskCompletionSource.SetResult), which has to go on.
        /// </summary>
        private async Task WaitForLine(string text)
        {
            var sw = Stopwatch.StartNew();
            while (sw.Elapsed < TimeSpan.FromSeconds(20))
            {
                // TryTake does not block. An empty collection waits 100 ms, and every line taken
                // that does not match is dropped.
                if (!_panelOutput.TryTake(out var line))
                    await Task.Delay(100);
                else if (line.Contains(text))
                    return;
            }
            Assert.Fail($"the panel stand-in did not say \"{text}\"");
        }

        /// <summary>
        /// Binding to port 0 makes the system pick a free port, which is read back and released for
        /// the caller to use.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Polls every 100 ms for up to 20 seconds, then checks once more, so a condition that
        /// turns true at the last moment still passes.
        /// </summary>
        private static async Task WaitFor(Func<bool> condition)
        {
            var sw = Stopwatch.StartNew();
            while (!condition() && sw.Elapsed < TimeSpan.FromSeconds(20)) await Task.Delay(100);
            Assert.True(condition());
        }

        public void Dispose()
        {
            foreach (var controllerId in _controllers)
            {
                // Connections are stopped before the panel process is killed; the null check skips
                // controllers that never got a connection.
                _panelService.GetCommsConnection(controllerId)?.StopConnection();
            }
            if (_panel != null && !_panel.HasExited) _panel.Kill();
        }

        /// <summary>
        /// What the connections read of the system resources: the default service settings and no
        /// supported time zones (so the panel's location time zone is kept).
        /// </summary>
        private sealed class ServiceResources : IServiceResourceManager
        {
            public ServiceSettings GetServiceSettings() => new ServiceSettings();
            public IList<SupportTimeZoneInfo> GetSupportTimeZoneInfos() => new List<SupportTimeZoneInfo>();
            /// <summary>
            /// The members below throw, so any path that reaches them fails the test with
            /// NotSupportedException.
            /// </summary>
            public IList<SupportCommandInfo> GetAllSupportCommands() => throw new NotSupportedException();
            public IList<SupportCommandInfo> GetCommandList(DeviceType deviceType) => throw new NotSupportedException();
            public ISet<DeviceType> GetDeviceTypeList(ControlCommand command) => throw new NotSupportedException();
            public quadavan.Entities.Dtos.ModelSupportLimitsDto GetModelSupportLimitsInfo(PanelModel panelModel) => throw new NotSupportedException();
            public IList<ReportTemplateInfo> GetAllReportTemplates() => throw new NotSupportedException();
            public IList<SupportFormat> GetSupportCardFormats() => throw new NotSupportedException();
            public SystemInfoDto GetQuadavanSystemInfo() => throw new NotSupportedException();
            public IList<StatusFiltersInfo> GetStatusFilters(DeviceType deviceType) => throw new NotSupportedException();
        }

        /// <summary>A panel that answers Busy once and then nothing, as when the link drops.</summary>
        private sealed class BusyThenSilentConnection : ICommsConnection
        {
            /// <summary>
            /// Counts SendPacketAsync calls. Only the first returns a reply, five bytes with the
            /// Busy code at index 1, and every later call returns null.
            /// </summary>
            private int _sent;
            public int ControllerId => 0;
            public int WorkerId => 0;
            public string TimezoneId => null;
            public Task<byte[]> SendPacketAsync(byte[] data) =>
                Task.FromResult(_sent++ == 0 ? new byte[] { 0, (byte)TecomProtocol.ResponsePppp.Busy, 0, 0, 0 } : null);
            /// <summary>
            /// The custom timeout is ignored, so each reply comes back at once.
            /// </summary>
            public Task<byte[]> SendPacketAsync(byte[] data, int customTimeout) => SendPacketAsync(data);
            public bool IsOnline() => true;
            public bool IsStopped() => false;
            public void Start() { }
            public void StopConnection() { }
            public void StartConnection(Stream ns) { }
            public Task SetConnectionInfo(IConnectionInfo connectionInfo) => Task.CompletedTask;
            public IConnectionInfo GetConnectionInfo() => null;
            public Task UpdateLicenseStatusAsync() => Task.CompletedTask;
            public bool HasMultiMellalio() => false;
            public long? GetGroupCodeA(IList<long?> groupBits) => null;
        }

        /// <summary>The errors logged through ServiceLogger.</summary>
        private sealed class ErrorLog : ILogger
        {
            /// <summary>
            /// A concurrent queue, since errors may be logged from the bulk save's timer thread
            /// while the test polls it.
            /// </summary>
            public readonly ConcurrentQueue<string> Errors = new ConcurrentQueue<string>();
            public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;
            public bool IsEnabled(LogLevel logLevel) => true;
            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            {
                // Only Error and higher levels are kept, formatted with the formatter the logger
                // is given.
                if (logLevel >= LogLevel.Error) Errors.Enqueue(formatter(state, exception));
            }
        }

        private sealed class ConfigurationAccessor : IAppConfigurationAccessor
        {
            public ConfigurationAccessor(IConfigurationRoot configuration) => Configuration = configuration;

            public IConfigurationRoot Configuration { get; }
        }

        /// <summary>
        /// Answers the panel service's requests to the service distribution (servicedistribution.panelservice) as the
        /// distribution does once the licensed controller count is used up: the panel server registers and is given
        /// the controller, and the controller's connection registration (IncrementServerActiveCount) is refused.
        /// </summary>
        private sealed class FullServiceDistribution : IDisposable
        {
            /// <summary>
            /// Given to the service as its queue in the registration reply, and as the queue
            /// registered for the test's controller.
            /// </summary>
            private const string QueueName = "quadavan.PanelComms_9001";
            private readonly IConnection _connection;
            private readonly IChannel _channel;
            /// <summary>
            /// Incremented from the consumer callback each time a TransactionRegisterIn request
            /// arrives.
            /// </summary>
            public int Refused;

            private FullServiceDistribution(IConnection connection, IChannel channel)
            {
                _connection = connection;
                _channel = channel;
            }

            public static async Task<FullServiceDistribution> StartAsync(int controllerId)
            {
                var connection = await new ConnectionFactory { HostName = "localhost" }.CreateConnectionAsync();
                var channel = await connection.CreateChannelAsync();
                await channel.ExchangeDeclareAsync(RmqSettings.ExchangeName.Topic, ExchangeType.Topic, durable: true);
                // A server-named, exclusive, auto-delete queue, so it goes away with this
                // connection and cannot collect messages for another test.
                var queue = await channel.QueueDeclareAsync("", durable: false, exclusive: true, autoDelete: true);
                await channel.QueueBindAsync(queue.QueueName, RmqSettings.ExchangeName.Topic, "servicedistribution.panelservice");
                var distribution = new FullServiceDistribution(connection, channel);
                var consumer = new AsyncEventingBasicConsumer(channel);
                consumer.ReceivedAsync += async (_, ea) =>
                {
                    var request = JsonSerializer.Deserialize<IpcMsg<JsonElement>>(ea.Body.Span);
                    if (request.Header.MessageType == IpcMessageType.TransactionRegisterIn) distribution.Refused++;
                    // RegisterPanelService gets server id 9001 and the queue name.
                    // GetServiceRegisteredInfo gets the queue name only for the test's controller,
                    // else an empty string. Every other request gets "False".
                    string answer = request.Header.MessageType switch
                    {
                        IpcMessageType.RegisterPanelService => JsonSerializer.Serialize(new ServiceRegisterResponseMsg { ServerId = 9001, QueueName = QueueName }),
                        IpcMessageType.GetServiceRegisteredInfo => request.Body.GetProperty("Id").GetInt32() == controllerId ? QueueName : string.Empty,
                        _ => false.ToString(),   // TransactionRegisterIn: no room left within the licensed controller count
                    };
                    // The answer goes to the request's ReplyTo queue through the default exchange,
                    // with the request's CorrelationId so the caller can match it.
                    await channel.BasicPublishAsync(string.Empty, ea.BasicProperties.ReplyTo, false,
                        new BasicProperties { CorrelationId = ea.BasicProperties.CorrelationId }, Encoding.UTF8.GetBytes(answer));
                };
                await channel.BasicConsumeAsync(queue.QueueName, autoAck: true, consumer: consumer);
                return distribution;
            }

            public void Dispose()
            {
                _channel.Dispose();
                _connection.Dispose();
            }
        }

        /// <summary>
        /// Reads what the comms code publishes for the event workers (topic event.{worker}.cos).
        /// </summary>
        internal sealed class EventBus : IDisposable
        {
            private readonly IConnection _connection;
            private readonly IChannel _channel;
            /// <summary>
            /// The consumer callback adds messages here. _seen keeps every message taken, so later
            /// searches can match messages that an earlier wait passed over.
            /// </summary>
            private readonly BlockingCollection<IpcMsg<EventMsg>> _messages = new BlockingCollection<IpcMsg<EventMsg>>();
            private readonly List<IpcMsg<EventMsg>> _seen = new List<IpcMsg<EventMsg>>();

            private EventBus(IConnection connection, IChannel channel)
            {
                _connection = connection;
                _channel = channel;
            }

            public static async Task<EventBus> WatchAsync()
            {
                var connection = await new ConnectionFactory { HostName = "localhost" }.CreateConnectionAsync();
                var channel = await connection.CreateChannelAsync();
                await channel.ExchangeDeclareAsync(RmqSettings.ExchangeName.Topic, ExchangeType.Topic, durable: true);
                var queue = await channel.QueueDeclareAsync("", durable: false, exclusive: true, autoDelete: true);
                // "event.#" matches every routing key that starts with "event.", whatever the
                // worker and kind.
                await channel.QueueBindAsync(queue.QueueName, RmqSettings.ExchangeName.Topic, "event.#");
                var bus = new EventBus(connection, channel);
                var consumer = new AsyncEventingBasicConsumer(channel);
                consumer.ReceivedAsync += (_, ea) =>
                {
                    bus._messages.Add(JsonSerializer.Deserialize<IpcMsg<EventMsg>>(Encoding.UTF8.GetString(ea.Body.ToArray())));
                    return Task.CompletedTask;
                };
                await channel.BasicConsumeAsync(queue.QueueName, autoAck: true, consumer: consumer);
                return bus;
            }

            /// <summary>
            /// Searches messages already seen first, then takes new ones for up to 20 seconds,
            /// keeping each one in _seen, and fails the test if none matches.
            /// </summary>
            private async Task<IpcMsg<EventMsg>> Next(Func<IpcMsg<EventMsg>, bool> match)
            {
                var found = _seen.FirstOrDefault(match);
                var sw = Stopwatch.StartNew();
                while (found == null && sw.Elapsed < TimeSpan.FromSeconds(20))
                {
                    if (!_messages.TryTake(out var msg))
                    {
                        await Task.Delay(100);
                        continue;
                    }
                    _seen.Add(msg);
                    if (match(msg)) found = msg;
                }
                Assert.NotNull(found);
                return found;
            }

            /// <summary>The events raised so far (RaiseEventAsync: an EventCosInfo).</summary>
            public IList<EventCosInfo> Events()
            {
                while (_messages.TryTake(out var msg, 1000)) _seen.Add(msg);
                // The loop above takes messages until none arrives for a second. Only event-called
                // messages are kept, each EventInfo deserialized as an EventCosInfo.
                return _seen.Where(m => m.Header.MessageType == (int)IpcEvents.IED_EVENT_CALLED_MSG)
                    .Select(m => JsonSerializer.Deserialize<EventCosInfo>(m.Body.EventInfo)).ToList();
            }

            public async Task<EventCosInfo> WaitFor(Func<EventCosInfo, bool> match)
            {
                // Only event-called messages are tested, since other message types carry a
                // different EventInfo payload.
                var msg = await Next(m => m.Header.MessageType == (int)IpcEvents.IED_EVENT_CALLED_MSG
                    && match(JsonSerializer.Deserialize<EventCosInfo>(m.Body.EventInfo)));
                return JsonSerializer.Deserialize<EventCosInfo>(msg.Body.EventInfo);
            }

            /// <summary>A controller's change-of-state packet as the connection passes it on (a CommsMsg).</summary>
            public async Task<CommsMsg> WaitForCos(int controllerId)
            {
                // Only code-report messages are matched, and only those whose CommsMsg names this
                // controller.
                var msg = await Next(m => m.Header.MessageType == (int)IpcEvents.IED_EVENT_CODE_REPORT_MSG
                    && JsonSerializer.Deserialize<CommsMsg>(m.Body.EventInfo).ControllerId == controllerId);
                return JsonSerializer.Deserialize<CommsMsg>(msg.Body.EventInfo);
            }

            public void Dispose()
            {
                _channel.Dispose();
                _connection.Dispose();
            }
        }

        #endregion
    }
}
