/*
 * ABP module for the comms service host that wires its services into the container. Its
 * constructor loads app configuration from the assembly's directory. Initialize registers the
 * assembly by convention, then fills a ServiceCollection with identity services, the service host,
 * the comms and data services and a hosted background service. It also adds a distributed cache
 * backed by PostgreSQL or SQL Server, and finally merges that collection into the Windsor
 * container.
 */
using Abp.Domain.Uow;
using Abp.Modules;
using Abp.Reflection.Extensions;
using Castle.MicroKernel.Registration;
using Castle.Windsor.MsDependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System;
using quadavan;
using quadavan.Configuration;
using quadavan.Core.Services;
using quadavan.EntityFrameworkCore;
using quadavan.Firmware;
using quadavan.Identity;
using quadavan.Services;

namespace quadavan.ServiceCore
{
    [DependsOn(typeof(quadavanEntityFrameworkCoreModule))]
    public class WmsCommsServiceAppModule : ServiceCoreAppModule
    {
        private readonly IConfigurationRoot _appConfiguration;

        public WmsCommsServiceAppModule()
        {
            _appConfiguration = AppConfigurations.Get(typeof(WmsCommsServiceAppModule).GetAssembly().GetDirectoryPathOrNull());
        }

        public override void Initialize()
        {
            // Convention registration picks up the types in this assembly before the explicit
            // registrations below.
            IocManager.RegisterAssemblyByConvention(typeof(WmsCommsServiceAppModule).GetAssembly());
            var services = new ServiceCollection();
            IdentityRegistrar.Register(services);

            
            // The host and the panel, firmware and cache services are singletons, while the
            // distribution and data services are created fresh on each resolve.
            services.AddSingleton<IWmsPlusServiceHost, WmsCommsServiceHost>();
            services.AddTransient<IServiceDistribution, ServiceDistribution>();
            services.AddTransient<IWmsPlusDataService, WmsPlusDataService>();
            services.AddSingleton<IS3FirmwareService, S3ClientService>();
            services.AddSingleton<IPanelCommsService, PanelService>();
            
            
            services.AddHostedService<WmsBackgroundService>();

            // The cache lives in table dbo.UmsCache of the service database; an entry unused for
            // 30 days expires.
            // PostgreSQL stands in for SQL Server when the DatabaseType setting says so.
            if (quadavanDbContextConfigurer.IsPostgreSql)
                services.AddDistributedPostgresCache(options =>
                {
                    options.ConnectionString = quadavan.ServiceCore.Shared.AppSettingsHelper.GetDbConnection();
                    options.SchemaName = "public";
                    options.TableName = "UmsCache";
                    // Only the PostgreSQL branch creates the cache table when it is missing.
                    options.CreateIfNotExists = true;
                    options.DefaultSlidingExpiration = TimeSpan.FromDays(30);
                });
            else
            services.AddDistributedSqlServerCache(options =>
            {
                options.ConnectionString = quadavan.ServiceCore.Shared.AppSettingsHelper.GetDbConnection();
                options.SchemaName = "dbo";
                options.TableName = "UmsCache";
                options.DefaultSlidingExpiration = TimeSpan.FromDays(30);
            });
            // Runs last so every registration added above reaches the Windsor container.
            WindsorRegistrationHelper.CreateServiceProvider(IocManager.IocContainer, services);
        }
    }
}
