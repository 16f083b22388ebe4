using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities.Auditing;

namespace quadavan.Entities
{
    /// <summary>
    /// Links an item (device, card holder, user, ...) given by MapType and PrimaryId to a region.
    /// </summary>
    [Table("UmsRegionMap")]
    public class RegionMap : AuditedEntity
    {
        /// <summary>
        /// The map types under the names the seed's update scripts use.
        /// </summary>
        public static class RegionMapType
        {
            public const ServiceCore.Shared.RegionMapType Device = ServiceCore.Shared.RegionMapType.Device;
            public const ServiceCore.Shared.RegionMapType CardHolder = ServiceCore.Shared.RegionMapType.CardHolder;
        }

        public ServiceCore.Shared.RegionMapType MapType { get; set; }

        public int PrimaryId { get; set; }

        public int RegionId { get; set; }
    }
}
