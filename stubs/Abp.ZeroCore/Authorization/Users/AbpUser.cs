// Stand-in for the Abp.ZeroCore package (not served here): the generic user entity.
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities.Auditing;

namespace Abp.Authorization.Users
{
    public abstract class AbpUser<TUser> : AbpUserBase, IFullAudited<TUser>
        where TUser : AbpUser<TUser>
    {
        [ForeignKey("CreatorUserId")]
        public virtual TUser CreatorUser { get; set; }

        [ForeignKey("LastModifierUserId")]
        public virtual TUser LastModifierUser { get; set; }

        [ForeignKey("DeleterUserId")]
        public virtual TUser DeleterUser { get; set; }
    }
}
