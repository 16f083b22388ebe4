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
        private static readonly Lazy<IAppConfigurationAccessor> _configuration =
            new Lazy<IAppConfigurationAccessor>(() => new DefaultAppConfigurationAccessor());

        public static string GetDbConnection()
        {
            return _configuration.Value.Configuration.GetConnectionString("Default");
        }
    }
}
