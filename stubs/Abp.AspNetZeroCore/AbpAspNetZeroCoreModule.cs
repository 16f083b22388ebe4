// Stand-in for the Abp.AspNetZeroCore package (not served here): the module that registers the AspNetZero configuration.
using Abp.AspNetZeroCore.Configuration;
using Abp.Modules;

namespace Abp.AspNetZeroCore
{
    public class AbpAspNetZeroCoreModule : AbpModule
    {
        public override void PreInitialize()
        {
            AspNetZeroConfigurationExtensions.EnsureRegistered(IocManager);
        }
    }
}
