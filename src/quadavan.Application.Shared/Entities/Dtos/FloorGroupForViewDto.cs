/*
 * Adds floor and timezone names to each AssignedItemTimzone and lists them under a floor group for
 * display.
 */
using System.Collections.Generic;

namespace quadavan.Entities.Dtos
{
    public class AssignedFloorForViewDto : ServiceCore.Shared.AssignedItemTimzone
    {
        public string FloorName { get; set; }
        public string TzName { get; set; }
    }

    public class FloorGroupForViewDto : UmsDeviceCommonDto
    {
        public IList<AssignedFloorForViewDto> AssignedFloors { get; set; }
    }

}
