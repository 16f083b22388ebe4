/*
 * Tests the regions application service: create and read back, sub-region assignment, repeated
 * cardholder assignment, and refusal of an empty name. Each test makes its own regions with random
 * names, so the filtered lists hold only its own records.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.Runtime.Validation;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;
using Xunit;

namespace quadavan.Tests.Application.Regions
{
    [Collection(ApplicationDatabaseCollection.Name)]
    public class RegionsTests : RegionsGroupTestBase
    {
        [Fact]
        public async Task Created_region_is_listed_and_read_back()
        {
            var service = Resolve<IWmsRegionsAppService>();
            var name = NewName("Region");

            // CreateOrEdit returns the new region's id directly.
            var id = await service.CreateOrEdit(new CreateOrEditRegionDto { Name = name, Notes = "north wing" });

            var list = await service.GetAll(new GetAllWmsCommonsInput { Filter = name });
            var listed = Assert.Single(list.Items);
            Assert.Equal(id, listed.Id);
            Assert.Equal("north wing", listed.Notes);
            var edit = await service.GetRegionForEdit(new EntityDto(id));
            // The edit DTO wraps the region, so the name is read from edit.Region.
            Assert.Equal(name, edit.Region.Name);
        }

        [Fact]
        public async Task Sub_region_set_by_the_assignment_update_is_listed_under_its_region()
        {
            var service = Resolve<IWmsRegionsAppService>();
            var name = NewName("Parent");
            var parentId = await service.CreateOrEdit(new CreateOrEditRegionDto { Name = name });
            var childId = await service.CreateOrEdit(new CreateOrEditRegionDto { Name = NewName("Child") });

            // The assignment update sets the child as the parent's sub-region. An empty device
            // update list goes with it, so only the sub-region assignment changes.
            await service.UpdateRegionAssigneds(new UpdateDeviceAssignedsDto
            {
                Id = parentId, Name = name, AssignedRegionIds = new List<int> { childId }, DeviceRegionnUpdateDtos = new List<DeviceRegionnUpdateDto>()
            });

            var view = await service.GetSubRegionsForView(new GetSubRegionsInput { Id = parentId });
            Assert.Equal(childId, Assert.Single(view.Regions).Id);
            // TotalCount must agree with the single listed sub-region.
            Assert.Equal(1, view.TotalCount);
        }

        [Fact]
        public async Task Assignment_update_without_lists_keeps_the_sub_regions()
        {
            var service = Resolve<IWmsRegionsAppService>();
            var name = NewName("Parent");
            var parentId = await service.CreateOrEdit(new CreateOrEditRegionDto { Name = name });
            var childId = await service.CreateOrEdit(new CreateOrEditRegionDto { Name = NewName("Child") });
            await service.UpdateRegionAssigneds(new UpdateDeviceAssignedsDto
            {
                Id = parentId, Name = name, AssignedRegionIds = new List<int> { childId }, DeviceRegionnUpdateDtos = new List<DeviceRegionnUpdateDto>()
            });

            // This update carries no AssignedRegionIds or DeviceRegionnUpdateDtos, only a new
            // Notes value.
            await service.UpdateRegionAssigneds(new UpdateDeviceAssignedsDto { Id = parentId, Name = name, Notes = "renamed" });

            var view = await service.GetSubRegionsForView(new GetSubRegionsInput { Id = parentId });
            // The child set by the earlier update must still be listed, so null lists must leave
            // the existing assignments untouched.
            Assert.Equal(childId, Assert.Single(view.Regions).Id);
        }

        [Fact]
        public async Task Adding_an_assigned_region_again_keeps_the_cardholder_in_it()
        {
            var service = Resolve<IWmsRegionsAppService>();
            var regionId = await service.CreateOrEdit(new CreateOrEditRegionDto { Name = NewName("Lobby") });
            var cardholderId = UsingDbContext(db =>
            {
                var cardholder = new CardHolder { TenantId = 1, FirstName = "Assigned", LastName = NewName("Twice") };
                db.CardHolders.Add(cardholder);
                db.SaveChanges();
                return cardholder.Id;
            });
            var input = new AssignRegionsDto { Id = cardholderId, RegionIds = new List<int> { regionId } };
            // The first call maps the cardholder to the region.
            await service.AddCardholderAssignedRegions(input);

            // Sending the same assignment again returns the region id. The count below then shows
            // that no second cardholder map is written.
            Assert.Equal(regionId, await service.AddCardholderAssignedRegions(input));
            // Exactly one cardholders map row is expected for this cardholder after the two
            // identical calls.
            Assert.Equal(1, UsingDbContext(db => db.RegionMaps.Count(m => m.MapType == RegionMapType.cardholders && m.PrimaryId == cardholderId)));
        }

        [Fact]
        public async Task Region_without_a_name_is_refused()
        {
            var service = Resolve<IWmsRegionsAppService>();
            var notes = NewName("Nameless");

            // An empty name fails validation, and AbpValidationException is thrown.
            await Assert.ThrowsAsync<AbpValidationException>(() => service.CreateOrEdit(new CreateOrEditRegionDto { Name = "", Notes = notes }));

            // The random notes value marks the attempt, so finding no region with it shows nothing
            // was stored.
            Assert.False(UsingDbContext(db => db.Regions.Any(r => r.Notes == notes)));
        }
    }
}
