/*
 * Holds byte arrays in one named ABP cache, keyed by token, for ten minutes from each set.
 */
using System;
using Abp.Dependency;
using Abp.Runtime.Caching;

namespace quadavan.Storage
{
    /// <summary>
    /// Keeps generated files for a short time under their token, until they are downloaded or mailed.
    /// </summary>
    public class TempFileCacheManager : ITempFileCacheManager, ITransientDependency
    {
        public const string TempFileCacheName = "TempFileCacheName";

        private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(10);

        private readonly ICacheManager _cacheManager;

        public TempFileCacheManager(ICacheManager cacheManager)
        {
            _cacheManager = cacheManager;
        }

        public void SetFile(string token, byte[] content)
        {
            // Absolute expiry means reads don't extend it; setting the same token again replaces
            // the content and restarts the ten minutes.
            _cacheManager.GetCache(TempFileCacheName).Set(token, content, absoluteExpireTime: DateTimeOffset.UtcNow.Add(Lifetime));
        }

        public byte[] GetFile(string token)
        {
            // Null when the token is missing, expired or holds no byte array.
            return _cacheManager.GetCache(TempFileCacheName).GetOrDefault(token) as byte[];
        }
    }
}
