/*
 * ABP module that depends on the core module and registers this assembly's types with the IoC
 * container by convention.
 */
using Abp.Modules;
using Abp.Reflection.Extensions;

namespace quadavan
{
    [DependsOn(typeof(quadavanCoreModule))]
    public class quadavanServiceModule : AbpModule
    {
        public override void Initialize()
        {
            IocManager.RegisterAssemblyByConvention(typeof(quadavanServiceModule).GetAssembly());
        }
    }
}
