using System.Collections.Generic;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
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
            var id = (int)response.ReturnValue;

            var list = await service.GetAll(new GetAllWmsCommonsInput { Filter = name });
            Assert.Equal(id, Assert.Single(list.Items).Id);
            var edit = await service.GetTimezoneForEdit(new EntityDto(id));
            Assert.Equal(name, edit.Name);
            var stored = Assert.Single(edit.Segments);
            Assert.Equal((8, 30, 17, 0, 62), ((int)stored.StartHour, (int)stored.StartMinute, (int)stored.EndHour, (int)stored.EndMinute, (int)stored.SegmentDays));
        }
    }
}
