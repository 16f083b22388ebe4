using System;
using Microsoft.Extensions.Configuration;
using quadavan.Configuration;

namespace quadavan.ServiceCore.Shared
{
    /// <summary>
    /// The settings the monitor reads from its appsettings.json.
    /// </summary>
    public static class AppSettingsHelper
    {
        /// <summary>Read at each call, as the hosts' AppSettingsHelper does.</summary>
        private static IConfigurationRoot Configuration => new DefaultAppConfigurationAccessor().Configuration;

        public static string GetDbConnection()
        {
            return Configuration.GetConnectionString("Default");
        }

        /// <summary>
        /// The DatabaseType setting, as the hosts read it: "PostgreSQL" checks the database with Npgsql,
        /// anything else with SqlClient.
        /// </summary>
        public static bool IsPostgreSql => string.Equals(Configuration["DatabaseType"], "PostgreSQL", StringComparison.OrdinalIgnoreCase);
    }
}
