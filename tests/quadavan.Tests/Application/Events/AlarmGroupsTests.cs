/*
 * Creates an alarm group on a fresh controller through the alarm groups service and reads it back
 * by controller and address. It then sends the read-back DTO itself as the edit and reads the
 * group again, so the round trip shows that an edit keeps the rights it does not change.
 */
using System.Threading.Tasks;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;
using Xunit;

namespace quadavan.Tests.Application.Events
{
    /// <summary>A controller's alarm groups (AlarmGroupsAppService): the areas and rights a group gives.</summary>
    [Collection(ApplicationDatabaseCollection.Name)]
    public class AlarmGroupsTests : EventsTestBase
    {
        [Fact]
        public async Task Alarm_group_is_created_and_its_rights_changed()
        {
            var controller = MakeDevice(DeviceType.Controller, UniqueName("Controller"));
            var service = Resolve<IAlarmGroupsAppService>();
            var name = UniqueName("Night shift");

            // CreateOrEdit returns the group's address, which together with the controller id is
            // the key both read-backs use.
            var address = await InUnitOfWork(() => service.CreateOrEdit(new CreateOrEditAlarmGroupDto
            {
                ControllerId = controller.Id, Address = 5, Name = name, AssignedAreaNo = 1, Arm = true
            }));
            var created = await InUnitOfWork(() => service.GetAlarmGroupByAddressForEdit(new UmsDeviceLinkedInput { ControllerId = controller.Id, Address = address }));
            Assert.Equal(name, created.Name);
            Assert.True(created.Arm);
            Assert.False(created.Reset);

            // Only Reset and Menus change here, while Arm was set on creation and must survive the
            // edit; Menus is a bit mask, and 1U << 4 is 16.
            created.Reset = true;
            created.Menus = 1U << 4;
            await InUnitOfWork(() => service.CreateOrEdit(created));

            var edited = await InUnitOfWork(() => service.GetAlarmGroupByAddressForEdit(new UmsDeviceLinkedInput { ControllerId = controller.Id, Address = address }));
            Assert.True(edited.Arm);
            Assert.True(edited.Reset);
            Assert.Equal(1U << 4, edited.Menus);
        }
    }
}
