// Stand-in for the Abp.ZeroCore package (not served here): the ABP Zero module.
using System.Reflection;
using Abp.Auditing;
using Abp.Configuration;
using Abp.Dependency;
using Abp.Modules;
using Abp.MultiTenancy;
using Abp.Notifications;
using Abp.Webhooks;
using Abp.Zero.Configuration;

namespace Abp.Zero
{
    /// <summary>
    /// Registers Configuration.Modules.Zero(), the Zero services of this assembly, and the stores that put ABP's
    /// settings, audit logs, tenants, notifications and webhook events in the database.
    /// </summary>
    [DependsOn(typeof(AbpKernelModule))]
    public class AbpZeroCoreModule : AbpModule
    {
        public override void PreInitialize()
        {
            IocManager.Register<IRoleManagementConfig, RoleManagementConfig>();
            IocManager.Register<IAbpZeroEntityTypes, AbpZeroEntityTypes>();
            IocManager.Register<ILanguageManagementConfig, LanguageManagementConfig>();
            IocManager.Register<IAbpZeroConfig, AbpZeroConfig>();

            Configuration.ReplaceService(typeof(ISettingStore), () =>
                IocManager.Register<ISettingStore, SettingStore>(DependencyLifeStyle.Transient));

            Configuration.ReplaceService(typeof(IAuditingStore), () =>
                IocManager.Register<IAuditingStore, AuditingStore>(DependencyLifeStyle.Transient));

            Configuration.ReplaceService(typeof(INotificationStore), () =>
                IocManager.Register<INotificationStore, NotificationStore>(DependencyLifeStyle.Transient));

            Configuration.ReplaceService(typeof(IWebhookEventStore), () =>
                IocManager.Register<IWebhookEventStore, WebhookEventStore>(DependencyLifeStyle.Transient));

            // The tenant type is set by the application's Core module (EntityTypes.Tenant) in its PreInitialize,
            // which runs before the replacements are applied.
            Configuration.ReplaceService(typeof(ITenantStore), () =>
            {
                var tenantType = IocManager.Resolve<IAbpZeroEntityTypes>().Tenant;
                if (tenantType != null)
                {
                    IocManager.Register(typeof(ITenantStore), typeof(TenantStore<>).MakeGenericType(tenantType), DependencyLifeStyle.Transient);
                }
            });
        }

        public override void Initialize()
        {
            IocManager.RegisterAssemblyByConvention(typeof(AbpZeroCoreModule).GetTypeInfo().Assembly);
        }
    }
}
