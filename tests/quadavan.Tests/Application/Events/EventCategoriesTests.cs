/*
 * Seeds event categories directly for doors and reads them through the event categories service.
 * The first test checks how each category's shown text and reset list are derived. The second
 * copies one door's category onto another by passing the source id with the edit input, and checks
 * that the copy keeps the source's response-required flag.
 */
using System.Linq;
using System.Threading.Tasks;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;
using Xunit;

namespace quadavan.Tests.Application.Events
{
    /// <summary>A device's event categories (WmsEventCatAppService), as the event service keeps them per device.</summary>
    [Collection(ApplicationDatabaseCollection.Name)]
    public class EventCategoriesTests : EventsTestBase
    {
        [Fact]
        public async Task Device_events_are_listed_with_their_text_and_reset_list()
        {
            var door = MakeDevice(DeviceType.Door, UniqueName("Door"));
            var customText = UniqueName("Front door forced");
            UsingDbContext(db =>
            {
                // ResetList is stored as comma-separated codes, and "2001,2002" must come back as
                // the two event codes 2001 and 2002.
                db.EventCategories.Add(new EventCategory { TenantId = 1, DeviceId = door.Id, EventCode = EventCode.DoorForced, CustomText = customText, Priority = 2, ResetList = "2001,2002" });
                // This category has no custom text, so its shown text is expected to fall back to
                // "E" plus the enum name, giving "EDoorOpen".
                db.EventCategories.Add(new EventCategory { TenantId = 1, DeviceId = door.Id, EventCode = EventCode.DoorOpen, Priority = 9 });
                return 0;
            });
            var service = Resolve<IWmsEventCatAppService>();

            // The large page size puts both categories on one page, and a TotalCount of 2 confirms
            // that only this door's rows are counted.
            var list = await InUnitOfWork(() => service.GetDeviceEvents(new GetDeviceEventsInput { DeviceId = door.Id, MaxResultCount = 1000 }));

            Assert.Equal(2, list.TotalCount);
            var forced = Assert.Single(list.Items, x => x.EventCode == EventCode.DoorForced);
            Assert.Equal(customText, forced.EventText);
            Assert.Equal(new[] { (EventCode)2001, (EventCode)2002 }, forced.ResetList);
            Assert.Contains(list.Items, x => x.EventCode == EventCode.DoorOpen && x.EventText == $"E{EventCode.DoorOpen}");
        }

        [Fact]
        public async Task Category_copied_to_another_device_keeps_its_response_required_setting()
        {
            var source = MakeDevice(DeviceType.Door, UniqueName("Door"));
            var target = MakeDevice(DeviceType.Door, UniqueName("Door"));
            var sourceId = UsingDbContext(db =>
            {
                var category = new EventCategory { TenantId = 1, DeviceId = source.Id, EventCode = EventCode.DoorForced, Priority = 2, RespondeRequired = true, RestoralRequired = false };
                db.EventCategories.Add(category);
                db.SaveChanges();
                return category.Id;
            });
            var service = Resolve<IWmsEventCatAppService>();

            // The second argument is the source category's id; the input leaves response-required
            // unset, so the true value checked below is expected to come from the source.
            var copyId = await InUnitOfWork(() => service.CreateOrUpdateEventCat(new EditDeviceEventsInput { DeviceId = target.Id, Priority = 2, CustomText = UniqueName("Forced") }, sourceId));

            var copy = UsingDbContext(db => db.EventCategories.Single(e => e.Id == copyId));
            Assert.Equal(target.Id, copy.DeviceId);
            Assert.True(copy.RespondeRequired);
        }
    }
}
