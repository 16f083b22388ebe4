/*
 * Tests the sites application service: a created site is listed and read back, and select-all by
 * filter gives the expected count after a selection update.
 */
using System.Collections.Generic;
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

            // Location is set here so that the list item shows it.
            var id = await service.CreateOrEdit(new CreateOrEditSiteDto { Name = name, Location = "Level 2" });

            var list = await service.GetAll(new GetAllWmsCommonsInput { Filter = name });
            var listed = Assert.Single(list.Items);
            Assert.Equal(id, listed.Id);
            Assert.Equal("Level 2", listed.Location);
            Assert.Equal(name, (await service.GetSiteForEdit(new EntityDto(id))).Name);
        }

        [Fact]
        public async Task Select_all_by_filter_takes_the_matched_sites_off_the_left_out_ones()
        {
            var service = Resolve<IWmsSitesAppService>();
            var name = NewName("Site");
            var a = await service.CreateOrEdit(new CreateOrEditSiteDto { Name = name + " a" });
            var b = await service.CreateOrEdit(new CreateOrEditSiteDto { Name = name + " b" });

            // SelectAll returns a count; the unfiltered count is taken before any selection
            // change.
            var all = await service.SelectAll(new GetAllWmsCommonsInput());
            // Both new sites are sent as the list selection.
            await Resolve<IListAppService>().UpdateSelection(new ListSelectionDto
            {
                ListItems = new List<ListItem> { new ListItem { Id = a }, new ListItem { Id = b } }
            });

            // With a filter that matches only site a, the result is one fewer than the earlier
            // unfiltered count; for example, 10 before gives 9.
            Assert.Equal(all - 1, await service.SelectAll(new GetAllWmsCommonsInput { Filter = name + " a" }));
        }
    }
}
