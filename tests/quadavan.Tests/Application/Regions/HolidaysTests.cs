/*
 * Tests the holiday application service against the shared test database. The first test creates a
 * holiday through the service and reads it back through the list and edit calls. The second test
 * seeds devices and a record-number link directly in the database. It then checks which record
 * numbers the background assignment leaves on the controller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;
using Xunit;

namespace quadavan.Tests.Application.Regions
{
    [Collection(ApplicationDatabaseCollection.Name)]
    public class HolidaysTests : RegionsGroupTestBase
    {
        [Fact]
        public async Task Created_holiday_is_listed_and_read_back()
        {
            var service = Resolve<IWmsHolidaysAppService>();
            var name = NewName("Holiday");

            var response = await service.CreateOrEdit(new CreateOrEditHolidayDto
            {
                Name = name,
                StartDate = new DateTime(2027, 12, 25),
                EndDate = new DateTime(2027, 12, 26),
                HolidayTypes = 3
            });
            // The create call returns the new holiday's id in ReturnValue, which is cast to int
            // here.
            var id = (int)response.ReturnValue;

            // The name carries a random suffix, so filtering by it leaves exactly this record even
            // when other tests' holidays share the database.
            var list = await service.GetAll(new GetAllWmsCommonsInput { Filter = name });
            var listed = Assert.Single(list.Items);
            Assert.Equal(id, listed.Id);
            var edit = await service.GetHolidayForEdit(new EntityDto(id));
            Assert.Equal(name, edit.Name);
            Assert.Equal(new DateTime(2027, 12, 25), edit.StartDate.Date);
            // EndDate is nullable, so only the date part is compared, through the null-conditional
            // access.
            Assert.Equal(new DateTime(2027, 12, 26), edit.EndDate?.Date);
            Assert.Equal(3, edit.HolidayTypes);
        }

        [Fact]
        public async Task Holiday_assigned_at_a_taken_record_number_gets_the_next_free_one()
        {
            var name = NewName("Holiday");
            // Seeds a controller, a holiday that already holds a record number on it, and a second
            // holiday that the service will assign.
            var (controllerId, holidayId) = UsingDbContext(db =>
            {
                var controller = new Device { Type = DeviceType.Controller, Name = name + " panel", Model = (int)PanelModel.AC535, TenantId = 1 };
                var held = new Device { Type = DeviceType.Holiday, Name = name + " held", TenantId = 1 };
                var holiday = new Device { Type = DeviceType.Holiday, Name = name, TenantId = 1 };
                db.Devices.AddRange(controller, held, holiday);
                db.SaveChanges();
                // The held holiday occupies record number 1 on the controller before the
                // assignment runs.
                db.TimezoneHolidayLinks.Add(new TimezoneHolidayLink { ControllerId = controller.Id, DeviceId = held.Id, RecordNo = 1, TenantId = 1 });
                return (controller.Id, holiday.Id);
            });

            await Resolve<IWmsHolidaysAppService>().AssignSelectedHolidaysToDeviceBackground(
                new ControllerHolidaysForEditDto { ControllerId = controllerId, Devices = new List<int> { holidayId }, Address = 1 }, (int)Session.UserId.Value, 0);

            var recordNos = UsingDbContext(db => db.TimezoneHolidayLinks.Where(l => l.ControllerId == controllerId).OrderBy(l => l.RecordNo).Select(l => l.RecordNo).ToList());
            // Record 1 stays with the held holiday and the new one is moved to 2, the next free
            // number, rather than overwriting or duplicating 1.
            Assert.Equal(new[] { 1, 2 }, recordNos);
        }
    }
}
