/*
 * Drives the controllers application service against the shared test database. Each test seeds
 * regions and devices directly through the DbContext, then calls the service inside its own unit
 * of work, as a web request would, and checks the result or the rows left behind. Every record
 * carries a fresh random suffix, so the search filters only match this test's rows even when other
 * test classes share the database. Region assignment is checked by polling, because the assertion
 * cannot rely on the map rows being present as soon as the call returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Domain.Uow;
using Abp.UI;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;
using Xunit;

namespace quadavan.Tests.Application.Controllers
{
    /// <summary>
    /// The controllers page: the controller listing with a controller's statuses, enrolment of a pending
    /// controller, and the regions assigned to a controller (its edit dialog's region list), as the web
    /// client drives WmsControllersAppService.
    /// </summary>
    [Collection(ApplicationDatabaseCollection.Name)]
    public class ControllersTests : ApplicationTestBase
    {
        [Fact]
        public async Task Controller_is_listed_with_its_region_and_statuses()
        {
            // The search string is this fresh name, so the single-row assertion below holds even
            // when other tests' controllers exist.
            var name = NewName();
            var (regionId, _) = MakeRegion(name);
            var controller = MakeController(name, DeviceType.Controller, regionId);
            // The status row is keyed by the controller's DeviceUid, which MakeController sets,
            // not by its Id, and the status lookup below reads it by that uid.
            UsingDbContext(db => db.DeviceStatuses.Add(new DeviceStatus
            {
                TenantId = 1, StatusUid = controller.DeviceUid, EventCode = (int)EventCode.ControllerEnrolled,
                ResourceText = "ControllerEnrolled", CreationTime = DateTime.Now
            }));

            var service = Resolve<WmsControllersAppService>();
            var list = await InUnitOfWork(() => service.GetAll(new GetWmsDevicesInput { SearchString = name, MaxResultCount = 100 }));

            var row = Assert.Single(list.Items);
            Assert.Equal(controller.Id, row.Id);
            // The region and controller were made from the same name, so this checks that the
            // listing joins the device to its region.
            Assert.Equal(name, row.RegionName);
            // The listing exposes the device's Identity as its serial number.
            Assert.Equal(controller.Identity, row.SerialNumber);

            var statuses = await InUnitOfWork(() => Resolve<IDeviceStatusesAppService>().GetDeviceStatusByUid(controller.DeviceUid));
            Assert.Contains(statuses.Statuses, s => s.EventCode == (int)EventCode.ControllerEnrolled);
        }

        [Fact]
        public async Task Enrolling_a_pending_controller_whose_serial_is_enrolled_is_refused()
        {
            var name = NewName();
            var (regionId, _) = MakeRegion(name);
            var enrolled = MakeController(name, DeviceType.Controller, regionId);
            // The pending controller reuses the enrolled one's Identity as its serial, which is
            // the clash the service must refuse; its name gets a suffix and it has no region yet.
            var pending = MakeController(name + "p", DeviceType.PendingController, null, enrolled.Identity);

            var service = Resolve<IWmsControllersAppService>();
            // The exception alone would not show that nothing changed, so the row's type is read
            // back after the throw.
            await Assert.ThrowsAsync<UserFriendlyException>(() => InUnitOfWork(() =>
                service.ActivateSingleController(new EnrolControllerDto { ControllerId = pending.Id, RegionId = regionId })));

            Assert.Equal(DeviceType.PendingController, UsingDbContext(db => db.Devices.Single(d => d.Id == pending.Id).Type));
        }

        [Fact]
        public async Task Regions_ticked_in_the_list_become_the_controllers_regions()
        {
            var name = NewName();
            var (regionId, _) = MakeRegion(name);
            var controller = MakeController(name, DeviceType.Controller, regionId);

            var service = Resolve<IWmsControllersAppService>();
            // Order matters: the region list is initialised for this controller, the ticks are
            // sent through the list service, and UpdateAssignedRegions then acts on that
            // selection; each step completes its own unit of work before the next starts.
            await InUnitOfWork(() => service.InitialiseRegionList(new InitListDto { DeviceType = DeviceType.Region, RecordId = controller.Id }));
            await InUnitOfWork(() => Resolve<IListAppService>().UpdateSelection(new ListSelectionDto
            {
                ListItems = new List<ListItem> { new ListItem { Id = regionId, Checked = true } }
            }));
            await InUnitOfWork(() => service.UpdateAssignedRegions(controller.Id));

            // The map row must have the controller map type, this controller as primary id and the
            // ticked region.
            await WaitUntil(() => UsingDbContext(db => db.RegionMaps.Any(m =>
                m.MapType == RegionMapType.WmsControllerMap && m.PrimaryId == controller.Id && m.RegionId == regionId)));
        }

        /// <summary>
        /// Eight hex digits of a new Guid follow the prefix, so names stay distinct across tests
        /// and runs.
        /// </summary>
        private static string NewName() => "Ctl " + Guid.NewGuid().ToString("N").Substring(0, 8);

        private (int RegionId, string Name) MakeRegion(string name)
        {
            return UsingDbContext(db =>
            {
                var region = new Region { TenantId = 1, Name = name };
                db.Regions.Add(region);
                // Saving first gives the region its database-generated Id, which is returned
                // alongside the name.
                db.SaveChanges();
                return (region.Id, name);
            });
        }

        /// <summary>A controller row as enrolment (or, for a pending one, the comms service) leaves it.</summary>
        private Device MakeController(string name, DeviceType type, int? regionId, string serial = null)
        {
            return UsingDbContext(db =>
            {
                // The address is one above the highest in the Devices table, or 1 when it is empty
                // because the nullable Max gives null; for example, a highest address of 7 gives
                // 8.
                var address = (db.Devices.Max(d => (int?)d.Address) ?? 0) + 1;
                var device = new Device
                {
                    TenantId = 1, Type = type, Name = name, Address = address, RegionId = regionId,
                    Identity = serial ?? Guid.NewGuid().ToString("N").Substring(0, 12), Enabled = true
                };
                db.Devices.Add(device);
                db.SaveChanges();
                // The uid is built from device.Id, which exists only after the first save, so the
                // uid needs a second save.
                device.DeviceUid = UidHelper.BuildDeviceUid(type, 0, device.Id);
                db.SaveChanges();
                return device;
            });
        }

        /// <summary>The assignment is written in the background once the request's unit of work has completed.</summary>
        private static async Task WaitUntil(Func<bool> condition)
        {
            // Polls at most 100 times with 100 ms pauses, about ten seconds, then asserts once
            // more so that a condition which never held fails the test.
            for (var i = 0; i < 100 && !condition(); i++)
            {
                await Task.Delay(100);
            }

            Assert.True(condition());
        }

        private async Task InUnitOfWork(Func<Task> action)
        {
            using (var uow = Resolve<IUnitOfWorkManager>().Begin())
            {
                // If the action throws, CompleteAsync is skipped and the unit of work is disposed
                // uncompleted, so the exception reaches the caller's assertion.
                await action();
                await uow.CompleteAsync();
            }
        }

        private async Task<T> InUnitOfWork<T>(Func<Task<T>> action)
        {
            using (var uow = Resolve<IUnitOfWorkManager>().Begin())
            {
                // The result is kept until the unit of work has completed, then returned.
                var result = await action();
                await uow.CompleteAsync();
                return result;
            }
        }
    }
}
