using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using Xunit;

namespace quadavan.Tests.Application.Regions
{
    [Collection(ApplicationDatabaseCollection.Name)]
    public class SitesTests : RegionsGroupTestBase
    {
        [Fact]
        public async Task Created_site_is_listed_and_read_back()
        {
            var service = Resolve<IWmsSitesAppService>();
            var name = NewName("Site");

            var id = await service.CreateOrEdit(new CreateOrEditSiteDto { Name = name, Location = "Level 2" });

            var list = await service.GetAll(new GetAllWmsCommonsInput { Filter = name });
            var listed = Assert.Single(list.Items);
            Assert.Equal(id, listed.Id);
            Assert.Equal("Level 2", listed.Location);
            Assert.Equal(name, (await service.GetSiteForEdit(new EntityDto(id))).Name);
        }
    }
}
