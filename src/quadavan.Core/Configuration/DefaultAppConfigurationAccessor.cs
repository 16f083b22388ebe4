using System;
using Abp.Dependency;
using Microsoft.Extensions.Configuration;

namespace quadavan.Configuration
{
    /// <summary>
    /// The configuration of the folder the program runs from (appsettings.json there, then environment variables).
    /// </summary>
    public class DefaultAppConfigurationAccessor : IAppConfigurationAccessor, ISingletonDependency
    {
        public IConfigurationRoot Configuration { get; }

        public DefaultAppConfigurationAccessor()
        {
            Configuration = AppConfigurations.Get(AppContext.BaseDirectory);
        }
    }
}
