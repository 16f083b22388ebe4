using System.Collections.Generic;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.Domain.Uow;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;
using Xunit;

namespace quadavan.Tests.Application.Regions
{
    [Collection(ApplicationDatabaseCollection.Name)]
    public class TimezonesTests : RegionsGroupTestBase
    {
        [Fact]
        public async Task Created_time_zone_is_listed_and_read_back()
        {
            var service = Resolve<IWmsTimezonesAppService>();
            var name = NewName("Timezone");
            var segment = new TimezoneSegment { StartHour = 8, StartMinute = 30, EndHour = 17, EndMinute = 0, SegmentDays = 62 };

            var response = await service.CreateOrEdit(new CreateOrEditTimezoneDto { Name = name, Segments = new List<TimezoneSegment> { segment } });
            // ReturnValue comes back untyped and is cast to the new id.
            var id = (int)response.ReturnValue;

            var list = await service.GetAll(new GetAllWmsCommonsInput { Filter = name });
            Assert.Equal(id, Assert.Single(list.Items).Id);
            var edit = await service.GetTimezoneForEdit(new EntityDto(id));
            Assert.Equal(name, edit.Name);
            var stored = Assert.Single(edit.Segments);
            // The segment fields are cast to int so the tuple compares with the int literals;
            // every value must come back as stored.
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
                db.SaveChanges();
                // The session user gets the region through a Permission map, and the controller
                // sits in that region.
                db.RegionMaps.Add(new RegionMap { MapType = RegionMapType.Permission, PrimaryId = (int)Session.UserId.Value, RegionId = region.Id });
                var controller = new Device { Type = DeviceType.Controller, Name = name + " panel", RegionId = region.Id, TenantId = 1 };
                var timezone = new Device { Type = DeviceType.Timezone, Name = name, Description = "Office hours", TenantId = 1 };
                db.Devices.AddRange(controller, timezone);
                db.SaveChanges();
                // The link ties the controller to the time zone device; it needs both generated
                // ids, so it follows SaveChanges.
                db.TimezoneHolidayLinks.Add(new TimezoneHolidayLink { ControllerId = controller.Id, DeviceId = timezone.Id, RecordNo = 1, TenantId = 1 });
                return timezone.Id;
            });

            // The usage method is called on the class type, so the resolved service is cast to it.
            var service = (WmsTimezonesAppService)Resolve<IWmsTimezonesAppService>();
            using (var uow = Resolve<IUnitOfWorkManager>().Begin())
            {
                var usage = Assert.Single(await service.ControllerDeviceUsageByTimezone(new EntityDto<int?>(timezoneId)));
                // One row per linked controller, with the time zone's name and description as its
                // summary.
                Assert.Equal((name + " panel", name, "Office hours"), (usage.ControllerName, usage.DeviceName, usage.Summary));
                await uow.CompleteAsync();
            }
        }
    }
}
