/*
 * Builds configuration roots and caches one per folder, environment and user-secrets flag, so
 * repeated calls return the same IConfigurationRoot; later sources override earlier ones.
 */
using System.Collections.Concurrent;
using Abp.Extensions;
using Microsoft.Extensions.Configuration;

namespace quadavan.Configuration
{
    public static class AppConfigurations
    {
        private static readonly ConcurrentDictionary<string, IConfigurationRoot> ConfigurationCache =
            new ConcurrentDictionary<string, IConfigurationRoot>();

        /// <summary>
        /// The configuration of the folder <paramref name="path"/>: appsettings.json, then
        /// appsettings.{environmentName}.json, then environment variables. Built once per folder and environment.
        /// </summary>
        public static IConfigurationRoot Get(string path, string environmentName = null, bool addUserSecrets = false)
        {
            // The key joins all three arguments, as in "/app#Production#False". A null environment
            // gives an empty segment, so null and "" share one entry.
            var cacheKey = path + "#" + environmentName + "#" + addUserSecrets;
            // Under a race GetOrAdd may run the builder more than once, but only one result is
            // kept and returned.
            return ConfigurationCache.GetOrAdd(
                cacheKey,
                _ => BuildConfiguration(path, environmentName, addUserSecrets)
            );
        }

        private static IConfigurationRoot BuildConfiguration(string path, string environmentName = null, bool addUserSecrets = false)
        {
            var builder = new ConfigurationBuilder()
                .SetBasePath(path)
                .AddJsonFile("appsettings.json", optional: true, reloadOnChange: true);

            // A blank environment name adds no environment-specific file.
            if (!environmentName.IsNullOrWhiteSpace())
            {
                builder = builder.AddJsonFile($"appsettings.{environmentName}.json", optional: true);
            }

            builder = builder.AddEnvironmentVariables();

            if (addUserSecrets)
            {
                // User secrets are added last, after environment variables, so they override them.
                builder.AddUserSecrets(typeof(AppConfigurations).Assembly, optional: true);
            }

            return builder.Build();
        }
    }
}
