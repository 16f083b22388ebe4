/*
 * Supplies per-tenant Google login settings through the base, using the library's Google provider
 * name.
 */
using Abp.AspNetZeroCore.Web.Authentication.External.Google;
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
    public class TenantBasedGoogleExternalLoginInfoProvider : TenantBasedExternalLoginInfoProviderBase, ITransientDependency
    {
        protected override string Name => GoogleExternalLoginInfoProvider.Name;

        public TenantBasedGoogleExternalLoginInfoProvider(ISettingManager settingManager, ICacheManager cacheManager, IAbpSession abpSession)
            : base(settingManager, cacheManager, abpSession)
        {
        }
    }
}
