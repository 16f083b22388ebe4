/*
 * Sets up the event-processing service: Initialize is overridden without calling the base version,
 * so only the registrations here are made, while the connection, event-bus and logging setup in
 * the inherited PreInitialize still applies. The host interface is bound to WmsEventServiceHost,
 * so the hosted background service drives the event host, and a status-change service is added.
 * The distributed cache is backed by PostgreSQL or SQL Server according to the configured database
 * type.
 */
using quadavan.MultiTenancy;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Modules;
using Abp.Net.Mail;
using Abp.Reflection.Extensions;
using Abp.Timing;
using Abp.Zero.Configuration;
using System;
using quadavan.EntityFrameworkCore;
using quadavan.Services;
using quadavan.Configuration;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using quadavan.ServiceCore.Shared;
using quadavan.Identity;
using quadavan.ServiceCore;
using Castle.MicroKernel.Registration;
using Abp.Events.Bus;
using Serilog;
using Serilog.Settings.Configuration;

namespace quadavan.ServiceCore
{
    [DependsOn(
        typeof(quadavanEntityFrameworkCoreModule) 
    )]
    public class WmsEventServiceAppModule : ServiceCoreAppModule
    {
        private readonly IConfigurationRoot _appConfiguration;

        public WmsEventServiceAppModule()
        {
            _appConfiguration = AppConfigurations.Get((typeof(WmsEventServiceAppModule)).GetAssembly().GetDirectoryPathOrNull());
        }

        public override void Initialize()
        {
            IocManager.RegisterAssemblyByConvention(typeof(WmsEventServiceAppModule).GetAssembly());

            var serviceCollection = new ServiceCollection();
            IdentityRegistrar.Register(serviceCollection);

            serviceCollection.AddSingleton<IAlarmService, AlarmService>();
            serviceCollection.AddSingleton<IAutoActionService, AutoActionService>();
            serviceCollection.AddSingleton<IAutomationActivityService, AutomationActivityService>();
            serviceCollection.AddSingleton<ICredentialsExpiryService, CredentialsExpiryService>();
            serviceCollection.AddSingleton<ICardholderActivityService, CardholderActivityService>();
            serviceCollection.AddSingleton<IEventCosWorker, EventCosWorker>();
            serviceCollection.AddSingleton<IEventService, EventService>();
            serviceCollection.AddSingleton<IStatusChangedService, StatusChangedService>();
            serviceCollection.AddTransient<IReportService, ReportService>(); // transient
            serviceCollection.AddTransient<IServiceDistribution, ServiceDistribution>();

            // Unlike the base module, this binds the host interface to WmsEventServiceHost, so the
            // WmsBackgroundService registered next runs the event host.
            serviceCollection.AddSingleton<IWmsPlusServiceHost, WmsEventServiceHost>();
            serviceCollection.AddHostedService<WmsBackgroundService>();

            // Default hybrid cache size is 32K - WAY TOO SMALL!
            // PostgreSQL stands in for SQL Server when the DatabaseType setting says so.
            if (quadavanDbContextConfigurer.IsPostgreSql)
                serviceCollection.AddDistributedPostgresCache(options =>
                {
                    options.ConnectionString = AppSettingsHelper.GetDbConnection();
                    options.SchemaName = "public";
                    options.TableName = "UmsCache";
                    // Creates public.UmsCache if it is missing; the SQL Server branch has no such
                    // option, so there dbo.UmsCache has to exist already.
                    options.CreateIfNotExists = true;
                    options.DefaultSlidingExpiration = TimeSpan.FromDays(30);
                });
            else
            serviceCollection.AddDistributedSqlServerCache(options =>
            {
                options.ConnectionString = AppSettingsHelper.GetDbConnection();
                options.SchemaName = "dbo";
                options.TableName = "UmsCache";
                options.DefaultSlidingExpiration = TimeSpan.FromDays(30);
            });

            // Must stay last: registrations added to the collection after this call are not copied
            // into Windsor.
            Castle.Windsor.MsDependencyInjection.WindsorRegistrationHelper.CreateServiceProvider(IocManager.IocContainer, serviceCollection);
        }
    }
}
