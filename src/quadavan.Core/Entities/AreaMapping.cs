using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    /// <summary>
    /// A device (DeviceId holds its device uid) that leads into or out of a region whose occupancy is
    /// counted (RegionMapType Occupancy or OccupancyLimit); EntryType is the services' entry type
    /// (1 ingress, 2 egress); State false leaves the mapping out.
    /// </summary>
    [Table("UmsAreaMapping")]
    public class AreaMapping : Entity
    {
        public int RegionId { get; set; }

        public string DeviceId { get; set; }

        public RegionMapType RegionMapType { get; set; }

        public int EntryType { get; set; }

        public bool State { get; set; }
    }
}
