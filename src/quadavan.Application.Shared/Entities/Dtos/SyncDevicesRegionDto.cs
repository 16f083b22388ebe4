/*
 * Pairs one region key with the device keys to sync to it.
 */
using System.Collections.Generic;

namespace quadavan.Entities.Dtos
{
    public class SyncDevicesRegionDto
    {
        public int RegionId { get; set; }
        public IList<int> DeviceIds { get; set; }
    }
}
