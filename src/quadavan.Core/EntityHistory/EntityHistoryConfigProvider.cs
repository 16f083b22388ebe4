/*
 * Builds the EntityHistory section of the configuration sent to clients, using ABP's startup
 * settings: a flag for whether history is on, and the full type names that are in
 * EntityHistoryHelper.TrackedTypes and accepted by a selector.
 */
using System.Collections.Generic;
using System.Linq;
using Abp.Configuration.Startup;
using Abp.Configuration;

namespace quadavan.EntityHistory
{
    /// <summary>
    /// Tells the clients whether entity history is on and for which entity types.
    /// </summary>
    public class EntityHistoryConfigProvider : ICustomConfigProvider
    {
        private readonly IAbpStartupConfiguration _abpStartupConfiguration;

        public EntityHistoryConfigProvider(IAbpStartupConfiguration abpStartupConfiguration)
        {
            _abpStartupConfiguration = abpStartupConfiguration;
        }

        public Dictionary<string, object> GetConfig(CustomConfigProviderContext customConfigProviderContext)
        {
            var entityHistoryConfig = _abpStartupConfiguration.EntityHistory;
            // When history is off, the list is empty rather than null. Otherwise a type is listed
            // only if at least one selector's predicate accepts it. For example, if the only
            // selector matches User, the list holds just User's full name, although Role and
            // Tenant are tracked types too.
            var enabledEntities = entityHistoryConfig.IsEnabled
                ? EntityHistoryHelper.TrackedTypes
                    .Where(type => entityHistoryConfig.Selectors.Any(selector => selector.Predicate(type)))
                    .Select(type => type.FullName)
                    .ToList()
                : new List<string>();

            return new Dictionary<string, object>
            {
                {
                    "EntityHistory", new Dictionary<string, object>
                    {
                        { "isEnabled", entityHistoryConfig.IsEnabled },
                        { "enabledEntities", enabledEntities }
                    }
                }
            };
        }
    }
}
