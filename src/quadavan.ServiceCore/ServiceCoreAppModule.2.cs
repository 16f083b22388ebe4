/*
 * Configures the service process's ABP module: PreInitialize points the data layer at the
 * "Default" connection string, turns off background job execution, swaps in a no-op event bus and
 * sets up Serilog. Initialize then registers this assembly's conventional types in Castle Windsor,
 * builds a Microsoft DI collection of the comms, alarm, event, report and hosting services plus a
 * SQL Server distributed cache, and copies it into the same Windsor container. The configuration
 * read in the constructor is shared by both phases, and since PreInitialize runs first, logging
 * and connection settings exist before any service is registered.
 */
using Abp.AspNetZeroCore;
using Abp.Dependency;
using Abp.Events.Bus;
using Abp.Modules;
using Abp.Reflection.Extensions;
using Castle.MicroKernel.Registration;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Serilog.Settings.Configuration;
using System;
using System.IO;
using quadavan.Configuration;
using quadavan.EntityFrameworkCore;
using quadavan.Firmware;
using quadavan.Identity;
using quadavan.ServiceCore.Shared;
using quadavan.Services;

namespace quadavan.ServiceCore
{
    [DependsOn(typeof(quadavanEntityFrameworkCoreModule))]
    public class ServiceCoreAppModule : AbpModule
    {
        /// <summary>
        /// Read once, from the configuration for this assembly's directory, and used by
        /// PreInitialize for the connection string, license code and logging section.
        /// </summary>
        private readonly IConfigurationRoot _appConfiguration;

        public ServiceCoreAppModule()
        {
            _appConfiguration = AppConfigurations.Get(typeof(ServiceCoreAppModule).GetAssembly().GetDirectoryPathOrNull());
        }

        public override void PreInitialize()
        {
            Configuration.DefaultNameOrConnectionString = _appConfiguration.GetConnectionString("Default");

            Configuration.Modules.AspNetZero().LicenseCode = _appConfiguration["AbpZeroLicenseCode"];

            //Replace the Abp Zero -> AbpZeroCommonModule -> IEventBus for transients
            Configuration.BackgroundJobs.IsJobExecutionEnabled = false;
            // The factory registers the shared NullEventBus instance, so anything resolving
            // IEventBus gets a bus whose events reach no handlers.
            Configuration.ReplaceService(typeof(IEventBus), () => { IocManager.IocContainer.Register(Component.For<IEventBus>().Instance(NullEventBus.Instance)); });

            // Ensure static Log.Logger has proper configuration
            try
            {
                // Reads sinks and levels from the "SerilogService" section instead of the usual
                // "Serilog" one; any exception while reading sends control to the fallback below.
                Log.Logger = new LoggerConfiguration()
                    .ReadFrom.Configuration(_appConfiguration, new ConfigurationReaderOptions()
                    {
                        SectionName = "SerilogService"
                    })
                    .CreateLogger();
            }
            catch (Exception ex)
            {
                // Fallback when that section is missing or invalid: console plus a daily rolling
                // file under %programdata%\LordaVo, so startup is never left without a log.
                Log.Logger = new LoggerConfiguration()
                    .WriteTo.Console()
                    .WriteTo.File("%programdata%\\LordaVo\\commslog_.txt",
                        rollingInterval: RollingInterval.Day,  // Creates a new file each day
                        outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
                    .CreateLogger();

                // log exception to file.
                Log.Warning(ex, "Failed to configure Serilog from configuration, using fallback");
            }

            // Confirm to configuration activation in the log file.
            Log.Information("Starting up LordaVo");
        }

        public override void Initialize()
        {
            // Adds this assembly's types that follow ABP's conventions, such as
            // ISingletonDependency implementers, before the explicit registrations below.
            IocManager.RegisterAssemblyByConvention(typeof(ServiceCoreAppModule).GetAssembly());

            var serviceCollection = new ServiceCollection();
            IdentityRegistrar.Register(serviceCollection);

            serviceCollection.AddSingleton<IPanelCommsService, PanelService>();
            serviceCollection.AddSingleton<IS3FirmwareService, S3ClientService>();
            serviceCollection.AddSingleton<IAlarmService, AlarmService>();
            serviceCollection.AddSingleton<IAutomationActivityService, AutomationActivityService>();
            serviceCollection.AddSingleton<ICredentialsExpiryService, CredentialsExpiryService>();
            serviceCollection.AddSingleton<ICardholderActivityService, CardholderActivityService>();
            serviceCollection.AddSingleton<IAutoActionService, AutoActionService>();
            serviceCollection.AddSingleton<IEventCosWorker, EventCosWorker>();
            serviceCollection.AddSingleton<IEventService, EventService>();
            serviceCollection.AddSingleton<IWmsPlusServiceHost, WmsPlusServiceHost>();
            // Registered as an IHostedService; it calls RunAsync on the IWmsPlusServiceHost
            // singleton registered above.
            serviceCollection.AddHostedService<WmsBackgroundService>();
            serviceCollection.AddTransient<IWmsPlusDataService, WmsPlusDataService>();
            serviceCollection.AddTransient<IReportService, ReportService>();
            serviceCollection.AddTransient<IServiceDistribution, ServiceDistribution>();

            // Default hybrid cache size is 32K - WAY TOO SMALL!
            serviceCollection.AddDistributedSqlServerCache(options =>
            {
                options.ConnectionString = AppSettingsHelper.GetDbConnection();
                options.SchemaName = "dbo";
                options.TableName = "UmsCache";
                // An entry not read or refreshed for 30 days expires unless it was written with
                // its own expiration.
                options.DefaultSlidingExpiration =  TimeSpan.FromDays(30);
            });

            // Copies each registration in the collection into Windsor, so it must come after all
            // of them; the returned provider is not kept.
            Castle.Windsor.MsDependencyInjection.WindsorRegistrationHelper.CreateServiceProvider(IocManager.IocContainer, serviceCollection);
            return;
        }
    }
}
