/*
 * Groups hold a list of AssignedItemTimzone entries, each pairing an item number with a timezone
 * and an IsRas flag. The expanded subtype also records a DeviceType.
 */
using System.Collections.Generic;

namespace quadavan.ServiceCore.Shared
{
    public class AssignedItemTimzone
    {
        public int ItemNo { get; set; }

        public int Timezone { get; set; }

        public bool IsRas { get; set; }
    }





    public class DoorGroupData
    {
        public IList<AssignedItemTimzone>? AssignedDoors { get; set; }
    }

    public class ExpandedAssignedItemTimzone : AssignedItemTimzone
    {
        public DeviceType DevType { get; set; }
    }

}
