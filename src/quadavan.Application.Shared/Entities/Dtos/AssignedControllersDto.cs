/*
 * Pairs one device id with the ids of its assigned controllers.
 */
using System.Collections.Generic;

namespace quadavan.Entities.Dtos
{
    public class AssignedControllersDto
    {
        public int DeviceId { get; set; }
        public IList<int> Controllers { get; set; }
    }
}
