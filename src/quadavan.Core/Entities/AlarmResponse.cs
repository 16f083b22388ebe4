using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace quadavan.Entities
{
    /// <summary>
    /// A canned response text an operator can give to an alarm in a region.
    /// </summary>
    [Table("UmsAlarmResponse")]
    public class AlarmResponse : FullAuditedEntity, IMayHaveTenant
    {
        public int? TenantId { get; set; }

        public int? RegionId { get; set; }

        [ForeignKey(nameof(RegionId))]
        public Region Region { get; set; }

        public string ResponseId { get; set; }

        public string Text { get; set; }
    }
}
