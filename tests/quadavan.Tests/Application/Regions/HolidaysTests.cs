using System;
using System.Linq;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using quadavan.Entities;
using quadavan.Entities.Dtos;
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
            var id = (int)response.ReturnValue;

            var list = await service.GetAll(new GetAllWmsCommonsInput { Filter = name });
            var listed = Assert.Single(list.Items);
            Assert.Equal(id, listed.Id);
            var edit = await service.GetHolidayForEdit(new EntityDto(id));
            Assert.Equal(name, edit.Name);
            Assert.Equal(new DateTime(2027, 12, 25), edit.StartDate.Date);
            Assert.Equal(new DateTime(2027, 12, 26), edit.EndDate?.Date);
            Assert.Equal(3, edit.HolidayTypes);
        }
    }
}
