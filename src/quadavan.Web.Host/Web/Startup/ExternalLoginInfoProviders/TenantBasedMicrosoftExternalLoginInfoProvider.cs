/*
 * Supplies per-tenant Microsoft login settings through the base, using the library's Microsoft
 * provider name.
 */
using Abp.AspNetZeroCore.Web.Authentication.External.Microsoft;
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
    public class TenantBasedMicrosoftExternalLoginInfoProvider : TenantBasedExternalLoginInfoProviderBase, ITransientDependency
    {
        protected override string Name => MicrosoftExternalLoginInfoProvider.Name;

        public TenantBasedMicrosoftExternalLoginInfoProvider(ISettingManager settingManager, ICacheManager cacheManager, IAbpSession abpSession)
            : base(settingManager, cacheManager, abpSession)
        {
        }
    }
}
