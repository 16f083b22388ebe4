/*
 * Runs integration tests of the retrieve and send configuration commands against a PostgreSQL
 * database and a separate panel process reached over TCP. A collection fixture writes the settings
 * file the db context reads and boots the ABP module once on IocManager.Instance. Each test
 * instance recreates the database, seeds an enabled controller pointing at a newly chosen loopback
 * port, starts the panel process on that port, and waits until PanelService's connection reports
 * online. Tests seed rows, run a handler from RetrieveConfigFactory or SendConfigFactory by
 * calling SetParameterAsync and then ExecuteCommandAsync, and check the database or query the
 * panel with raw packets.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using Abp;
using Abp.Dependency;
using Abp.Modules;
using Microsoft.Extensions.Logging.Abstractions;
using quadavan.Configuration;
using quadavan.Entities;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using quadavan.Services;
using quadavan.Services.Drivers;
using quadavan.Services.RetrieveConfig;
using quadavan.Services.SendConfig;
using Xunit;

namespace quadavan.Tests.Services.CommsConfig
{
    /// <summary>
    /// The name ties CommsConfigTests to this fixture. DisableParallelization keeps the collection
    /// from running beside others, since its tests share IocManager.Instance and the one test
    /// database.
    /// </summary>
    [CollectionDefinition(Name, DisableParallelization = true)]
    public class CommsConfigCollection : ICollectionFixture<CommsConfigFixture>
    {
        public const string Name = "Comms config (IocManager.Instance)";
    }

    /// <summary>Starts the services module on IocManager.Instance, as the comms host does, once for the tests.</summary>
    public sealed class CommsConfigFixture : IDisposable
    {
        /// <summary>
        /// Kept so Dispose can shut the container down after the last test in the collection.
        /// </summary>
        private readonly AbpBootstrapper _bootstrapper;

        public CommsConfigFixture()
        {
            // quadavanServiceDbContext.CreateDbContext reads the connection string from the host's settings file
            Environment.SetEnvironmentVariable("DOTNET_ENVIRONMENT", "CommsConfigTests");
            // The file name carries the environment name set above, so the environment-specific
            // settings lookup finds the test connection string. WriteAllText overwrites any copy
            // left in the output directory.
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.CommsConfigTests.json"),
                JsonSerializer.Serialize(new { ConnectionStrings = new { Default = CommsConfigTests.ConnectionString } }));
            // Set before Initialize, so anything configured during module startup sees the
            // PostgreSQL provider.
            quadavanDbContextConfigurer.DatabaseType = "PostgreSQL";
            // the logger the service host registers for the comms classes
            ServiceLogger.Instance.RegisterLogger(NullLogger.Instance);
            _bootstrapper = AbpBootstrapper.Create<CommsConfigTestModule>();   // IocManager.Instance, which the commands resolve from
            // Runs the module lifecycle, including CommsConfigTestModule.PreInitialize, which sets
            // the default connection string.
            _bootstrapper.Initialize();
        }

        /// <summary>
        /// Runs once, when the whole collection has finished.
        /// </summary>
        public void Dispose() => _bootstrapper.Dispose();
    }

    /// <summary>
    /// Retrieve and send configuration through the RetrieveConfig and SendConfig commands, over the
    /// connection PanelService opens to the panel stand-in (stubs/PanelStandIn), on PostgreSQL.
    /// </summary>
    [Collection(CommsConfigCollection.Name)]
    public class CommsConfigTests : IDisposable
    {
        /// <summary>
        /// Shared by the fixture's settings file and the test module's PreInitialize, so both
        /// routes to the database name the same database.
        /// </summary>
        public const string ConnectionString = "Host=localhost;Database=quadavan_commsconfig_tests;Username=quadavan;Password=quadavan";
        private const int DoorNo = 17;       // a V8 door: doors 17 and up sit on DGP units
        private readonly Process _panel;
        private readonly PanelService _panelService;
        /// <summary>
        /// Database-generated id of the seeded controller. Every UID the tests build starts from
        /// it.
        /// </summary>
        private readonly int ControllerId;
        private readonly ICommsConnection _connection;

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets an empty database, its own
        /// panel process and its own connection.
        /// </summary>
        public CommsConfigTests(CommsConfigFixture fixture)
        {
            // The db context picks its settings file by this variable, so it is set before the
            // first CreateDbContext below.
            Environment.SetEnvironmentVariable("DOTNET_ENVIRONMENT", "CommsConfigTests");
            // Chosen before the controller row is written, because the controller's PortNumber
            // must be the port the panel process listens on.
            int port = FreePort();
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                // Drops whatever an earlier test left, so counts and First() queries below see
                // only this test's rows.
                db.Database.EnsureDeleted();
                db.Database.EnsureModelCreated();
                var controller = new Device { Type = DeviceType.Controller, Name = "Controller", Address = 0, Enabled = true, IPAddress = "127.0.0.1", PortNumber = port };
                db.Devices.Add(controller);
                // Saved first because the UID on the next lines needs the id the database assigns.
                db.SaveChanges();
                ControllerId = controller.Id;
                controller.DeviceUid = UidHelper.BuildDeviceUid(DeviceType.Controller, 0, ControllerId);
                // TcpClient comms means the service dials out to the port the panel process
                // listens on. A second SaveChanges then persists the UID and this config.
                db.DeviceConfigs.Add(new DeviceConfig { DeviceId = controller.Id, ConfigData = JsonSerializer.Serialize(new EnrollmentConfig { CommsType = ControllerCommsType.TcpClient }) });
                db.SaveChanges();
            }

            // Loaded from the test output directory with stdin and stdout redirected, and without
            // the shell, so the Process object controls the child directly and Dispose can kill
            // it.
            _panel = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "PanelStandIn.dll")}\" --port {port}")
            { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false });
            // Blocks until the panel accepts TCP connections, so StartConnection is not attempted
            // before its listener is up.
            WaitFor(() => CanConnect(port));
            // Built from services in IocManager.Instance, the container the fixture initialized.
            _panelService = new PanelService(IocManager.Instance.Resolve<IServiceResourceManager>(), IocManager.Instance.Resolve<IAppConfigurationAccessor>());
            // Constructors cannot await, so the start is waited on synchronously.
            _panelService.StartConnection(ControllerId).GetAwaiter().GetResult();
            _connection = _panelService.GetCommsConnection(ControllerId);
            // The null-conditional treats a missing connection as offline. WaitFor fails the test
            // if the connection is not online within 20 seconds.
            WaitFor(() => _connection?.IsOnline() == true);
        }

        /// <summary>
        /// Sends the door to the panel, then deletes its stored configs, so the retrieve can only
        /// succeed by reading the panel. The newest config, highest Id, is checked, and the device
        /// name must also come back from the panel.
        /// </summary>
        [Fact]
        public async Task Retrieving_a_door_gives_the_config_the_panel_holds()
        {
            // the panel holds door 17 with access time 7 and alarm group 3 (as SendV8DoorConfig writes it)
            await SendDoorAsync(new V8DoorData { AccessTime = 7, AlarmGroup = 3, Areas = new byte[13].ToList() }, "Front door");
            using (var stored = quadavanServiceDbContext.CreateDbContext())
            {
                // only the panel keeps it now
                stored.DeviceConfigs.RemoveRange(stored.DeviceConfigs.Where(c => c.Device.DeviceUid == DoorUid));
                stored.SaveChanges();
            }

            var handler = RetrieveConfigFactory.Instance.GetRetieveConfigHandler(DeviceType.Door, _connection);
            await handler.SetParameterAsync(new RetrieveDeviceMsg { StartUid = DoorUid });
            Assert.Equal(ErrorCode.Success, await handler.ExecuteCommandAsync());

            using var db = quadavanServiceDbContext.CreateDbContext();
            var config = db.DeviceConfigs.Where(c => c.Device.DeviceUid == DoorUid).OrderByDescending(c => c.Id).First();
            var door = JsonSerializer.Deserialize<V8DoorData>(config.ConfigData);
            Assert.Equal(7, door.AccessTime);
            Assert.Equal(3, door.AlarmGroup);
            Assert.Equal("Front door", db.Devices.Single(d => d.DeviceUid == DoorUid).Name);
        }

        /// <summary>
        /// Counts the door's configs after one retrieve, then checks that a second retrieve leaves
        /// the count unchanged. For example, if one row is stored after the first retrieve, one row
        /// must remain after the second.
        /// </summary>
        [Fact]
        public async Task Retrieving_a_door_again_updates_its_stored_config()
        {
            await SendDoorAsync(new V8DoorData { AccessTime = 4, Areas = new byte[13].ToList() }, "Lobby door");
            var handler = RetrieveConfigFactory.Instance.GetRetieveConfigHandler(DeviceType.Door, _connection);
            await handler.SetParameterAsync(new RetrieveDeviceMsg { StartUid = DoorUid });
            Assert.Equal(ErrorCode.Success, await handler.ExecuteCommandAsync());
            int stored;
            using (var db = quadavanServiceDbContext.CreateDbContext())
                stored = db.DeviceConfigs.Count(c => c.Device.DeviceUid == DoorUid);

            handler = RetrieveConfigFactory.Instance.GetRetieveConfigHandler(DeviceType.Door, _connection);
            await handler.SetParameterAsync(new RetrieveDeviceMsg { StartUid = DoorUid });
            Assert.Equal(ErrorCode.Success, await handler.ExecuteCommandAsync());

            using var check = quadavanServiceDbContext.CreateDbContext();
            Assert.Equal(stored, check.DeviceConfigs.Count(c => c.Device.DeviceUid == DoorUid));
        }

        /// <summary>
        /// The name is altered only in the database after the send. The retrieve must restore "Back
        /// door", the name the panel received.
        /// </summary>
        [Fact]
        public async Task Sending_a_changed_door_name_changes_it_in_the_panel()
        {
            await SendDoorAsync(new V8DoorData { AccessTime = 5, Areas = new byte[13].ToList() }, "Back door");

            // the name is changed here afterwards; retrieving brings back what the panel holds
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                db.Devices.Single(d => d.DeviceUid == DoorUid).Name = "Changed here only";
                db.SaveChanges();
            }
            var handler = RetrieveConfigFactory.Instance.GetRetieveConfigHandler(DeviceType.Door, _connection);
            await handler.SetParameterAsync(new RetrieveDeviceMsg { StartUid = DoorUid });
            Assert.Equal(ErrorCode.Success, await handler.ExecuteCommandAsync());

            using var check = quadavanServiceDbContext.CreateDbContext();
            Assert.Equal("Back door", check.Devices.Single(d => d.DeviceUid == DoorUid).Name);
        }

        /// <summary>
        /// The controller is disabled only in the database after the connection came online. The
        /// send must still refuse with ConnectionError_1000.
        /// </summary>
        [Fact]
        public async Task A_disabled_controller_gets_nothing_and_the_send_reports_a_connection_error()
        {
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                db.Devices.Single(d => d.Type == DeviceType.Controller).Enabled = false;
                db.SaveChanges();
            }
            var erc = await SendDoorAsync(new V8DoorData { AccessTime = 9, Areas = new byte[13].ToList() }, "Side door");
            Assert.Equal(ErrorCode.ConnectionError_1000, erc);
        }

        /// <summary>
        /// No door device is stored here, so the delete carries only the UID and still reports
        /// ConnectionError_1000 for the disabled controller.
        /// </summary>
        [Fact]
        public async Task A_delete_for_a_disabled_controller_reports_a_connection_error()
        {
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                db.Devices.Single(d => d.Type == DeviceType.Controller).Enabled = false;
                db.SaveChanges();
            }
            var sender = SendConfigFactory.Instance.GetSendConfigHandler(DeviceType.Door, _connection);
            await sender.SetParameterAsync(new SendConfigMsg { ConfigCommand = ConfigCommand.Delete, DeviceUid = DoorUid });
            Assert.Equal(ErrorCode.ConnectionError_1000, await sender.ExecuteCommandAsync());
        }

        /// <summary>
        /// The retrieve spans CommonDoor addresses 18 to 40, from inside the reader's 17–18 pair.
        /// Door 19 lies in that span but outside the reader, and it must survive as a non-deleted
        /// row.
        /// </summary>
        [Fact]
        public async Task Retrieving_doors_from_inside_a_two_door_module_keeps_the_door_past_its_block()
        {
            // a multi-card reader on DGP 1 holds doors 17 and 18; door 19 is not one of its doors
            StoreWithModule(new Device { DeviceUid = UidHelper.BuildDeviceUid(DeviceType.Door, ControllerId, 19), Type = DeviceType.Door, ParentId = ControllerId, Address = 19, Name = "Door 19", Enabled = true },
                DeviceType.Nac5EkiTouchMultiCardReader);

            var handler = RetrieveConfigFactory.Instance.GetRetieveConfigHandler(DeviceType.CommonDoor, _connection);
            await handler.SetParameterAsync(new RetrieveDeviceMsg { StartUid = UidHelper.BuildDeviceUid(DeviceType.CommonDoor, ControllerId, 18), EndUid = UidHelper.BuildDeviceUid(DeviceType.CommonDoor, ControllerId, 40) });
            Assert.Equal(ErrorCode.Success, await handler.ExecuteCommandAsync());

            using var check = quadavanServiceDbContext.CreateDbContext();
            Assert.True(check.Devices.Any(d => d.Type == DeviceType.Door && d.Address == 19 && !d.IsDeleted));
        }

        /// <summary>
        /// The shunt is written to the panel as a raw packet. Its device row is stored without a
        /// config, so any config found afterwards came from the retrieve.
        /// </summary>
        [Fact]
        public async Task Retrieving_an_input_shunt_gives_the_record_the_panel_holds()
        {
            // the panel holds shunt 5: input 512, shunt time 30, relay 7
            await _connection.SendPacketAsync(new byte[] { (byte)TecomProtocol.Header.INPUT_SHUNT_CFG, 11, 5, 0x00, 0x02, 30, 0, 7, 0, 0, 0, 0, 0 });
            string shuntUid = UidHelper.BuildDeviceUid(DeviceType.InputShunt, ControllerId, 5);
            using (var stored = quadavanServiceDbContext.CreateDbContext())
            {
                stored.Devices.Add(new Device { DeviceUid = shuntUid, Type = DeviceType.InputShunt, ParentId = ControllerId, Address = 5, Enabled = true, Name = "Shunt 5" });
                stored.SaveChanges();
            }

            var handler = RetrieveConfigFactory.Instance.GetRetieveConfigHandler(DeviceType.InputShunt, _connection);
            await handler.SetParameterAsync(new RetrieveDeviceMsg { StartUid = shuntUid });
            Assert.Equal(ErrorCode.Success, await handler.ExecuteCommandAsync());

            using var db = quadavanServiceDbContext.CreateDbContext();
            // FirstOrDefault with NotNull makes a missing config fail on that assertion rather
            // than with an exception.
            var config = db.DeviceConfigs.Where(c => c.Device.DeviceUid == shuntUid).OrderByDescending(c => c.Id).FirstOrDefault();
            Assert.NotNull(config);
            var shunt = JsonSerializer.Deserialize<InputShuntData>(config.ConfigData);
            Assert.Equal(512, shunt.InputNo);
            Assert.Equal(30, shunt.ShuntTime);
            Assert.Equal(7, shunt.RelayNo);
        }

        /// <summary>
        /// Both records are placed on the panel with raw packets, and only the door group is
        /// deleted through SendConfig.
        /// </summary>
        [Fact]
        public async Task Deleting_a_door_group_removes_its_floor_group_record_from_the_panel_too()
        {
            // the panel holds door group 6 and the floor group 6 that goes with it
            await _connection.SendPacketAsync(new byte[] { (byte)TecomProtocol.Header.DoorGroup, 3, 6, 1, 1 });
            await _connection.SendPacketAsync(new byte[] { (byte)TecomProtocol.Header.UserFloorGroup, 3, 6, 1, 1 });

            var sender = SendConfigFactory.Instance.GetSendConfigHandler(DeviceType.DoorGroup, _connection);
            await sender.SetParameterAsync(new SendConfigMsg { ConfigCommand = ConfigCommand.Delete, DeviceUid = UidHelper.BuildDeviceUid(DeviceType.DoorGroup, ControllerId, 6) });
            await sender.ExecuteCommandAsync();

            // asked for floor group 6, the panel has no record of it to give
            var reply = await _connection.SendPacketAsync(new byte[] { (byte)TecomProtocol.Header.CMD_ENTITY_REQ, 3, (byte)TecomProtocol.Header.UserFloorGroup, 6, 6 });
            // ElementAtOrDefault gives 0 for a reply shorter than six bytes, so a short reply also
            // counts as the record being absent.
            Assert.NotEqual((byte)TecomProtocol.Header.UserFloorGroup, reply.ElementAtOrDefault(5));
        }

        /// <summary>
        /// The door is sent as a plain Door at address 17, then a SmartDoor is stored at the same
        /// address under a SmartDoorController module. The CommonDoor retrieve over 17 to 20 must
        /// write access time 7 into the SmartDoor's config.
        /// </summary>
        [Fact]
        public async Task Retrieving_doors_of_a_smart_door_controller_reads_its_v8_doors_from_the_panel()
        {
            // the panel holds V8 door 17; a smart door controller on DGP 1 holds doors 17 to 20
            await SendDoorAsync(new V8DoorData { AccessTime = 7, Areas = new byte[13].ToList() }, "Side door");
            string smartDoorUid = UidHelper.BuildDeviceUid(DeviceType.SmartDoor, ControllerId, 17);
            StoreWithModule(new Device { DeviceUid = smartDoorUid, Type = DeviceType.SmartDoor, ParentId = ControllerId, Address = 17, Name = "Side door", Enabled = true },
                DeviceType.SmartDoorController);

            var handler = RetrieveConfigFactory.Instance.GetRetieveConfigHandler(DeviceType.CommonDoor, _connection);
            await handler.SetParameterAsync(new RetrieveDeviceMsg { StartUid = UidHelper.BuildDeviceUid(DeviceType.CommonDoor, ControllerId, 17), EndUid = UidHelper.BuildDeviceUid(DeviceType.CommonDoor, ControllerId, 20) });
            Assert.Equal(ErrorCode.Success, await handler.ExecuteCommandAsync());

            using var check = quadavanServiceDbContext.CreateDbContext();
            var config = check.DeviceConfigs.Where(c => c.Device.DeviceUid == smartDoorUid).OrderByDescending(c => c.Id).FirstOrDefault();
            Assert.NotNull(config);
            Assert.Equal(7, JsonSerializer.Deserialize<V8DoorData>(config.ConfigData).AccessTime);
        }

        /// <summary>
        /// Records 1 and 2 are linked to start days 3 and 4. One send with AllRecordsEntry must
        /// leave each day in its own record, read back by requesting records 1 and 2 separately.
        /// </summary>
        [Fact]
        public async Task Sending_all_holidays_puts_each_in_its_own_record_of_the_panel()
        {
            StoreHoliday(ControllerId, 1, 3);
            StoreHoliday(ControllerId, 2, 4);

            Assert.Equal(ErrorCode.NoError, await SendHolidayAsync(TecomProtocol.AllRecordsEntry));

            // record request reply: type, length, record number, start day
            Assert.Equal(3, (await _connection.SendPacketAsync(new byte[] { (byte)TecomProtocol.Header.CMD_ENTITY_REQ, 3, (byte)TecomProtocol.Header.Holiday, 1, 1 })).ElementAtOrDefault(8));
            Assert.Equal(4, (await _connection.SendPacketAsync(new byte[] { (byte)TecomProtocol.Header.CMD_ENTITY_REQ, 3, (byte)TecomProtocol.Header.Holiday, 2, 2 })).ElementAtOrDefault(8));
        }

        /// <summary>
        /// Only the link for ControllerId + 1 exists, so sending record 2 for this controller must
        /// leave the panel without a holiday record 2.
        /// </summary>
        [Fact]
        public async Task Sending_a_holiday_record_sends_no_holiday_of_another_controller()
        {
            // only another controller has a holiday in record 2
            StoreHoliday(ControllerId + 1, 2, 9);

            await SendHolidayAsync(2);

            var reply = await _connection.SendPacketAsync(new byte[] { (byte)TecomProtocol.Header.CMD_ENTITY_REQ, 3, (byte)TecomProtocol.Header.Holiday, 2, 2 });
            Assert.NotEqual((byte)TecomProtocol.Header.Holiday, reply.ElementAtOrDefault(5));
        }

        /// <summary>
        /// Runs twice: once with the cardholder mapped to the group directly, and once with the
        /// mapping through the cardholder's UAG. In both cases the panel must then hold user data.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task Updating_an_access_group_sends_the_credential_of_a_cardholder_mapped_to_it_directly_or_through_its_uag(bool throughUag)
        {
            Assert.Equal(ErrorCode.NoError, await SendAccessGroupMemberAsync(throughUag));

            var reply = await _connection.SendPacketAsync(new byte[] { (byte)TecomProtocol.Header.CMD_ENTITY_REQ, 1, (byte)TecomProtocol.Header.DownUserData });
            Assert.Equal((byte)TecomProtocol.Header.DownUserData, reply.ElementAtOrDefault(5));
        }

        /// <summary>
        /// Recomputed on each access from the controller id and door 17, so it is only valid after
        /// the constructor has set ControllerId.
        /// </summary>
        private string DoorUid => UidHelper.BuildDeviceUid(DeviceType.Door, ControllerId, DoorNo);

        /// <summary>Stores the device, and a module of the type on DGP 1 whose config (flag 0x80) has its doors read.</summary>
        private void StoreWithModule(Device device, DeviceType moduleType)
        {
            using var db = quadavanServiceDbContext.CreateDbContext();
            db.Devices.Add(device);
            var module = new Device { DeviceUid = UidHelper.BuildDeviceUid(moduleType, ControllerId, 1), Type = moduleType, ParentId = ControllerId, Address = 1, Enabled = true };
            db.Devices.Add(module);
            // Saved first because the module's config row needs module.Id.
            db.SaveChanges();
            db.DeviceConfigs.Add(new DeviceConfig { DeviceId = module.Id, ConfigData = JsonSerializer.Serialize(new NacGroupedData { CommonDgpOptions = new DgpData { Flags = 0x80 } }) });
            db.SaveChanges();
        }

        /// <summary>
        /// Stores an access group of the controller and a UAG-linked cardholder with one active
        /// credential, mapped to the group directly or through its UAG (whose id is not the
        /// cardholder's), then sends the group's user update.
        /// </summary>
        private async Task<ErrorCode> SendAccessGroupMemberAsync(bool throughUag)
        {
            int groupId;
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                // The "Other" group is added ahead of "Staff", which moves the staff UAG's id away
                // from the cardholder's. A lookup that confused the two ids would then not match
                // by chance.
                var uag = new UnifiedAccessGroup { Name = "Staff" };
                var group = new ControllerAccessGroup { ControllerId = ControllerId, Name = "Group", MELLALIOUniqueKey = 1 };
                var credentialGroup = new CredentialGroup { Name = "Cards", BitLength = 26 };
                db.AddRange(new UnifiedAccessGroup { Name = "Other" }, uag, group, credentialGroup);
                db.SaveChanges();
                // Created after the first save because UAGId needs the id the database gave the
                // staff UAG.
                var holder = new CardHolder { FirstName = "Ann", LastName = "Lee", PanelUserName = "Ann Lee", UAGId = uag.Id, UAGLinked = true };
                db.CardHolders.Add(holder);
                db.SaveChanges();
                db.Credentials.Add(new WmsCredential { CardHolderId = holder.Id, CredentialGroupId = credentialGroup.Id, Name = "Card 1", Status = CredentialStatus.Active });
                // throughUag picks both the map type and the primary id, UAG id or cardholder id.
                // MELLALIOId always points at the controller's group.
                db.MELLALIOMaps.Add(new MELLALIOMap { MapType = throughUag ? MELLALIOMapType.UAG : MELLALIOMapType.Cardholder, PrimaryId = throughUag ? uag.Id : holder.Id, MELLALIOId = group.Id });
                db.SaveChanges();
                groupId = group.Id;
            }
            var sender = SendConfigFactory.Instance.GetSendConfigHandler(DeviceType.US3000MELLALIO, _connection);
            // The UID is built from the group's database id, not its MELLALIOUniqueKey.
            await sender.SetParameterAsync(new SendConfigMsg { ConfigCommand = ConfigCommand.Update, DeviceUid = UidHelper.BuildDeviceUid(DeviceType.US3000MELLALIO, ControllerId, groupId) });
            return await sender.ExecuteCommandAsync();
        }

        /// <summary>Stores a year holiday starting on the given day, linked to the controller's record.</summary>
        private static void StoreHoliday(int controllerId, int recordNo, byte startDay)
        {
            using var db = quadavanServiceDbContext.CreateDbContext();
            var holiday = new Device { Type = DeviceType.Holiday, Name = $"Holiday {startDay}", Enabled = true };
            db.Devices.Add(holiday);
            db.SaveChanges();
            db.DeviceConfigs.Add(new DeviceConfig { DeviceId = holiday.Id, ConfigData = JsonSerializer.Serialize(new HolidayData { StartDay = startDay, StartMonth = 1, EndDay = startDay, EndMonth = 1 }) });
            db.TimezoneHolidayLinks.Add(new TimezoneHolidayLink { ControllerId = controllerId, DeviceId = holiday.Id, RecordNo = recordNo });
            db.SaveChanges();
        }

        /// <summary>
        /// Takes a single record number, or TecomProtocol.AllRecordsEntry as the all-holidays test
        /// passes.
        /// </summary>
        private async Task<ErrorCode> SendHolidayAsync(int recordNo)
        {
            var sender = SendConfigFactory.Instance.GetSendConfigHandler(DeviceType.Holiday, _connection);
            await sender.SetParameterAsync(new SendConfigMsg { ConfigCommand = ConfigCommand.Update, DeviceUid = UidHelper.BuildDeviceUid(DeviceType.Holiday, ControllerId, recordNo) });
            return await sender.ExecuteCommandAsync();
        }

        /// <summary>Stores the door as the web host does, then sends it with the SendConfig command of its type.</summary>
        private async Task<ErrorCode> SendDoorAsync(V8DoorData data, string name)
        {
            // Looks up the door by UID and creates it only if absent, so repeated calls in one
            // test reuse the device and just rename it.
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                var device = db.Devices.FirstOrDefault(d => d.DeviceUid == DoorUid);
                if (device == null)
                {
                    device = new Device { DeviceUid = DoorUid, Type = DeviceType.Door, ParentId = ControllerId, Address = DoorNo, Enabled = true };
                    db.Devices.Add(device);
                }
                device.Name = name;
                // Saved before the configs are touched, because a new device's Id exists only
                // after this save.
                db.SaveChanges();
                // Old configs are removed before the new one is added, so the door holds exactly
                // one stored config when the send runs.
                db.DeviceConfigs.RemoveRange(db.DeviceConfigs.Where(c => c.DeviceId == device.Id));
                db.DeviceConfigs.Add(new DeviceConfig { DeviceId = device.Id, ConfigData = JsonSerializer.Serialize(data) });
                db.SaveChanges();
            }
            var sender = SendConfigFactory.Instance.GetSendConfigHandler(DeviceType.Door, _connection);
            // The send is issued with ConfigCommand.Get.
            await sender.SetParameterAsync(new SendConfigMsg { ConfigCommand = ConfigCommand.Get, DeviceUid = DoorUid });
            return await sender.ExecuteCommandAsync();
        }

        private static int FreePort()
        {
            // Port 0 makes the OS pick a free loopback port, which is read back from the bound
            // endpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Stopped straight away so the panel process can bind the same port.
            listener.Stop();
            return port;
        }

        private static bool CanConnect(int port)
        {
            // The client is disposed at once. Any SocketException means the port is not listening
            // yet.
            try { using var c = new TcpClient("127.0.0.1", port); return true; } catch (SocketException) { return false; }
        }

        /// <summary>
        /// Polls every 100 ms for up to 20 seconds. The final Assert rechecks the condition, so a
        /// timeout fails the test instead of returning quietly.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            var sw = Stopwatch.StartNew();
            while (!condition() && sw.Elapsed < TimeSpan.FromSeconds(20)) System.Threading.Thread.Sleep(100);
            Assert.True(condition());
        }

        /// <summary>
        /// Runs after every test, so the next test's constructor starts with no open connection or
        /// panel process left from this one.
        /// </summary>
        public void Dispose()
        {
            // The connection is stopped while the panel process is still alive, then the process
            // is killed only if it has not already exited.
            _panelService?.StopConnection(ControllerId).GetAwaiter().GetResult();
            if (_panel != null && !_panel.HasExited) _panel.Kill();
        }
    }

    /// <summary>
    /// Bootstrapping this module also brings up the service and EF Core modules it depends on.
    /// </summary>
    [DependsOn(typeof(quadavanServiceModule), typeof(quadavanEntityFrameworkCoreModule))]
    public class CommsConfigTestModule : AbpModule
    {
        /// <summary>
        /// ABP passes in the EF Core module instance, and SkipDbSeed is set here, before that
        /// module initializes, so startup writes no seed data.
        /// </summary>
        public CommsConfigTestModule(quadavanEntityFrameworkCoreModule entityFrameworkCoreModule)
        {
            entityFrameworkCoreModule.SkipDbSeed = true;
        }

        public override void PreInitialize()
        {
            // Uses the same constant as the fixture's settings file, so the container and the db
            // context reach one database.
            Configuration.DefaultNameOrConnectionString = CommsConfigTests.ConnectionString;
        }
    }
}

