/*
 * A floor group: a nullable list of floors, each with a timezone, using AssignedItemTimzone.
 */
using System.Collections.Generic;

namespace quadavan.ServiceCore.Shared
{
    public class FloorGroupData
    {
        public IList<AssignedItemTimzone>? AssignedFloors { get; set; }
    }
}
