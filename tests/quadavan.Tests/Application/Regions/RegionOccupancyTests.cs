/*
 * Tests the region occupancy service: cardholders with an in-region activity are counted, and
 * resetting the region brings the count to zero.
 */
using System;
using System.Threading.Tasks;
using quadavan.Entities;
using quadavan.ServiceCore.Shared;
using Xunit;

namespace quadavan.Tests.Application.Regions
{
    [Collection(ApplicationDatabaseCollection.Name)]
    public class RegionOccupancyTests : RegionsGroupTestBase
    {
        [Fact]
        public async Task Card_holders_in_a_region_are_counted_and_reset()
        {
            var service = Resolve<IWmsRegionOccupancyAppService>();
            var regionId = UsingDbContext(db =>
            {
                var region = new Region { TenantId = 1, Name = NewName("Occupied") };
                db.Regions.Add(region);
                // Each pass adds a new cardholder with an InRegion activity in the new region.
                // These rows are saved together with the region through their navigation
                // properties.
                foreach (var lastName in new[] { "In", "Also in" })
                {
                    db.Add(new CardholderActivity
                    {
                        Cardholder = new CardHolder { TenantId = 1, FirstName = "Occupant", LastName = lastName },
                        Region = region,
                        ActivityType = ActivityType.InRegion,
                        TimeStamped = DateTime.UtcNow
                    });
                }
                db.SaveChanges();
                return region.Id;
            });

            // Two cardholders were seeded in the region, so the count is 2.
            Assert.Equal(2, await service.GetCardholdersInRegionCount(regionId));

            // After the reset, the same count call must return 0 for this region.
            await service.ResetRegionOccupancy(regionId);
            Assert.Equal(0, await service.GetCardholdersInRegionCount(regionId));
        }
    }
}
