/*
 * Builds the monitor's configuration from appsettings.json in the program's base directory and
 * then from environment variables, so an environment variable overrides a JSON key of the same
 * name. Each new instance rereads both sources, and AppSettingsHelper creates one at every read.
 */
using System;
using Abp.Dependency;
using Microsoft.Extensions.Configuration;

namespace quadavan.Configuration
{
    /// <summary>
    /// The monitor's configuration: appsettings.json beside the program, then environment
    /// variables (for example ConnectionStrings__Default).
    /// </summary>
    public interface IAppConfigurationAccessor
    {
        IConfigurationRoot Configuration { get; }
    }

    public class DefaultAppConfigurationAccessor : IAppConfigurationAccessor, ISingletonDependency
    {
        public IConfigurationRoot Configuration { get; }

        public DefaultAppConfigurationAccessor()
        {
            // Because of optional: true, a missing appsettings.json raises no error, and only
            // environment variables are then read.
            Configuration = new ConfigurationBuilder()
                .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
                .AddJsonFile("appsettings.json", optional: true)
                .AddEnvironmentVariables()
                .Build();
        }
    }
}
