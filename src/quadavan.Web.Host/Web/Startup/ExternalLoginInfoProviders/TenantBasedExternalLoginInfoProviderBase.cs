/*
 * Supplies an external login provider's settings from the current tenant's JSON setting. Results
 * are cached under the provider name plus the tenant id. A host request, or a tenant with no
 * setting, gets an info with only the name filled in. Subclasses supply just the provider name.
 */
using System.Text.Json;
using Abp.AspNetZeroCore.Web.Authentication.External;
using Abp.Configuration;
using Abp.Runtime.Caching;
using Abp.Runtime.Session;
using quadavan.Web.Authentication.External;

namespace quadavan.Web.Startup.ExternalLoginInfoProviders
{
    /// <summary>
    /// An external login provider whose settings are those the current tenant keeps (setting
    /// App.ExternalLoginProvider.Tenant.{Name}, JSON), cached per tenant.
    /// </summary>
    public abstract class TenantBasedExternalLoginInfoProviderBase : IExternalLoginInfoProvider
    {
        private readonly ISettingManager _settingManager;
        private readonly ICacheManager _cacheManager;
        private readonly IAbpSession _abpSession;

        protected abstract string Name { get; }

        protected TenantBasedExternalLoginInfoProviderBase(ISettingManager settingManager, ICacheManager cacheManager, IAbpSession abpSession)
        {
            _settingManager = settingManager;
            _cacheManager = cacheManager;
            _abpSession = abpSession;
        }

        public ExternalLoginProviderInfo GetExternalLoginInfo()
        {
            var tenantId = _abpSession.TenantId;
            // The key includes the tenant, so tenant 5 gets Name followed by -5, while the host
            // gets Name followed by a bare dash; the factory runs only on a cache miss.
            return _cacheManager.GetExternalLoginInfoProviderCache().Get(Name + "-" + tenantId, () =>
            {
                // The host has no tenant setting to read, so it goes straight to the empty-info
                // case.
                var json = tenantId.HasValue
                    ? _settingManager.GetSettingValueForTenant(ExternalLoginProviderSettingProvider.GetSettingName(Name), tenantId.Value)
                    : null;
                var info = string.IsNullOrEmpty(json)
                    ? new ExternalLoginProviderInfo(Name, null, null)
                    : JsonSerializer.Deserialize<ExternalLoginProviderInfo>(json);
                // The provider's own name overrides any name stored in the JSON.
                info.Name = Name;
                return info;
            });
        }
    }
}
