/*
 * ABP module that loads after quadavanCoreSharedModule and, on Initialize, registers this
 * assembly's types with the IoC container by convention.
 */
using Abp.Modules;
using Abp.Reflection.Extensions;

namespace quadavan
{
    [DependsOn(
        typeof(quadavanCoreSharedModule)
        )]
    public class quadavanApplicationSharedModule : AbpModule
    {
        public override void Initialize()
        {
            IocManager.RegisterAssemblyByConvention(typeof(quadavanApplicationSharedModule).GetAssembly());
        }
    }
}
