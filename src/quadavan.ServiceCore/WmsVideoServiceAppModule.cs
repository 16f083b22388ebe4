/*
 * ABP startup module for the video process. It inherits PreInitialize from ServiceCoreAppModule,
 * including the connection string, RabbitMQ host, null event bus and Serilog setup, but replaces
 * Initialize entirely without calling the base. As a result, none of the base module's service
 * list or logger-factory registration is added. Instead it registers the same distributed cache,
 * the video service, WmsVideoServiceHost as the IWmsPlusServiceHost, and the WmsBackgroundService
 * that runs it. It then copies these into the Windsor container.
 */
using Abp.Dependency;
using Abp.Modules;
using Abp.Reflection.Extensions;
using Castle.Windsor.MsDependencyInjection;
using quadavan.Configuration;
using quadavan.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using quadavan.Services;
using quadavan.ServiceCore.Shared;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.SqlServer;
using System;
using quadavan.Identity;

namespace quadavan.ServiceCore
{
    [DependsOn(typeof(quadavanEntityFrameworkCoreModule))]
    public class WmsVideoServiceAppModule : ServiceCoreAppModule
    {
        /// <summary>
        /// A separate field from the base module's private one; both constructors load the
        /// configuration.
        /// </summary>
        private readonly IConfigurationRoot _appConfiguration;
        
        public WmsVideoServiceAppModule()
        {
            _appConfiguration = AppConfigurations.Get(typeof(WmsVideoServiceAppModule).GetAssembly().GetDirectoryPathOrNull());
        }

        public override void Initialize()
        {
            // Both modules are in the same assembly, so this registers the same conventional types
            // as the base would.
            IocManager.RegisterAssemblyByConvention(typeof(WmsVideoServiceAppModule).GetAssembly());
            var serviceCollection = new ServiceCollection();
            IdentityRegistrar.Register(serviceCollection);
            
            // 2. Add SQL Server DistributedCache
            // PostgreSQL stands in for SQL Server when the DatabaseType setting says so.
            if (quadavanDbContextConfigurer.IsPostgreSql)
                serviceCollection.AddDistributedPostgresCache(options =>
                {
                    options.ConnectionString = AppSettingsHelper.GetDbConnection();
                    options.SchemaName = "public";
                    options.TableName = "UmsCache";
                    options.CreateIfNotExists = true;
                    options.DefaultSlidingExpiration = TimeSpan.FromDays(30);
                });
            else
            serviceCollection.AddDistributedSqlServerCache(options =>
            {
                // Configure your connection string
                options.ConnectionString = AppSettingsHelper.GetDbConnection();
                options.SchemaName = "dbo";
                options.TableName = "UmsCache"; // table must exist
                options.DefaultSlidingExpiration = TimeSpan.FromDays(30);
            });


            serviceCollection.AddSingleton<IVideoService, VideoService>();
            // WmsBackgroundService runs this host, so the video process starts only service
            // distribution and the video service.
            serviceCollection.AddSingleton<IWmsPlusServiceHost, WmsVideoServiceHost>();
            serviceCollection.AddHostedService<WmsBackgroundService>();
            serviceCollection.AddTransient<IWmsPlusDataService, WmsPlusDataService>();
            serviceCollection.AddTransient<IServiceDistribution, ServiceDistribution>();
            // Copies the collection into the Windsor container; the returned provider is not kept.
            WindsorRegistrationHelper.CreateServiceProvider(IocManager.IocContainer, serviceCollection);
        }
    }
}
