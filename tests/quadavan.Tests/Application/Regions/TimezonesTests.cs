/*
 * Exercises the time zone service against the shared test database. Rows are seeded directly
 * through the database context, most service calls run inside units of work begun here, and
 * results are checked in the database or on the service instance. Several tests cast to
 * WmsTimezonesAppService, and QueuedConfigMessages reads that instance's private _configMsgs list
 * by reflection to see which controller config messages a call queued. LinkedTimezone builds the
 * common fixture: a controller and a time zone joined by a TimezoneHolidayLink at a chosen record
 * number. Names from NewName keep each test's rows apart, so name filters and single-item asserts
 * see only their own data.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.Domain.Uow;
using quadavan.Entities;
using quadavan.Entities.Common;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using Xunit;

namespace quadavan.Tests.Application.Regions
{
    /// <summary>
    /// Sharing the xUnit collection keeps these tests from running in parallel with the others on
    /// the same database.
    /// </summary>
    [Collection(ApplicationDatabaseCollection.Name)]
    public class TimezonesTests : RegionsGroupTestBase
    {
        [Fact]
        public async Task Created_time_zone_is_listed_and_read_back()
        {
            var service = Resolve<IWmsTimezonesAppService>();
            var name = NewName("Timezone");
            // Every field of the segment, 8:30 to 17:00 with SegmentDays 62, is compared after the
            // read-back, so a swapped or altered field would show.
            var segment = new TimezoneSegment { StartHour = 8, StartMinute = 30, EndHour = 17, EndMinute = 0, SegmentDays = 62 };

            var response = await service.CreateOrEdit(new CreateOrEditTimezoneDto { Name = name, Segments = new List<TimezoneSegment> { segment } });
            // ReturnValue is an object holding the new id; the unboxing cast throws unless it
            // holds exactly an int.
            var id = (int)response.ReturnValue;

            var list = await service.GetAll(new GetAllWmsCommonsInput { Filter = name });
            Assert.Equal(id, Assert.Single(list.Items).Id);
            var edit = await service.GetTimezoneForEdit(new EntityDto(id));
            Assert.Equal(name, edit.Name);
            var stored = Assert.Single(edit.Segments);
            // The casts give the actual tuple the same ValueTuple of ints as the expected one, so
            // Assert.Equal compares values of one type.
            Assert.Equal((8, 30, 17, 0, 62), ((int)stored.StartHour, (int)stored.StartMinute, (int)stored.EndHour, (int)stored.EndMinute, (int)stored.SegmentDays));
        }

        [Fact]
        public async Task Controllers_a_time_zone_is_linked_to_are_listed_in_the_operators_regions()
        {
            var name = NewName("Timezone");
            var timezoneId = UsingDbContext(db =>
            {
                var region = new Region { Name = name, TenantId = 1 };
                db.Regions.Add(region);
                // Saving here gives the region its id, which the permission map and the controller
                // both need.
                db.SaveChanges();
                // Session.UserId.Value throws when no user is signed in; this map grants the
                // current user the region, which puts the controller among the operator's regions.
                db.RegionMaps.Add(new RegionMap { MapType = RegionMapType.Permission, PrimaryId = (int)Session.UserId.Value, RegionId = region.Id });
                var controller = new Device { Type = DeviceType.Controller, Name = name + " panel", RegionId = region.Id, TenantId = 1 };
                // The time zone's Description is what the usage row is expected to report as
                // Summary.
                var timezone = new Device { Type = DeviceType.Timezone, Name = name, Description = "Office hours", TenantId = 1 };
                db.Devices.AddRange(controller, timezone);
                // The link refers to both devices by id, so they are saved before it is added.
                db.SaveChanges();
                db.TimezoneHolidayLinks.Add(new TimezoneHolidayLink { ControllerId = controller.Id, DeviceId = timezone.Id, RecordNo = 1, TenantId = 1 });
                return timezone.Id;
            });

            var service = (WmsTimezonesAppService)Resolve<IWmsTimezonesAppService>();
            // The service is called inside a unit of work begun here, as a request would give it
            // one.
            using (var uow = Resolve<IUnitOfWorkManager>().Begin())
            {
                // Exactly one usage row is required, for the one controller linked to this time
                // zone.
                var usage = Assert.Single(await service.ControllerDeviceUsageByTimezone(new EntityDto<int?>(timezoneId)));
                Assert.Equal((name + " panel", name, "Office hours"), (usage.ControllerName, usage.DeviceName, usage.Summary));
                await uow.CompleteAsync();
            }
        }

        [Fact]
        public async Task Bulk_removal_of_a_time_zone_the_controller_lacks_queues_no_delete_for_its_linked_ones()
        {
            var name = NewName("Timezone");
            var (controllerId, otherId) = UsingDbContext(db =>
            {
                var controller = new Device { Type = DeviceType.Controller, Name = name + " panel", TenantId = 1 };
                // Two time zones exist, but only the linked one is on the controller; the bulk
                // call names only the other.
                var linked = new Device { Type = DeviceType.Timezone, Name = name + " linked", TenantId = 1 };
                var other = new Device { Type = DeviceType.Timezone, Name = name + " other", TenantId = 1 };
                db.Devices.AddRange(controller, linked, other);
                db.SaveChanges();
                db.TimezoneHolidayLinks.Add(new TimezoneHolidayLink { ControllerId = controller.Id, DeviceId = linked.Id, RecordNo = 1, TenantId = 1 });
                return (controller.Id, other.Id);
            });

            var service = (WmsTimezonesAppService)Resolve<IWmsTimezonesAppService>();
            using (var uow = Resolve<IUnitOfWorkManager>().Begin())
            {
                // Following the test name, false asks for removal; the other time zone was never
                // on the controller, so no delete should be produced for the linked one.
                await service.SaveControllerTimezoneHolidaysFromBulk(new ControllerTimezonesForEditDto { ControllerId = controllerId, Devices = new List<int> { otherId } }, false, (int)Session.UserId.Value, 0);
                await uow.CompleteAsync();
            }

            // Messages stay queued on the service instance after the unit of work completes, so an
            // empty list means nothing at all was queued.
            Assert.Empty(QueuedConfigMessages(service));
        }

        [Fact]
        public async Task Unassigned_controllers_list_counts_the_controllers_it_lists()
        {
            var name = NewName("Timezone");
            var timezoneId = UsingDbContext(db =>
            {
                var linked = new Device { Type = DeviceType.Controller, Name = name + " linked", TenantId = 1 };
                var timezone = new Device { Type = DeviceType.Timezone, Name = name, TenantId = 1 };
                // One controller is linked to the time zone and two are free, all three sharing
                // the name prefix the filter uses.
                db.Devices.AddRange(linked, timezone,
                    new Device { Type = DeviceType.Controller, Name = name + " free 1", TenantId = 1 },
                    new Device { Type = DeviceType.Controller, Name = name + " free 2", TenantId = 1 });
                db.SaveChanges();
                db.TimezoneHolidayLinks.Add(new TimezoneHolidayLink { ControllerId = linked.Id, DeviceId = timezone.Id, RecordNo = 1, TenantId = 1 });
                return timezone.Id;
            });

            var service = Resolve<IWmsTimezonesAppService>();
            using (var uow = Resolve<IUnitOfWorkManager>().Begin())
            {
                // With OnlySelected false and the name filter, the page is expected to hold the
                // two free controllers; Items and TotalCount must both be 2, so the count covers
                // the same rows as the page.
                var page = await service.GetAllControllers(new GetControllerLinkInput { DeviceId = timezoneId, Filter = name, OnlySelected = false });
                Assert.Equal(2, page.Items.Count);
                Assert.Equal(2, page.TotalCount);
                await uow.CompleteAsync();
            }
        }

        [Fact]
        public async Task Deleting_a_linked_time_zone_queues_a_delete_of_the_time_zone_record()
        {
            var name = NewName("Timezone");
            // Record number 3 is chosen so the expected uid can only come from the link's
            // RecordNo, not from a default of 1.
            var (controllerId, timezoneId) = LinkedTimezone(name, 3);

            var service = (WmsTimezonesAppService)Resolve<IWmsTimezonesAppService>();
            using (var uow = Resolve<IUnitOfWorkManager>().Begin())
            {
                await service.DeleteTimezoneAsync(new EntityDto(timezoneId));
                await uow.CompleteAsync();
            }

            var sent = Assert.Single(QueuedConfigMessages(service));
            // The delete is addressed by a uid built from the Timezone type, the controller id as
            // parent and the record number as address, e.g. controller 10 with RecordNo 3 gives
            // BuildDeviceUid(Timezone, 10, 3).
            Assert.Equal((ConfigCommand.Delete, UidHelper.BuildDeviceUid(DeviceType.Timezone, controllerId, 3)), (sent.ConfigCommand, sent.DeviceUid));
        }

        [Fact]
        public async Task Unassigning_with_select_all_removes_the_time_zone_from_its_controllers()
        {
            var name = NewName("Timezone");
            var timezoneId = LinkedTimezone(name, 1).TimezoneId;

            var service = (WmsTimezonesAppService)Resolve<IWmsTimezonesAppService>();
            using (var uow = Resolve<IUnitOfWorkManager>().Begin())
            {
                // The list is set up, every row ticked, then the unassign applied, each step in
                // its own unit of work; the apply acts on the selection, so the order matters.
                await service.InitialiseList(new InitListDto { DeviceType = DeviceType.Controller, RecordId = timezoneId });
                await uow.CompleteAsync();
            }
            using (var uow = Resolve<IUnitOfWorkManager>().Begin())
            {
                await Resolve<IListAppService>().SelectAll();
                await uow.CompleteAsync();
            }
            using (var uow = Resolve<IUnitOfWorkManager>().Begin())
            {
                // The polling below allows for the links being removed after this call returns.
                Assert.True(await service.ApplySelectedList(new ApplyListInput { Id = timezoneId, ListOperationType = ListOperationType.Unassign, DeviceType = DeviceType.Controller }));
                await uow.CompleteAsync();
            }

            // Polls up to 100 times at 100 ms, about ten seconds, and stops as soon as no link to
            // the time zone remains; the assert after it fails only if some link is never removed.
            for (var i = 0; i < 100 && UsingDbContext(db => db.TimezoneHolidayLinks.Any(l => l.DeviceId == timezoneId)); i++)
            {
                await Task.Delay(100);
            }
            Assert.False(UsingDbContext(db => db.TimezoneHolidayLinks.Any(l => l.DeviceId == timezoneId)));
        }

        [Fact]
        public async Task Select_all_of_the_controllers_a_time_zone_lacks_counts_them()
        {
            var name = NewName("Timezone");
            var timezoneId = UsingDbContext(db =>
            {
                var timezone = new Device { Type = DeviceType.Timezone, Name = name, TenantId = 1 };
                // The one controller is never linked to the time zone, so it is among those the
                // time zone lacks.
                db.Devices.AddRange(new Device { Type = DeviceType.Controller, Name = name + " panel", TenantId = 1 }, timezone);
                db.SaveChanges();
                return timezone.Id;
            });

            var service = (WmsTimezonesAppService)Resolve<IWmsTimezonesAppService>();
            using (var uow = Resolve<IUnitOfWorkManager>().Begin())
            {
                await service.InitialiseList(new InitListDto { DeviceType = DeviceType.Controller, RecordId = timezoneId });
                // Unlike the unassign test, initialising and ticking share a single unit of work
                // here.
                await Resolve<IListAppService>().SelectAll();
                await uow.CompleteAsync();
            }
            using (var uow = Resolve<IUnitOfWorkManager>().Begin())
            {
                // The collection expressions pass empty filters rather than null ones; a result
                // above zero means the select-all counted at least one controller.
                Assert.True(await service.SelectAllOperationList(new ListOperationInput
                {
                    Id = timezoneId, ListOperationType = ListOperationType.Unassign,
                    DeviceGroups = [], DeviceInterlockGroups = [], DeviceIoLinkGroups = [], DeviceTypes = [], DeviceStatusList = []
                }) > 0);
                await uow.CompleteAsync();
            }
        }

        [Fact]
        public async Task Bulk_adding_a_time_zone_takes_a_free_record_number_not_one_in_use()
        {
            var name = NewName("Timezone");
            // The existing link holds record 2, leaving record 1 free below it.
            var controllerId = LinkedTimezone(name, 2).ControllerId;
            var addedId = UsingDbContext(db =>
            {
                var added = new Device { Type = DeviceType.Timezone, Name = name + " added", TenantId = 1 };
                db.Devices.Add(added);
                db.SaveChanges();
                return added.Id;
            });

            var service = (WmsTimezonesAppService)Resolve<IWmsTimezonesAppService>();
            using (var uow = Resolve<IUnitOfWorkManager>().Begin())
            {
                // True adds the new time zone to the controller; the record numbers expected after
                // it, 1 and 2, show it took the free slot 1 rather than reusing 2 or going on to
                // 3.
                await service.SaveControllerTimezoneHolidaysFromBulk(new ControllerTimezonesForEditDto { ControllerId = controllerId, Devices = new List<int> { addedId } }, true, (int)Session.UserId.Value, 0);
                await uow.CompleteAsync();
            }

            // Record numbers are read back ordered, so the comparison does not depend on row
            // order.
            var recordNos = UsingDbContext(db => db.TimezoneHolidayLinks.Where(l => l.ControllerId == controllerId).OrderBy(l => l.RecordNo).Select(l => l.RecordNo).ToList());
            Assert.Equal(new[] { 1, 2 }, recordNos);
        }

        [Fact]
        public async Task Controllers_list_of_a_time_zone_lists_its_linked_controller_under_an_empty_sort()
        {
            var (controllerId, timezoneId) = LinkedTimezone(NewName("Timezone"), 1);

            var service = (WmsTimezonesAppService)Resolve<IWmsTimezonesAppService>();
            using (var uow = Resolve<IUnitOfWorkManager>().Begin())
            {
                await service.InitialiseList(new InitListDto { DeviceType = DeviceType.Controller, RecordId = timezoneId });
                // Sorting is an empty string rather than null; with Assign and the time zone's id,
                // the page is expected to hold exactly its one linked controller.
                var page = await service.GetOperationList(new ListOperationInput
                {
                    Id = timezoneId, ListOperationType = ListOperationType.Assign, Sorting = "",
                    DeviceGroups = [], DeviceInterlockGroups = [], DeviceIoLinkGroups = [], DeviceTypes = [], DeviceStatusList = []
                });
                Assert.Equal(controllerId, Assert.Single(page.Items).Id);
                await uow.CompleteAsync();
            }
        }

        /// <summary>A controller "name panel" and a time zone "name", linked at the given record number.</summary>
        private (int ControllerId, int TimezoneId) LinkedTimezone(string name, int recordNo) => UsingDbContext(db =>
        {
            var controller = new Device { Type = DeviceType.Controller, Name = name + " panel", TenantId = 1 };
            var timezone = new Device { Type = DeviceType.Timezone, Name = name, TenantId = 1 };
            db.Devices.AddRange(controller, timezone);
            // Saving first gives both devices ids for the link to point at.
            db.SaveChanges();
            db.TimezoneHolidayLinks.Add(new TimezoneHolidayLink { ControllerId = controller.Id, DeviceId = timezone.Id, RecordNo = recordNo, TenantId = 1 });
            return (controller.Id, timezone.Id);
        });

        /// <summary>
        /// GetValue returns the service's own list, not a copy, so it shows everything queued on
        /// that instance; if the field could not be found, GetField would give null and GetValue
        /// would throw, failing the test.
        /// </summary>
        private static List<SendConfigMsg> QueuedConfigMessages(WmsTimezonesAppService service) => (List<SendConfigMsg>)typeof(WmsTimezonesAppService)
            .GetField("_configMsgs", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            .GetValue(service);
    }
}
