/*
 * Supplies per-tenant Facebook login settings through the base, using the library's Facebook
 * provider name.
 */
using Abp.AspNetZeroCore.Web.Authentication.External.Facebook;
using Abp.Configuration;
using Abp.Dependency;
using Abp.Runtime.Caching;
using Abp.Runtime.Session;

namespace quadavan.Web.Startup.ExternalLoginInfoProviders
{
    /// <summary>
    /// Transient: each resolve creates a new instance, and the cached settings live in the cache
    /// rather than here.
    /// </summary>
    public class TenantBasedFacebookExternalLoginInfoProvider : TenantBasedExternalLoginInfoProviderBase, ITransientDependency
    {
        protected override string Name => FacebookExternalLoginInfoProvider.Name;

        public TenantBasedFacebookExternalLoginInfoProvider(ISettingManager settingManager, ICacheManager cacheManager, IAbpSession abpSession)
            : base(settingManager, cacheManager, abpSession)
        {
        }
    }
}
