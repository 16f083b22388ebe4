// Stand-in for the Abp.AspNetZeroCore.Web package (not served here): the web module, which registers the external login configuration.
using Abp.Modules;
using Abp.Reflection.Extensions;

namespace Abp.AspNetZeroCore.Web
{
    [DependsOn(typeof(AbpAspNetZeroCoreModule))]
    public class AbpAspNetZeroCoreWebModule : AbpModule
    {
        public override void Initialize()
        {
            IocManager.RegisterAssemblyByConvention(typeof(AbpAspNetZeroCoreWebModule).GetAssembly());
        }
    }
}
