/*
 * Supplies per-tenant WS-Federation login settings through the base, using the library's
 * WS-Federation provider name.
 */
using Abp.AspNetZeroCore.Web.Authentication.External.WsFederation;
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
    public class TenantBasedWsFederationExternalLoginInfoProvider : TenantBasedExternalLoginInfoProviderBase, ITransientDependency
    {
        protected override string Name => WsFederationExternalLoginInfoProvider.Name;

        public TenantBasedWsFederationExternalLoginInfoProvider(ISettingManager settingManager, ICacheManager cacheManager, IAbpSession abpSession)
            : base(settingManager, cacheManager, abpSession)
        {
        }
    }
}
