/*
 * Maps an access group to its owning controller, a Device row reached through ControllerId, with
 * its name, unique key and group numbers, under tenant filtering and full auditing.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace quadavan.Entities
{
    /// <summary>
    /// An access group (MELLALIO) of one controller: door, floor and alarm group numbers.
    /// </summary>
    [Table("UmsMELLALIO")]
    public partial class ControllerAccessGroup : FullAuditedEntity, IMayHaveTenant
    {
        public int? TenantId { get; set; }

        public int ControllerId { get; set; }

        [ForeignKey(nameof(ControllerId))]
        public Device Controller { get; set; }

        public string Name { get; set; }

        public long MELLALIOUniqueKey { get; set; }

        public int DoorGroupNo { get; set; }

        public int FloorGroupNo { get; set; }

        public int AlarmGroupNo { get; set; }

        /// <summary>
        /// Unlike ControllerId, RegionId has no navigation property.
        /// </summary>
        public int? RegionId { get; set; }
    }
}
