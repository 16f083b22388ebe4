// Stand-in for the Abp.ZeroCore.OpenIddict.EntityFrameworkCore package (not served here): the module.
using System.Reflection;
using Abp.Modules;
using Abp.Zero.EntityFrameworkCore;

namespace Abp.OpenIddict.EntityFrameworkCore
{
    [DependsOn(typeof(AbpZeroCoreEntityFrameworkCoreModule))]
    public class AbpZeroCoreOpenIddictEntityFrameworkCoreModule : AbpModule
    {
        public override void Initialize()
        {
            IocManager.RegisterAssemblyByConvention(typeof(AbpZeroCoreOpenIddictEntityFrameworkCoreModule).GetTypeInfo().Assembly);
        }
    }
}
