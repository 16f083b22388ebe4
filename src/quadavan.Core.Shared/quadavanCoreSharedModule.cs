/*
 * An ABP module that, on initialization, registers this assembly's classes in the IoC container by
 * convention.
 */
using Abp.Modules;
using Abp.Reflection.Extensions;

namespace quadavan
{
    public class quadavanCoreSharedModule : AbpModule
    {
        public override void Initialize()
        {
            IocManager.RegisterAssemblyByConvention(typeof(quadavanCoreSharedModule).GetAssembly());
        }
    }
}
