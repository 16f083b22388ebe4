// Stand-in for the Abp.ZeroCore package (not served here): editions and their feature values.
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Application.Features;
using Abp.Domain.Entities.Auditing;

namespace Abp.Application.Editions
{
    [Table("AbpEditions")]
    public class Edition : FullAuditedEntity<int>
    {
        public const int MaxNameLength = 32;
        public const int MaxDisplayNameLength = 64;

        [Required, StringLength(MaxNameLength)]
        public virtual string Name { get; set; }

        [Required, StringLength(MaxDisplayNameLength)]
        public virtual string DisplayName { get; set; }

        public Edition()
        {
            Name = System.Guid.NewGuid().ToString("N");
        }

        public Edition(string displayName)
            : this()
        {
            DisplayName = displayName;
        }
    }

    /// <summary>The value of a feature for an edition.</summary>
    public class EditionFeatureSetting : FeatureSetting
    {
        public virtual int EditionId { get; set; }

        [ForeignKey("EditionId")]
        public virtual Edition Edition { get; set; }

        public EditionFeatureSetting()
        {
        }

        public EditionFeatureSetting(int editionId, string name, string value)
            : base(name, value)
        {
            EditionId = editionId;
        }
    }
}

namespace Abp.Application.Features
{
    /// <summary>A stored feature value (AbpFeatures, one table with a Discriminator).</summary>
    [Table("AbpFeatures")]
    public abstract class FeatureSetting : CreationAuditedEntity<long>, Abp.Domain.Entities.IMayHaveTenant
    {
        public virtual int? TenantId { get; set; }

        [Required, StringLength(128)]
        public virtual string Name { get; set; }

        [Required, StringLength(2000)]
        public virtual string Value { get; set; }

        protected FeatureSetting()
        {
        }

        protected FeatureSetting(string name, string value)
        {
            Name = name;
            Value = value;
        }
    }

    /// <summary>The value of a feature overridden for one tenant.</summary>
    public class TenantFeatureSetting : FeatureSetting
    {
        public TenantFeatureSetting()
        {
        }

        public TenantFeatureSetting(int tenantId, string name, string value)
            : base(name, value)
        {
            TenantId = tenantId;
        }
    }
}
