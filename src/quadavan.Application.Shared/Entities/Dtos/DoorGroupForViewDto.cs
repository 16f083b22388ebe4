/*
 * Adds display names to door assignments, putting the door and timezone names beside the
 * AssignedItemTimzone members, and lists them under a door group.
 */
using System.Collections.Generic;

namespace quadavan.Entities.Dtos
{
    public class AssignedDoorForViewDto : ServiceCore.Shared.AssignedItemTimzone
    {
        public string DoorName { get; set; }
        public string TzName { get; set; }
    }

    public class DoorGroupForViewDto : UmsDeviceCommonDto
    {
        public IList<AssignedDoorForViewDto> AssignedDoors { get; set; }
    }

}
