using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace quadavan.Entities
{
    /// <summary>
    /// Record RecordNo of a controller's timezone or holiday table holds the device DeviceId.
    /// </summary>
    [Table("UmsTzHolidayLink")]
    public class TimezoneHolidayLink : CreationAuditedEntity, IMayHaveTenant
    {
        public int? TenantId { get; set; }

        public int ControllerId { get; set; }

        public int DeviceId { get; set; }

        public int RecordNo { get; set; }

        public string Name { get; set; }
    }
}
