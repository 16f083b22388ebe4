using System.Collections.Generic;

namespace quadavan.Entities.Dtos
{
    public partial class NacLiftCombinedDto
    {
        public IList<NacDestinationLiftDto> DestinationLifts { get; set; }

        public IList<NacLiftFloorDto> LiftFloors { get; set; }
    }

    /// <summary>
    /// A destination lift under a NAC lift (its device row's address and name; the rest from its config).
    /// </summary>
    public class NacDestinationLiftDto
    {
        public int Address { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// A floor of a NAC lift (its device row's address and name; the rest from its config).
    /// </summary>
    public class NacLiftFloorDto
    {
        public int Address { get; set; }
        public string Name { get; set; }
    }
}
