/*
 * Carries a controller key, a DeltaTimeMinute value and floor assignments for a matching floor
 * group lookup.
 */
using System.Collections.Generic;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class GetMatchedFloorGroupInput
    {
        public int ControllerId { get; set; }
        public int DeltaTimeMinute { get; set; }
        public IList<AssignedItemTimzone> AssignedFloors { get; set; }
    }
}
