/*
 * Seeds two regions with a door in each and one status row per door, keyed by its DeviceUid. It
 * then asks the statuses service for both doors while allowing only the first region. The result
 * must hold just that door with its single status, so the allowed regions, not the uid list,
 * decide what is returned. The lookup by uid is then checked for the same door.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.Entities;
using quadavan.ServiceCore.Shared;
using Xunit;

namespace quadavan.Tests.Application.Events
{
    /// <summary>The statuses the event service keeps per device, as the status pages read them (DeviceStatusesAppService).</summary>
    [Collection(ApplicationDatabaseCollection.Name)]
    public class DeviceStatusesTests : EventsTestBase
    {
        [Fact]
        public async Task Statuses_of_devices_in_the_allowed_regions_are_given()
        {
            // Saving both regions together gives each its Id for the doors' RegionId.
            var (regionId, otherRegionId) = UsingDbContext(db =>
            {
                var region = new Region { TenantId = 1, Name = UniqueName("Lobby") };
                var other = new Region { TenantId = 1, Name = UniqueName("Yard") };
                db.Regions.AddRange(region, other);
                db.SaveChanges();
                return (region.Id, other.Id);
            });
            var door = MakeDevice(DeviceType.Door, UniqueName("Door"));
            var gate = MakeDevice(DeviceType.Door, UniqueName("Gate"));
            UsingDbContext(db =>
            {
                // Regions are set on the doors here because MakeDevice takes no region.
                db.Devices.Find(door.Id).RegionId = regionId;
                db.Devices.Find(gate.Id).RegionId = otherRegionId;
                db.DeviceStatuses.Add(new DeviceStatus { TenantId = 1, StatusUid = door.DeviceUid, EventCode = (int)EventCode.DoorOpen, ResourceText = "Enabled", CreationTime = DateTime.UtcNow });
                // Both status rows are the same apart from the uid, so only the region can tell
                // them apart.
                db.DeviceStatuses.Add(new DeviceStatus { TenantId = 1, StatusUid = gate.DeviceUid, EventCode = (int)EventCode.DoorOpen, ResourceText = "Enabled", CreationTime = DateTime.UtcNow });
                return 0;
            });
            var service = Resolve<IDeviceStatusesAppService>();

            // The gate's uid is requested, but its region is not in the allowed list, so the gate
            // must be left out.
            var statuses = await InUnitOfWork(() => service.GetDeviceStatus(new StatusInfoRequestDto
            {
                DeviceUids = new List<string> { door.DeviceUid, gate.DeviceUid },
                AllowedRegionIds = new List<int> { regionId }
            }));

            var device = Assert.Single(statuses);
            Assert.Equal(door.DeviceUid, device.DeviceUid);
            var status = Assert.Single(device.Statuses);
            Assert.Equal((int)EventCode.DoorOpen, status.EventCode);
            Assert.Equal("Enabled", status.StatusText);

            // GetDeviceStatusByUid takes no region list and returns the door's name and its one
            // status.
            var byUid = await InUnitOfWork(() => service.GetDeviceStatusByUid(door.DeviceUid));
            Assert.Equal(door.Name, byUid.Name);
            Assert.Single(byUid.Statuses);
        }
    }
}
