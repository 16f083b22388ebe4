/*
 * Tests the map application service: a created map shows up in the list, is stored as a device
 * with a derived uid, and can be found by a name filter.
 */
using System.Linq;
using System.Threading.Tasks;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using Xunit;

namespace quadavan.Tests.Application.Regions
{
    [Collection(ApplicationDatabaseCollection.Name)]
    public class MapsTests : RegionsGroupTestBase
    {
        [Fact]
        public async Task Created_map_is_listed()
        {
            var service = Resolve<IWmsMapsAppService>();
            var name = NewName("Map");

            var id = await service.CreateOrEdit(new CreateOrEditMapDto { Name = name });

            // No filter is used and up to 1000 rows are asked for, so the check is Contains rather
            // than Single, since other tests' maps may be listed too.
            var list = await service.GetAll(new GetAllWmsCommonsInput { MaxResultCount = 1000 });
            Assert.Contains(list.Items, m => m.Id == id && m.Name == name);
            // The stored uid is "<Map type number>.0.<id>"; for example, id 42 gives "<Map type
            // number>.0.42".
            Assert.Equal($"{(int)quadavan.ServiceCore.Shared.DeviceType.Map}.0.{id}",
                UsingDbContext(db => db.Devices.Where(d => d.Id == id).Select(d => d.DeviceUid).Single()));
        }

        [Fact]
        public async Task Map_list_is_filtered_by_name()
        {
            var service = Resolve<IWmsMapsAppService>();
            var name = NewName("Map");
            var id = await service.CreateOrEdit(new CreateOrEditMapDto { Name = name });
            // A second map with another random name must be left out by the filter on the first
            // name.
            await service.CreateOrEdit(new CreateOrEditMapDto { Name = NewName("Map") });

            var list = await service.GetAll(new GetAllWmsCommonsInput { Filter = name });
            Assert.Equal(id, Assert.Single(list.Items).Id);
        }
    }
}
