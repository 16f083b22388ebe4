// Stand-in for the Abp.ZeroCore package (not served here): the generic role entity.
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Authorization.Users;
using Abp.Domain.Entities.Auditing;

namespace Abp.Authorization.Roles
{
    public abstract class AbpRole<TUser> : AbpRoleBase, IFullAudited<TUser>
        where TUser : AbpUser<TUser>
    {
        [ForeignKey("CreatorUserId")]
        public virtual TUser CreatorUser { get; set; }

        [ForeignKey("LastModifierUserId")]
        public virtual TUser LastModifierUser { get; set; }

        [ForeignKey("DeleterUserId")]
        public virtual TUser DeleterUser { get; set; }

        protected AbpRole()
        {
        }

        protected AbpRole(int? tenantId, string name, string displayName)
            : base(tenantId, name, displayName)
        {
        }
    }
}
