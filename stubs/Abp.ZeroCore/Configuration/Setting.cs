// Stand-in for the Abp.ZeroCore package (not served here): a stored setting value (AbpSettings).
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace Abp.Configuration
{
    /// <summary>A setting value for the application (TenantId and UserId null), a tenant or a user.</summary>
    [Table("AbpSettings")]
    public class Setting : AuditedEntity<long>, IMayHaveTenant
    {
        public const int MaxNameLength = 256;

        public virtual int? TenantId { get; set; }

        public virtual long? UserId { get; set; }

        [Required, StringLength(MaxNameLength)]
        public virtual string Name { get; set; }

        public virtual string Value { get; set; }

        public Setting()
        {
        }

        public Setting(int? tenantId, long? userId, string name, string value)
        {
            TenantId = tenantId;
            UserId = userId;
            Name = name;
            Value = value;
        }
    }
}
