/*
 * Tests the ingress device lists that the regions service builds for one region. Devices and a
 * region map are seeded directly, then GetOperationList is called inside a unit of work. The
 * Assign and Unassign operations are compared against the expected ids. A second test shows that
 * the name filter ignores letter case.
 */
using System.Linq;
using System.Threading.Tasks;
using Abp.Domain.Uow;
using quadavan.Entities;
using quadavan.Entities.Common;
using quadavan.ServiceCore.Shared;
using Xunit;

namespace quadavan.Tests.Application.Regions
{
    [Collection(ApplicationDatabaseCollection.Name)]
    public class RegionIngressDevicesTests : RegionsGroupTestBase
    {
        [Fact]
        public async Task Region_ingress_device_lists_show_the_mapped_and_the_free_ingress_devices()
        {
            var name = NewName("gate");
            // Three devices share the random name prefix, so the filter matches all three by name.
            // The exact-array assertions therefore also show that the Input device is kept out of
            // both ingress lists. Its id is discarded because it is expected nowhere.
            var (regionId, mappedId, freeId, _) = UsingDbContext(db =>
            {
                var region = new Region { TenantId = 1, Name = name };
                var mapped = new Device { TenantId = 1, Type = DeviceType.Turnstiles_BT, Name = name + " in", Enabled = true };
                var free = new Device { TenantId = 1, Type = DeviceType.SlidingGate, Name = name + " yard", Enabled = true };
                var input = new Device { TenantId = 1, Type = DeviceType.Input, Name = name + " sensor", Enabled = true };
                db.AddRange(region, mapped, free, input);
                db.SaveChanges();
                // Only the turnstile is mapped to the region as an ingress device, and the sliding
                // gate stays unmapped.
                db.RegionMaps.Add(new RegionMap { MapType = RegionMapType.IngressDevice, PrimaryId = mapped.Id, RegionId = region.Id });
                return (region.Id, mapped.Id, free.Id, input.Id);
            });
            var service = Resolve<WmsRegionsAppService>();

            // Each call opens and completes its own unit of work and returns the listed ids in
            // page order.
            async Task<int[]> List(ListOperationType operation)
            {
                using (var uow = Resolve<IUnitOfWorkManager>().Begin())
                {
                    var page = await service.GetOperationList(new ListOperationInput
                    {
                        Id = regionId, DeviceType = DeviceType.Ingress, ListOperationType = operation, Filter = name, MaxResultCount = 100
                    });
                    await uow.CompleteAsync();
                    return page.Items.Select(x => x.Id).ToArray();
                }
            }

            // Assign lists the ingress devices already mapped to the region, and Unassign lists
            // the ingress devices that are not mapped.
            Assert.Equal(new[] { mappedId }, await List(ListOperationType.Assign));
            Assert.Equal(new[] { freeId }, await List(ListOperationType.Unassign));
        }

        [Fact]
        public async Task Region_ingress_device_list_matches_a_filter_typed_in_capitals()
        {
            var name = NewName("gate");
            var (regionId, deviceId) = UsingDbContext(db =>
            {
                var region = new Region { TenantId = 1, Name = name };
                var device = new Device { TenantId = 1, Type = DeviceType.SlidingGate, Name = name + " yard", Enabled = true };
                db.AddRange(region, device);
                db.SaveChanges();
                return (region.Id, device.Id);
            });

            using (var uow = Resolve<IUnitOfWorkManager>().Begin())
            {
                var page = await Resolve<WmsRegionsAppService>().GetOperationList(new ListOperationInput
                {
                    Id = regionId, DeviceType = DeviceType.Ingress, ListOperationType = ListOperationType.Unassign, Filter = name.ToUpper(), MaxResultCount = 100
                });
                await uow.CompleteAsync();
                Assert.Equal(new[] { deviceId }, page.Items.Select(x => x.Id).ToArray());
            }
        }
    }
}
