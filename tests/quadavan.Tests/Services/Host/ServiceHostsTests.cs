using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using Abp.Dependency;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using quadavan.Configuration;
using quadavan.Entities;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using quadavan.Services;
using quadavan.Tests.Services.CommsConfig;
using Xunit;

namespace quadavan.Tests.Services.Host
{
    /// <summary>
    /// The three service hosts as the README starts them (`quadavan.ServiceCore.dll [Event|Video]`, each its own
    /// process), on a database of their own. No licence is made, so the service distribution answers the comms host's
    /// registration and the video service's licence check with NotLicensed.
    /// </summary>
    [Collection(CommsConfigCollection.Name)]
    public class ServiceHostsTests : IDisposable
    {
        private const string ConnectionString = "Host=localhost;Database=quadavan_servicehosts_tests;Username=quadavan;Password=quadavan";
        private const int ControllerId = 901;   // none of the other tests' controllers
        private const int DoorNo = 3;
        private readonly BlockingCollection<string> _output = new BlockingCollection<string>();
        private Process _host;
        private Process _panel;
        private PanelService _panelService;

        public ServiceHostsTests()
        {
            Environment.SetEnvironmentVariable("DOTNET_ENVIRONMENT", "ServiceHostsTests");
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.ServiceHostsTests.json"),
                JsonSerializer.Serialize(new { ConnectionStrings = new { Default = ConnectionString } }));
            using var db = quadavanServiceDbContext.CreateDbContext();
            db.Database.EnsureDeleted();
            db.Database.EnsureModelCreated();
        }

        /// <summary>
        /// A controller connection of the panel service to the panel stand-in (stubs/PanelStandIn), opened as the comms
        /// tests open it: a door that the stand-in unlocks reaches the event host over RabbitMQ and is written to the
        /// history log. The resource of the device types' default event categories is not in the source, so the
        /// door carries the event category an operator gives a device (UmsEventCategory).
        /// </summary>
        [Fact]
        public async Task A_door_the_panel_unlocks_is_written_to_the_history_log_by_the_event_host()
        {
            int port = FreePort();
            _panel = Start("PanelStandIn.dll", $"--port {port} --password 1234");
            await WaitForLine("listening");
            string doorUid = UidHelper.BuildDeviceUid(DeviceType.Door, ControllerId, DoorNo);
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                db.Devices.Add(new Device { Id = ControllerId, DeviceUid = UidHelper.BuildDeviceUid(DeviceType.Controller, 0, ControllerId), Type = DeviceType.Controller, Name = "Controller", Enabled = true, TenantId = 1, IPAddress = "127.0.0.1", PortNumber = port });
                db.DeviceConfigs.Add(new DeviceConfig { DeviceId = ControllerId, ConfigData = JsonSerializer.Serialize(new EnrollmentConfig { CommsType = ControllerCommsType.TcpClient, SecurityPassword = "1234" }) });
                var door = new Device { DeviceUid = doorUid, Type = DeviceType.Door, ParentId = ControllerId, Address = DoorNo, Name = "Front door", Enabled = true, TenantId = 1 };
                db.Devices.Add(door);
                db.SaveChanges();
                db.EventCategories.Add(new EventCategory { DeviceId = door.Id, EventCode = EventCode.DoorOutput, Priority = 5, LogToHistory = true, TenantId = 1 });
                db.SaveChanges();
            }
            _host = Start("quadavan.ServiceCore.dll", "Event");
            await WaitForLine("StatusWorker(s)");   // started after the event workers
            _panelService = new PanelService(IocManager.Instance.Resolve<IServiceResourceManager>(), IocManager.Instance.Resolve<IAppConfigurationAccessor>());
            await _panelService.StartConnection(ControllerId);
            await WaitFor(() => _panelService.GetCommsConnection(ControllerId)?.IsOnline() == true);

            await _panel.StandardInput.WriteLineAsync($"door {DoorNo} unlock");

            await WaitFor(() => { using var db = quadavanServiceDbContext.CreateDbContext(); return db.HistoryLogs.Any(h => h.EventUid == doorUid); });
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                var logged = db.HistoryLogs.Single(h => h.EventUid == doorUid);
                Assert.Equal((int)EventCode.DoorOutput, logged.EventCode);
                Assert.Equal(ControllerId, logged.ControllerId);
                Assert.Equal(5, logged.Priority);
            }
        }

        [Fact]
        public async Task Without_a_licence_the_comms_host_is_refused_by_the_service_distribution()
        {
            _host = Start("quadavan.ServiceCore.dll", "");

            await WaitForLine("Panel service is not registered with the service distribution NotLicensed");
            Assert.False(_host.HasExited);
        }

        /// <summary>
        /// The licence update that LicenseAppService.ApplyLicenseInfo sends (ServiceDistributionClient.UpdateLordaVoLicense),
        /// looked up as the service distribution looks up its handler, runs LicenseServiceHandler's update: with no
        /// licence in the database the cached copy goes.
        /// </summary>
        [Fact]
        public async Task The_licence_update_an_operator_applies_reaches_the_licence_handler()
        {
            var cache = new MemoryDistributedCache(Options.Create(new MemoryDistributedCacheOptions()));
            await cache.SetStringAsync(ServiceDistnConsts.WmsPlusLicenseKey, "a copy the database no longer holds");
            var update = new IpcMsg<object>(IpcMessageType.UpdateLordaVoLicenseCache);

            var handler = ServiceFactory.Instance.CreateServiceHandler((IpcMsgType)update.Header.MessageType, cache, NullLogger.Instance);
            await handler.HandleServiceRequestAsync(JsonSerializer.SerializeToUtf8Bytes(update));

            Assert.Null(await cache.GetStringAsync(ServiceDistnConsts.WmsPlusLicenseKey));
        }

        /// <summary>
        /// The hosts' keep-alive asks whether their server is still in the service distribution's list; one the
        /// list no longer holds must register again.
        /// </summary>
        [Fact]
        public async Task A_comms_server_no_longer_in_the_registered_list_is_not_taken_as_registered()
        {
            var cache = new MemoryDistributedCache(Options.Create(new MemoryDistributedCacheOptions()));
            await cache.SetStringAsync("RegisteredPanelServers", JsonSerializer.Serialize(new[] { new ControllerServerInfo { ServerId = 2 } }));
            var registration = new ServiceRegisterResponseMsg { ServerId = 1, QueueName = ServiceDistnHelper.GetPanelServerQueue(1) };

            Assert.False(await quadavan.ServiceCore.WmsPlusServiceHost.IsCommServerRegistered(registration, cache, NullLogger<ServiceHostsTests>.Instance, new ServiceSettings()));
            Assert.True(await quadavan.ServiceCore.WmsPlusServiceHost.IsCommServerRegistered(new ServiceRegisterResponseMsg { ServerId = 2, QueueName = ServiceDistnHelper.GetPanelServerQueue(2) }, cache, NullLogger<ServiceHostsTests>.Instance, new ServiceSettings()));
        }

        [Fact]
        public async Task Without_a_licence_an_applied_licence_update_leaves_the_services_unlicensed()
        {
            _host = Start("quadavan.ServiceCore.dll", "");
            await WaitForLine("Panel service is not registered with the service distribution NotLicensed");

            await ServiceDistributionClient.UpdateLordaVoLicense();   // as LicenseAppService.ApplyLicenseInfo sends it
            await WaitForLine("HandleServiceRequestAsync Update");

            Assert.Null(await ServiceDistributionClient.GetLordaVoLicense());   // as the video and alarm services ask
            await WaitForLine("Panel service is not registered with the service distribution NotLicensed");
        }

        [Fact]
        public async Task Without_a_licence_the_video_host_starts_no_video_integration()
        {
            _host = Start("quadavan.ServiceCore.dll", "Video");

            await WaitForLine("ModIntegrationsSupport not licensed");
            Assert.False(_host.HasExited);
        }

        private Process Start(string dll, string arguments)
        {
            var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, dll)}\" {arguments}")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false, WorkingDirectory = AppContext.BaseDirectory,
            };
            // the host's settings: its own file names the database for the services' contexts, this one ABP's
            start.Environment["DOTNET_ENVIRONMENT"] = "ServiceHostsTests";
            start.Environment["ConnectionStrings__Default"] = ConnectionString;
            start.Environment["DatabaseType"] = "PostgreSQL";
            var process = Process.Start(start);
            process.OutputDataReceived += (_, e) => { if (e.Data != null) _output.Add(e.Data); };
            process.BeginOutputReadLine();
            return process;
        }

        private async Task WaitForLine(string text)
        {
            var sw = Stopwatch.StartNew();
            while (sw.Elapsed < TimeSpan.FromSeconds(60))
            {
                if (!_output.TryTake(out var line))
                    await Task.Delay(100);
                else if (line.Contains(text))
                    return;
            }
            Assert.Fail($"no \"{text}\" was written");
        }

        private static async Task WaitFor(Func<bool> condition)
        {
            var sw = Stopwatch.StartNew();
            while (!condition() && sw.Elapsed < TimeSpan.FromSeconds(30)) await Task.Delay(200);
            Assert.True(condition());
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            _panelService?.GetCommsConnection(ControllerId)?.StopConnection();
            foreach (var process in new[] { _host, _panel })
            {
                if (process != null && !process.HasExited) process.Kill(entireProcessTree: true);
            }
        }
    }
}
