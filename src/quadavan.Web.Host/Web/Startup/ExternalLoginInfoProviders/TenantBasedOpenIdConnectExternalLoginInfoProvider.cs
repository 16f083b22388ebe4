/*
 * Supplies per-tenant OpenID Connect login settings through the base, using the library's OpenID
 * Connect provider name.
 */
using Abp.AspNetZeroCore.Web.Authentication.External.OpenIdConnect;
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
    public class TenantBasedOpenIdConnectExternalLoginInfoProvider : TenantBasedExternalLoginInfoProviderBase, ITransientDependency
    {
        protected override string Name => OpenIdConnectExternalLoginInfoProvider.Name;

        public TenantBasedOpenIdConnectExternalLoginInfoProvider(ISettingManager settingManager, ICacheManager cacheManager, IAbpSession abpSession)
            : base(settingManager, cacheManager, abpSession)
        {
        }
    }
}
