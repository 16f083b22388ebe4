/*
 * Both types pair one key with the list of region keys to assign to it.
 */
using System.Collections.Generic;

namespace quadavan.Entities.Dtos
{
    public class AssignRegionsDto
    {
        public int Id { get; set; }
        public IList<int> RegionIds { get; set; }
    }
    public class ApiDeviceAssignRegionsDto
    {
        public int DeviceId { get; set; }
        public IList<int> RegionIds { get; set; }
    }
}
