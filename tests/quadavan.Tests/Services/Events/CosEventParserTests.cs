/*
 * Builds change-of-state frames byte by byte from the protocol helpers and feeds them to the event
 * parser, then checks the event code, device uid, name and extra text that come back. Each frame
 * is wrapped as a CommsMsg holding uppercase hex. It then goes to the parser's async path, to its
 * JSON path used for stored rows, or straight to a handler from the factory. The constructor
 * recreates the database and seeds a controller and one door at address DoorNo under it, so the
 * parser's device lookups find a name. EventsTestModule stops ABP seeding its own data and points
 * ABP's default connection at the same database.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Abp;
using Abp.Dependency;
using Abp.Modules;
using quadavan.Entities;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using quadavan.Services;
using Xunit;

namespace quadavan.Tests.Services.Events
{
    /// <summary>
    /// Change-of-state frames as the panel stand-in (stubs/PanelStandIn) sends them, parsed the way EventWorker
    /// parses what TcpConnection publishes (a CommsMsg with the frame in hex), on PostgreSQL. The services' database is
    /// named by a settings file chosen through DOTNET_ENVIRONMENT, which is process-wide, so the services' test classes
    /// share one collection and do not run side by side.
    /// </summary>
    [Collection("Services database")]
    public class CosEventParserTests : IDisposable
    {
        private const string ConnectionString = "Host=localhost;Database=quadavan_events_tests;Username=quadavan;Password=quadavan";
        /// <summary>
        /// ControllerId goes both into the seeded device uids and into each CommsMsg, which is how
        /// the parser ties a frame to these rows.
        /// </summary>
        private const int ControllerId = 1;
        private const int DoorNo = 3;
        private readonly AbpBootstrapper _bootstrapper;

        public CosEventParserTests()
        {
            // quadavanServiceDbContext.CreateDbContext reads the connection string from the host's settings file
            Environment.SetEnvironmentVariable("DOTNET_ENVIRONMENT", "EventsTests");
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.EventsTests.json"),
                JsonSerializer.Serialize(new { ConnectionStrings = new { Default = ConnectionString } }));
            quadavanDbContextConfigurer.DatabaseType = "PostgreSQL";
            _bootstrapper = AbpBootstrapper.Create<EventsTestModule>(options => options.IocManager = new IocManager());
            _bootstrapper.Initialize();
            using var db = quadavanServiceDbContext.CreateDbContext();
            db.Database.EnsureDeleted();
            db.Database.EnsureModelCreated();
            // The controller's uid has parent part 0, while the door's uid puts ControllerId in
            // the parent part and DoorNo in the address, so it matches the device byte of the
            // frames.
            var controller = new Device { DeviceUid = UidHelper.BuildDeviceUid(DeviceType.Controller, 0, ControllerId), Type = DeviceType.Controller, Name = "Controller", Address = 0, Enabled = true, TenantId = 1 };
            db.Devices.Add(controller);
            // This save gives controller.Id its value before the door row uses it as ParentId.
            db.SaveChanges();
            db.Devices.Add(new Device { DeviceUid = DoorUid, Type = DeviceType.Door, ParentId = controller.Id, Address = DoorNo, Name = "Front door", Enabled = true, TenantId = 1 });
            db.SaveChanges();
        }

        [Fact]
        public async Task A_door_unlocked_frame_gives_the_door_output_event_of_that_door()
        {
            var info = await CosEventParser.ParseEventAsync(Msg(CosFrame(134, DoorNo)), 0);   // 134: the panel's DoorUnlocked

            Assert.Equal(EventCode.DoorOutput, info.EventCode);
            Assert.Equal(DoorUid, info.DeviceUid);
            Assert.Equal("Front door", info.DeviceName);
            Assert.Equal(134, info.CosType);
        }

        [Fact]
        public async Task A_cos_type_that_no_handler_takes_is_reported_against_the_controller()
        {
            var info = await CosEventParser.ParseEventAsync(Msg(CosFrame(96, DoorNo)), 0);    // 96: UserDbFullRestored, no handler

            Assert.Equal(EventCode.Event, info.EventCode);
            Assert.Equal(UidHelper.BuildDeviceUid(DeviceType.Controller, 0, ControllerId), info.DeviceUid);
            // The extra text carries the COS type in hex: 96 is 0x60.
            Assert.Equal("0x60", info.EventInfoData.OtherInfo);
        }

        [Fact]
        public void A_stored_frame_of_a_cos_type_that_no_handler_takes_is_not_reported_as_access_granted()
        {
            // ParseEvent takes the CommsMsg as JSON, the form a stored row holds, and returns at
            // once rather than a task.
            var info = CosEventParser.ParseEvent(JsonSerializer.Serialize(Msg(CosFrame(96, DoorNo))));   // as EventCosWorker reads a stored row

            Assert.Equal(EventCode.Event, info.EventCode);
            Assert.Equal("0x60", info.EventInfoData.OtherInfo);
        }

        [Fact]
        public async Task A_frame_too_short_for_its_type_gives_a_debug_event()
        {
            // Taking the first 9 bytes cuts the frame inside the date, so the COS type byte at 11,
            // the device byte and the CRC are all gone.
            var frame = CosFrame(134, DoorNo)[..9];

            var info = await CosEventParser.ParseEventAsync(Msg(frame), 0);

            Assert.Equal(EventCode.Debug, info.EventCode);
            // Convert.ToHexString gives uppercase hex with no dashes, the same form Msg builds, so
            // the extra text must begin with the raw frame.
            Assert.StartsWith(Convert.ToHexString(frame), info.EventInfoData.OtherInfo);
        }

        [Fact]
        public async Task A_door_group_added_at_a_ras_names_the_ras_in_its_text()
        {
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                // The RAS uid uses ControllerId as its parent part and address 0, which matches
                // the RAS 0 of the frame below.
                db.Devices.Add(new Device { DeviceUid = UidHelper.BuildDeviceUid(DeviceType.Ras, ControllerId, 0), Type = DeviceType.Ras, Name = "Lobby RAS", Enabled = true, TenantId = 1 });
                db.SaveChanges();
            }

            var info = await CosEventParser.ParseEventAsync(Msg(CosFrame(205, 16)), 0);   // 205: DoorGroupAdded, DGP 16 (the panel), RAS 0

            Assert.Equal(EventCode.RasDoorGroupAdded, info.EventCode);
            Assert.StartsWith("Lobby RAS ", info.EventInfoData.OtherInfo);
        }

        [Fact]
        public async Task An_access_denied_at_the_slave_reader_with_the_door_forced_is_not_reported_as_access_granted()
        {
            // The handler is asked for directly, and its frame's type byte is 0, so the event code
            // comes from the handler chosen and not from that byte.
            var handler = CosEventFactory.Instance.GetEventCosHandler(CosType.DOOR_ACCESSDENIED_SLAVE_READER_DOOR_FORCED_COS, 0);   // no one-byte panel code: asked of the factory

            var info = await handler.ParseCosInfoAsync(ControllerId, CosFrame(0, DoorNo));

            Assert.Equal(EventCode.AccessDeniedSlaveReaderDoorForced, info.EventCode);
        }

        private static string DoorUid => UidHelper.BuildDeviceUid(DeviceType.Door, ControllerId, DoorNo);

        /// <summary>
        /// BitConverter.ToString gives "0F-0C-…"; removing the dashes leaves one run of uppercase
        /// hex pairs.
        /// </summary>
        private static CommsMsg Msg(byte[] frame) =>
            new CommsMsg { ControllerId = ControllerId, Payload = BitConverter.ToString(frame).Replace("-", ""), EventPriority = RawEventPriority.Cos };

        /// <summary>The frame PanelStandIn's SendCosAsync sends: header, 0x0F, length, date (7-10), COS type (11), device (12), 6 bytes, CRC.</summary>
        private static byte[] CosFrame(int cosType, int device)
        {
            var packet = new List<byte>();
            TecomProtocol.BuildHeader(packet, (TecomProtocol.ProtocolHeaderType)TecomProtocol.ResponsePppp.Command, 1, 0x81);
            packet.Add((byte)TecomProtocol.Header.CosEvent);
            packet.Add(12);
            packet.AddRange(TecomProtocol.ConvertToChDatatime(DateTime.Now));
            packet.Add((byte)cosType);
            packet.Add((byte)device);
            packet.AddRange(new byte[6]);
            // The CRC covers every byte added so far and is appended low byte first, then high
            // byte.
            ushort crc = TecomProtocol.ComputeCRC(packet.ToArray());
            packet.Add((byte)crc);
            packet.Add((byte)(crc >> 8));
            return packet.ToArray();
        }

        public void Dispose()
        {
            // The bootstrapper made in the constructor is shut down after every test.
            _bootstrapper.Dispose();
        }
    }

    [DependsOn(typeof(quadavanServiceModule), typeof(quadavanEntityFrameworkCoreModule))]
    public class EventsTestModule : AbpModule
    {
        /// <summary>
        /// The EF Core module is injected so that SkipDbSeed is set before it initializes, leaving
        /// the database with only the rows the tests add.
        /// </summary>
        public EventsTestModule(quadavanEntityFrameworkCoreModule entityFrameworkCoreModule)
        {
            entityFrameworkCoreModule.SkipDbSeed = true;
        }

        public override void PreInitialize()
        {
            // The same database as the settings file the tests write, so ABP's own contexts and
            // the services' contexts work on the same data.
            Configuration.DefaultNameOrConnectionString = "Host=localhost;Database=quadavan_events_tests;Username=quadavan;Password=quadavan";
        }
    }
}
