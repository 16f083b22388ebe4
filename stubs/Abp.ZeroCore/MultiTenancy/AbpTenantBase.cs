// Stand-in for the Abp.ZeroCore package (not served here): the tenant entities.
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Application.Editions;
using Abp.Authorization.Users;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace Abp.MultiTenancy
{
    /// <summary>A tenant, stored in AbpTenants.</summary>
    [Table("AbpTenants")]
    public abstract class AbpTenantBase : FullAuditedEntity<int>, IPassivable
    {
        public const int MaxTenancyNameLength = 64;
        public const int MaxNameLength = 128;
        public const int MaxConnectionStringLength = 1024;
        public const string TenancyNameRegex = "^[a-zA-Z][a-zA-Z0-9_-]{1,}$";

        [Required, StringLength(MaxTenancyNameLength)]
        public virtual string TenancyName { get; set; }

        [Required, StringLength(MaxNameLength)]
        public virtual string Name { get; set; }

        [StringLength(MaxConnectionStringLength)]
        public virtual string ConnectionString { get; set; }

        public virtual bool IsActive { get; set; }

        protected AbpTenantBase()
        {
            IsActive = true;
        }
    }

    public abstract class AbpTenant<TUser> : AbpTenantBase, IFullAudited<TUser>
        where TUser : AbpUserBase
    {
        public virtual int? EditionId { get; set; }

        [ForeignKey("EditionId")]
        public virtual Edition Edition { get; set; }

        [ForeignKey("CreatorUserId")]
        public virtual TUser CreatorUser { get; set; }

        [ForeignKey("LastModifierUserId")]
        public virtual TUser LastModifierUser { get; set; }

        [ForeignKey("DeleterUserId")]
        public virtual TUser DeleterUser { get; set; }

        protected AbpTenant()
        {
        }

        protected AbpTenant(string tenancyName, string name)
            : this()
        {
            TenancyName = tenancyName;
            Name = name;
        }
    }
}
