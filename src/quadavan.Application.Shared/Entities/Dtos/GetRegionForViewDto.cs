using System.Collections.Generic;

namespace quadavan.Entities.Dtos
{
    /// <summary>
    /// All three members are null unless set.
    /// </summary>
    public class GetRegionForViewDto
    {
        public RegionDto Region { get; set; }
        public IList<RegionDto> AssignedRegions { get; set; }
        public IList<DeviceDto> AssignedDevices { get; set; }
        /// <summary>
        /// The page of sub-regions GetSubRegionsForView lists, and how many there are in all.
        /// </summary>
        public IList<RegionDto> Regions { get; set; }
        public int TotalCount { get; set; }
    }
}
