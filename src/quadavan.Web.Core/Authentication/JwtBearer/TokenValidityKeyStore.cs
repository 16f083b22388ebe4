using System;
using System.Threading.Tasks;
using Abp.Dependency;
using Abp.Runtime.Caching;

namespace quadavan.Web.Authentication.JwtBearer
{
    /// <summary>
    /// The token validity keys (claim AppConsts.TokenValidityKey) of the access tokens still in force. A token is
    /// accepted only while its key is here: LogOut removes it, and it lapses with the token.
    /// </summary>
    public class TokenValidityKeyStore : ISingletonDependency
    {
        private const string CacheName = "AppTokenValidityKeys";

        private readonly ICacheManager _cacheManager;

        public TokenValidityKeyStore(ICacheManager cacheManager)
        {
            _cacheManager = cacheManager;
        }

        public Task AddAsync(long userId, string tokenValidityKey, TimeSpan lifetime)
        {
            return Cache.SetAsync(GetKey(userId, tokenValidityKey), tokenValidityKey, lifetime, DateTimeOffset.UtcNow.Add(lifetime));
        }

        public async Task<bool> IsValidAsync(long userId, string tokenValidityKey)
        {
            return await Cache.GetOrDefaultAsync(GetKey(userId, tokenValidityKey)) != null;
        }

        public Task RemoveAsync(long userId, string tokenValidityKey)
        {
            return Cache.RemoveAsync(GetKey(userId, tokenValidityKey));
        }

        private ITypedCache<string, string> Cache => _cacheManager.GetCache<string, string>(CacheName);

        private static string GetKey(long userId, string tokenValidityKey) => userId + "|" + tokenValidityKey;
    }
}
