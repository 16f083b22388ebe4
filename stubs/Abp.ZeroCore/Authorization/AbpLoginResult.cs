// Stand-in for the Abp.ZeroCore package (not served here): the result of a login check.
using System.Security.Claims;
using Abp.Authorization.Users;
using Abp.MultiTenancy;

namespace Abp.Authorization
{
    public enum AbpLoginResultType : byte
    {
        Success = 1,
        InvalidUserNameOrEmailAddress,
        InvalidPassword,
        UserIsNotActive,
        InvalidTenancyName,
        TenantIsNotActive,
        UserEmailIsNotConfirmed,
        UnknownExternalLogin,
        LockedOut,
        UserPhoneNumberIsNotConfirmed,
        FailedForOtherReason
    }

    public class AbpLoginResult<TTenant, TUser>
        where TTenant : AbpTenant<TUser>
        where TUser : AbpUserBase
    {
        public AbpLoginResultType Result { get; private set; }

        public string FailReason { get; private set; }

        public TTenant Tenant { get; private set; }

        public TUser User { get; private set; }

        public ClaimsIdentity Identity { get; private set; }

        public AbpLoginResult(AbpLoginResultType result, TTenant tenant = null, TUser user = null)
        {
            Result = result;
            Tenant = tenant;
            User = user;
        }

        public AbpLoginResult(TTenant tenant, TUser user, ClaimsIdentity identity)
            : this(AbpLoginResultType.Success, tenant)
        {
            User = user;
            Identity = identity;
        }

        public AbpLoginResult(string failReason, TTenant tenant = null, TUser user = null)
            : this(AbpLoginResultType.FailedForOtherReason, tenant, user)
        {
            FailReason = failReason;
        }
    }
}
