/*
 * Runs an alarm service, single alarm objects and the region-occupancy and service-mode modules
 * against a real PostgreSQL database and the message bus, checking what each sends back or raises.
 * The constructor runs before every test. It picks the settings file through DOTNET_ENVIRONMENT,
 * writes that file, and boots ABP with EventsTestModule. It then drops and recreates the database
 * and seeds one history row, so every test starts from the same data. The region and service-mode
 * tests open a bus watch before starting their module, so an event raised right away is not
 * missed. Dispose shuts the bootstrapper down again.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Abp;
using Abp.Dependency;
using Microsoft.Extensions.Logging.Abstractions;
using quadavan.Entities;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using quadavan.Services;
using quadavan.Services.AlarmObjects;
using quadavan.Tests.Services.Comms;
using Xunit;

namespace quadavan.Tests.Services.Events
{
    /// <summary>
    /// An input alarm sent the way EventWorker raises it (AlarmServiceClient over the local RabbitMQ) to the AlarmService
    /// of the event host. No licence is made, so the service answers but must raise no alarm header.
    /// </summary>
    [Collection("Services database")]
    public class AlarmServiceTests : IDisposable
    {
        private const string ConnectionString = "Host=localhost;Database=quadavan_events_tests;Username=quadavan;Password=quadavan";
        private readonly AbpBootstrapper _bootstrapper;

        public AlarmServiceTests()
        {
            // Both the variable and the file have to exist before Initialize and CreateDbContext
            // run, because the contexts find their connection string through the file this
            // variable names.
            Environment.SetEnvironmentVariable("DOTNET_ENVIRONMENT", "EventsTests");
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.EventsTests.json"),
                JsonSerializer.Serialize(new { ConnectionStrings = new { Default = ConnectionString } }));
            quadavanDbContextConfigurer.DatabaseType = "PostgreSQL";
            // A fresh IocManager for each test instance keeps one test's registrations out of the
            // next; Dispose releases it along with the bootstrapper.
            _bootstrapper = AbpBootstrapper.Create<EventsTestModule>(options => options.IocManager = new IocManager());
            _bootstrapper.Initialize();
            using var db = quadavanServiceDbContext.CreateDbContext();
            // Dropping the database first clears rows an earlier test added (regions, card
            // holders, devices, custom maps), so counts and lookups see only this test's data.
            db.Database.EnsureDeleted();
            db.Database.EnsureModelCreated();
            // the last incident in the history log, from which the alarm service numbers on
            db.HistoryLogs.Add(new HistoryLog { CreationTime = DateTime.UtcNow, EventUid = UidHelper.BuildDeviceUid(DeviceType.Input, 1, 1), EventCode = (int)EventCode.InputActive, Incident = 41 });
            db.SaveChanges();
        }

        [Fact]
        public async Task An_input_alarm_reaches_the_alarm_service_and_without_a_licence_raises_no_header()
        {
            // The service is started before the client call, so its queue is already being
            // listened on when the request is sent.
            var alarmService = new AlarmService(NullLogger<AlarmService>.Instance);
            await alarmService.RunAsync();

            var reply = await AlarmServiceClient.CreateOrUpdateAlarm(new AlarmInfoMsg
            {
                AlarmUid = UidHelper.BuildDeviceUid(DeviceType.Input, 1, 2),
                EventCode = EventCode.InputActive,
                AlarmEvent = true,
                Priority = 1,
                TenantId = 1,
            });

            Assert.Equal(41, reply);   // the alarm service's answer (its last incident), so the request got there
            using var db = quadavanServiceDbContext.CreateDbContext();
            // A fresh context reads what the service actually saved; with no licence the table
            // stays empty even though the request was answered.
            Assert.Empty(db.AlarmHeaders.ToList());
        }

        [Fact]
        public async Task A_controller_battery_failure_is_not_cleared_by_battery_back_to_normal()
        {
            // BatteryBackToNormal is listed among the reset events, so the assertions below show
            // that being listed alone does not let that code clear the alarm.
            var alarm = new ControllerAlarm(new AlarmInfoMsg
            {
                AlarmUid = UidHelper.BuildDeviceUid(DeviceType.Controller, 1, 1),
                EventCode = EventCode.BatteryFailure,
                AlarmEvent = true,
                Priority = 1,
                TenantId = 1,
                ResetEvents = new List<EventCode> { EventCode.BatteryBackToNormal, EventCode.BackupBatteryOk },
            }, 42);
            // Acknowledging and then sending ResetAction first leaves the alarm waiting only on a
            // reset event, so the two checks test nothing but the event codes.
            await alarm.AcknowledgeAsync();
            await alarm.ResetEventAsync(EventCode.ResetAction);

            Assert.False(await alarm.ResetEventAsync(EventCode.BatteryBackToNormal));   // the Dgp rule holds for controllers too
            Assert.True(await alarm.ResetEventAsync(EventCode.BackupBatteryOk));
        }

        [Fact]
        public async Task A_region_past_its_limit_raises_the_limit_alarm_for_the_region()
        {
            using var bus = await PanelCommsTests.EventBus.WatchAsync();
            string doorUid = UidHelper.BuildDeviceUid(DeviceType.Door, 1, 1);
            // A limit of 1 with two card holders: Ann's grant brings the count to 1, and Bob's
            // takes it to 2, past the limit.
            var region = new Region { Name = "Car park", CardholdersInRegionLimit = 1 };
            var holders = new[] { new CardHolder { FirstName = "Ann" }, new CardHolder { FirstName = "Bob" } };
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                db.Regions.Add(region);
                db.CardHolders.AddRange(holders);
                // The first save assigns region.Id and the holders' Ids, which the mapping and the
                // activity events below refer to.
                db.SaveChanges();
                db.AreaMapping.Add(new AreaMapping { RegionId = region.Id, DeviceId = doorUid, RegionMapType = RegionMapType.OccupancyLimit, EntryType = 1, State = true });   // 1: in through this door
                db.SaveChanges();
            }
            var module = new RegionOccupanncyModule(NullLogger.Instance);
            await module.RunAsync();

            foreach (var holder in holders)
                await module.ProcessActivityEvent(new EventCosInfo { EventCode = EventCode.RequestAccessGranted, CardHolderId = holder.Id, DeviceUid = doorUid, OccurredTime = DateTime.UtcNow, EventInfoData = new EventInfoData() });

            var alarm = await bus.WaitFor(e => e.EventCode == EventCode.RegionLimitReached);
            // The alarm is raised against the region's own uid (address 0 and the region's Id),
            // not against the door the holders came in through.
            Assert.Equal(UidHelper.BuildDeviceUid(DeviceType.Region, 0, region.Id), alarm.DeviceUid);
        }

        [Fact]
        public async Task After_a_restart_the_saved_service_mode_that_ends_first_is_ended_first()
        {
            using var bus = await PanelCommsTests.EventBus.WatchAsync();
            var later = new Device { DeviceUid = UidHelper.BuildDeviceUid(DeviceType.Controller, 0, 71), Type = DeviceType.Controller, Name = "Later", Enabled = true, TenantId = 1 };
            var sooner = new Device { DeviceUid = UidHelper.BuildDeviceUid(DeviceType.Controller, 0, 72), Type = DeviceType.Controller, Name = "Sooner", Enabled = true, TenantId = 1 };
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                db.Devices.AddRange(later, sooner);
                // The save assigns both device Ids, which become each map's PrimaryId and later
                // the ControllerId of the ended event.
                db.SaveChanges();
                db.CustomMaps.Add(new CustomMap { MapType = MappingType.PanelMode, PrimaryId = later.Id, DateTime1 = DateTime.UtcNow.AddHours(1) });
                // The service mode ends in two seconds here and in an hour for the other device,
                // so only this one can end within the wait.
                db.CustomMaps.Add(new CustomMap { MapType = MappingType.PanelMode, PrimaryId = sooner.Id, DateTime1 = DateTime.UtcNow.AddSeconds(2) });
                db.SaveChanges();
            }

            await new ServiceModeModule(NullLogger.Instance).RunAsync();

            var ended = await bus.WaitFor(e => e.EventCode == EventCode.OutServiceMode);
            Assert.Equal(sooner.Id, ended.ControllerId);
        }

        public void Dispose()
        {
            // Disposing the bootstrapper tears down the container this instance made, so the next
            // test can boot its own.
            _bootstrapper.Dispose();
        }
    }
}
