/*
 * Registers quadavanDbContext with ABP's EF Core integration, turns on entity history for the
 * application's tracked types, and seeds the host database at startup. PreInitialize runs before
 * Initialize and PostInitialize, so the context and history settings are in place before
 * conventional registration and seeding. Tests can set SkipDbContextRegistration or SkipDbSeed
 * before startup to bypass either step.
 */
using Abp;
using Abp.Dependency;
using Abp.EntityFrameworkCore.Configuration;
using Abp.Modules;
using Abp.Reflection.Extensions;
using Abp.Zero.EntityFrameworkCore;
using quadavan.Configuration;
using quadavan.EntityHistory;
using quadavan.Migrations.Seed;
using Abp.OpenIddict.EntityFrameworkCore;

namespace quadavan.EntityFrameworkCore;

[DependsOn(
    typeof(AbpZeroCoreEntityFrameworkCoreModule),
    typeof(quadavanCoreModule),
    typeof(AbpZeroCoreOpenIddictEntityFrameworkCoreModule))]
public class quadavanEntityFrameworkCoreModule : AbpModule
{
    /* Used it tests to skip dbcontext registration, in order to use in-memory database of EF Core */
    public bool SkipDbContextRegistration { get; set; }

    public bool SkipDbSeed { get; set; }

    public override void PreInitialize()
    {
        if (!SkipDbContextRegistration)
        {
            Configuration.Modules.AbpEfCore().AddDbContext<quadavanDbContext>(options =>
            {
                // When a DbConnection is already supplied, the context is built on it instead of
                // opening its own from the connection string.
                if (options.ExistingConnection != null)
                {
                    quadavanDbContextConfigurer.Configure(options.DbContextOptions, options.ExistingConnection);
                }
                else
                {
                    quadavanDbContextConfigurer.Configure(options.DbContextOptions, options.ConnectionString);
                }
            });
        }

        Configuration.EntityHistory.IsEnabled = true;
        // The key names this selector among the entity history selectors; TrackedTypes decides
        // which entity types get change history.
        Configuration.EntityHistory.Selectors.Add("quadavanEntities", EntityHistoryHelper.TrackedTypes);

        Configuration.CustomConfigProviders.Add(new EntityHistoryConfigProvider(Configuration));
    }

    public override void Initialize()
    {
        IocManager.RegisterAssemblyByConvention(typeof(quadavanEntityFrameworkCoreModule).GetAssembly());
    }

    public override void PostInitialize()
    {
        var appConfigurationAccessor = IocManager.Resolve<IAppConfigurationAccessor>();

        using (var scope = IocManager.CreateScope())
        {
            if (!SkipDbSeed)
            {
                //IF Connection string Exists in appsettings..
                if (scope.Resolve<DatabaseCheckHelper>()
                    .Exist(appConfigurationAccessor.Configuration["ConnectionStrings:Default"]))
                {
                    SeedHelper.SeedHostDb(IocManager);
                }
            }
        }
    }
}
