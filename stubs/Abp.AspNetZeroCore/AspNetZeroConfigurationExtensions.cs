// Stand-in for the Abp.AspNetZeroCore package (not served here): Configuration.Modules.AspNetZero().
using Abp.AspNetZeroCore.Configuration;
using Abp.Configuration.Startup;
using Abp.Dependency;

namespace Abp.AspNetZeroCore
{
    public static class AspNetZeroConfigurationExtensions
    {
        public static IAspNetZeroConfig AspNetZero(this IModuleConfigurations configurations)
        {
            // The service hosts call this without depending on AbpAspNetZeroCoreModule.
            EnsureRegistered(configurations.AbpConfiguration.IocManager);
            return configurations.AbpConfiguration.Get<IAspNetZeroConfig>();
        }

        internal static void EnsureRegistered(IIocManager iocManager)
        {
            if (!iocManager.IsRegistered<IAspNetZeroConfig>())
            {
                iocManager.Register<IAspNetZeroConfig, AspNetZeroConfig>();
            }
        }
    }
}
