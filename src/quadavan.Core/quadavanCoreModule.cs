/*
 * Tells ABP Zero which tenant, role and user entities to use, sets multi-tenancy, localization and
 * role defaults, and registers the authorization, setting and feature providers; Initialize then
 * registers this assembly's classes with the container.
 */
using Abp.Modules;
using Abp.Reflection.Extensions;
using Abp.Zero;
using Abp.Zero.Configuration;
using quadavan.Authorization;
using quadavan.Authorization.Roles;
using quadavan.Authorization.Users;
using quadavan.Configuration;
using quadavan.Features;
using quadavan.Localization;
using quadavan.MultiTenancy;

namespace quadavan
{
    /// <summary>
    /// ABP runs the listed modules' lifecycle methods before this module's.
    /// </summary>
    [DependsOn(
        typeof(quadavanCoreSharedModule),
        typeof(AbpZeroCoreModule))]
    public class quadavanCoreModule : AbpModule
    {
        public override void PreInitialize()
        {
            // Declare entity types
            Configuration.Modules.Zero().EntityTypes.Tenant = typeof(Tenant);
            Configuration.Modules.Zero().EntityTypes.Role = typeof(Role);
            Configuration.Modules.Zero().EntityTypes.User = typeof(User);

            Configuration.MultiTenancy.IsEnabled = quadavanConsts.MultiTenancyEnabled;

            quadavanLocalizationConfigurer.Configure(Configuration.Localization);

            AppRoleConfig.Configure(Configuration.Modules.Zero().RoleManagement);

            // Providers are added by type; ABP creates them itself.
            Configuration.Authorization.Providers.Add<AppAuthorizationProvider>();
            Configuration.Settings.Providers.Add<AppSettingProvider>();
            Configuration.Features.Providers.Add<AppFeatureProvider>();
        }

        public override void Initialize()
        {
            // Convention registration picks up classes such as TempFileCacheManager, which becomes
            // transient through ITransientDependency.
            IocManager.RegisterAssemblyByConvention(typeof(quadavanCoreModule).GetAssembly());
        }
    }
}
