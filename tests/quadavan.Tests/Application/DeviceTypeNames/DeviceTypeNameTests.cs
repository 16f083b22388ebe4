/*
 * Checks that the device list's free-text filter finds a lift floor device by its type's display
 * name. A controller is seeded directly, a lift floor is created under it through the device
 * service in one unit of work, and the list is read in a second unit of work, filtered by that
 * parent.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Abp.Domain.Uow;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;
using Xunit;

namespace quadavan.Tests.Application.DeviceTypeNames
{
    /// <summary>
    /// The device list's free-text search also matches the localized name of a device type, looked up by the
    /// type's name. LiftFloor (40) has an alias (LIFT_FLOOR) that Enum.ToString() returns.
    /// </summary>
    [Collection(ApplicationDatabaseCollection.Name)]
    public class DeviceTypeNameTests : ApplicationTestBase
    {
        [Fact]
        public async Task Device_list_search_matches_the_localized_name_of_an_aliased_type()
        {
            var service = Resolve<IWmsDevicesAppService>();
            var controllerId = UsingDbContext(db =>
            {
                var controller = new Device { TenantId = 1, Type = DeviceType.Controller, Name = "Test " + Guid.NewGuid().ToString("N").Substring(0, 8), Enabled = true };
                db.Devices.Add(controller);
                db.SaveChanges();
                // After the save gives the controller its Id, that Id becomes the controller's
                // address, and its uid is built from it.
                controller.Address = controller.Id;
                controller.DeviceUid = UidHelper.BuildDeviceUid(DeviceType.Controller, 0, controller.Id);
                return controller.Id;
            });

            using (var uow = Resolve<IUnitOfWorkManager>().Begin())
            {
                // The lift floor's parent is the seeded controller, and the later query filters by
                // this parent so that other tests' lift floors are not counted.
                await service.CreateOrEdit(new CreateOrEditDeviceDto { Type = DeviceType.LiftFloor, ParentId = controllerId, Address = 1, Name = "Lift floor 1", Enabled = true });
                await uow.CompleteAsync();
            }

            using (var uow = Resolve<IUnitOfWorkManager>().Begin())
            {
                var page = await service.GetAll(new GetWmsDevicesInput { Filter = "Lift floor", ParentIdFilter = controllerId, MaxResultCount = 10 });
                // Exactly one row is expected under this controller, and it must be the lift floor
                // just created.
                Assert.Equal("Lift floor 1", Assert.Single(page.Items).Name);
                await uow.CompleteAsync();
            }
        }
    }
}
