// Stand-in for the Abp.ZeroCore.EntityFrameworkCore package (not served here): the module that joins ABP Zero to EF Core.
using System.Reflection;
using Abp.EntityFrameworkCore;
using Abp.Modules;

namespace Abp.Zero.EntityFrameworkCore
{
    /// <summary>
    /// ABP Zero on EF Core: the repositories of the Zero entities come from the application's AbpZeroDbContext
    /// (the EF Core module gives each of its DbSets a repository).
    /// </summary>
    [DependsOn(typeof(AbpZeroCoreModule), typeof(AbpEntityFrameworkCoreModule))]
    public class AbpZeroCoreEntityFrameworkCoreModule : AbpModule
    {
        public override void Initialize()
        {
            IocManager.RegisterAssemblyByConvention(typeof(AbpZeroCoreEntityFrameworkCoreModule).GetTypeInfo().Assembly);
        }
    }
}
