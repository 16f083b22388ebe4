using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    /// <summary>
    /// Links a controller access group (MELLALIOId) to a card holder or a UAG (PrimaryId, by MapType).
    /// </summary>
    [Table("UmsMELLALIOMap")]
    public class MELLALIOMap : FullAuditedEntity, IMayHaveTenant
    {
        public int? TenantId { get; set; }

        public MELLALIOMapType MapType { get; set; }

        public int PrimaryId { get; set; }

        public int MELLALIOId { get; set; }

        [ForeignKey(nameof(MELLALIOId))]
        public ControllerAccessGroup MELLALIO { get; set; }

        public int? UAGId { get; set; }
    }
}
