/*
 * Gives any ICacheManager an extension returning the typed, string-keyed cache of external login
 * provider info under one fixed cache name, so every caller shares that cache.
 */
using Abp.Runtime.Caching;
using Abp.AspNetZeroCore.Web.Authentication.External;
using Abp.Application.Services;
using quadavan.Web.Startup.ExternalLoginInfoProviders;

namespace quadavan.Web.Startup.ExternalLoginInfoProviders
{
    public static class ExternalLoginInfoProvidersCacheManagerExtensions
    {
        private const string CacheName = "AppExternalLoginInfoProvidersCache";

        public static ITypedCache<string, ExternalLoginProviderInfo> GetExternalLoginInfoProviderCache(this ICacheManager cacheManager)
        {
            return cacheManager.GetCache<string, ExternalLoginProviderInfo>(CacheName);
        }
    }
}
