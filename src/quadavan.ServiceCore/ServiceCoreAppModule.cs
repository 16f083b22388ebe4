/*
 * ABP startup module for the service processes, and the base class of the video module. Its
 * constructor loads configuration from the directory of this assembly. PreInitialize uses it to
 * set the database connection, the RabbitMQ host and the license code, turns off background job
 * execution, and swaps the event bus for NullEventBus. It then sets up Serilog unless the process
 * is the web host. Initialize collects Microsoft-style registrations in a separate
 * ServiceCollection: identity, an optional logger factory, the cache and services from
 * AddServices, and the hosted WmsBackgroundService. It then copies them into ABP's Windsor
 * container.
 */
using System;
using quadavan;
using Abp.AspNetZeroCore;
using Abp.Dependency;
using Abp.Modules;
using Abp.Reflection.Extensions;
using Castle.Windsor.MsDependencyInjection;
using quadavan.Configuration;
using quadavan.EntityFrameworkCore;
using System.Reflection;
using Abp.Events.Bus;
using Castle.MicroKernel.Registration;
using Microsoft.Extensions.DependencyInjection;
using quadavan.Services;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.SqlServer;
using quadavan.ServiceCore.Shared;
using quadavan.Firmware;

using Serilog;
using Serilog.Settings.Configuration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using quadavan.Identity;
using System.Linq;

namespace quadavan.ServiceCore
{
    [DependsOn(typeof(quadavanEntityFrameworkCoreModule))]
    public class ServiceCoreAppModule : AbpModule
    {

        /// <summary>
        /// Loaded in the constructor, which ABP runs before PreInitialize, so PreInitialize can
        /// read it.
        /// </summary>
        private readonly IConfigurationRoot _appConfiguration;

        public ServiceCoreAppModule()
        {
            _appConfiguration = AppConfigurations.Get(typeof(ServiceCoreAppModule).GetAssembly().GetDirectoryPathOrNull());
        }

        public override void PreInitialize()
        {
            // The null-forgiving operator only silences the compiler warning. If no "Default"
            // connection string exists, null is still assigned.
            Configuration.DefaultNameOrConnectionString = _appConfiguration.GetConnectionString("Default")!;
            // The RabbitMQ broker of the IPC layer, from "RabbitMQ:HostName" (the default reaches localhost).
            Configs.RmqConnectionSettings.HostName = _appConfiguration["RabbitMQ:HostName"] ?? Configs.RmqConnectionSettings.HostName;

            Configuration.Modules.AspNetZero().LicenseCode = _appConfiguration["AbpZeroLicenseCode"];

            // With job execution disabled, ABP does not run queued background jobs in this
            // process.
            Configuration.BackgroundJobs.IsJobExecutionEnabled = false;
            // IEventBus resolves to the single NullEventBus.Instance in place of ABP's default
            // bus.
            Configuration.ReplaceService(typeof(IEventBus),
                () =>
                {
                    IocManager.IocContainer.Register(
                        Component.For<IEventBus>().Instance(NullEventBus.Instance)
                    );
                }
            );
            // Inside the web host, that host's logging stays in place. Elsewhere, Serilog is read
            // from the "SerilogService" section instead of the default "Serilog" section.
            if (!IsEmbeddedInWebHost())
            {
                var logSetup = new ConfigurationReaderOptions { SectionName = "SerilogService" };
                try
                {

                    // A new Log.Logger replaces whatever logger Program set at startup.
                    Log.Logger = new LoggerConfiguration()
                    .ReadFrom.Configuration(_appConfiguration, logSetup)
                    .CreateLogger();
                }
                catch (Exception ex)
                {
                    //failed to read config, use default file path.
                    Log.Logger = new LoggerConfiguration()
                    .WriteTo.Console()
                    .WriteTo.File(@"%programdata%\LordaVo\commslog_.txt", rollingInterval: RollingInterval.Day)
                    .CreateLogger();

                    // The warning goes through the fallback logger just assigned, so the cause of
                    // the config failure is kept.
                    Log.Warning(ex, "Failed to configure Serilog from configuration, using fallback");
                }
            }
            // Written through whichever logger is current, which is the web host's own logger when
            // embedded.
            Log.Information("Starting up LordaVo");

        }


        public override void Initialize()
        {

            // Registers by convention the types in the assembly of ServiceCoreAppModule, even when
            // a derived module runs this method.
            IocManager.RegisterAssemblyByConvention(typeof(ServiceCoreAppModule).GetAssembly());

            // Kept separate from Windsor until the end of the method, where all the registrations
            // are copied in at once.
            var serviceCollection = new ServiceCollection();
            IdentityRegistrar.Register(serviceCollection);

            // 1. Register Logging explicitly
            if (EmbeddedServiceSettings.LoggerFactory != null)
                serviceCollection.AddSingleton<ILoggerFactory>(EmbeddedServiceSettings.LoggerFactory);


            AddServices(serviceCollection);
            // This hosted service is what calls IWmsPlusServiceHost.RunAsync once the generic host
            // starts.
            serviceCollection.AddHostedService<WmsBackgroundService>();

            // Copies every registration from the collection into the Windsor container; the
            // returned provider is not kept, and resolution happens through that container.
            WindsorRegistrationHelper.CreateServiceProvider(IocManager.IocContainer, serviceCollection);
        }

        /// <summary>
        /// The cache and the services of the comms engine: this module's, and the web host's, which runs the engine in
        /// its own process when ServiceSettings:EmbeddedCommsEngine is true (the host starts them itself, not through
        /// WmsBackgroundService).
        /// </summary>
        public static void AddServices(IServiceCollection serviceCollection)
        {
            // 2. SQL Server DistributedCache
            // PostgreSQL stands in for SQL Server when the DatabaseType setting says so.
            if (quadavanDbContextConfigurer.IsPostgreSql)
                serviceCollection.AddDistributedPostgresCache(options =>
                {
                    options.ConnectionString = AppSettingsHelper.GetDbConnection();
                    options.SchemaName = "public";
                    options.TableName = "UmsCache";
                    // The PostgreSQL cache creates its table on demand, whereas the SQL Server
                    // branch has no such option.
                    options.CreateIfNotExists = true;
                    // Sliding expiration: an entry not read for 30 days is removed, and each read
                    // restarts the 30 days.
                    options.DefaultSlidingExpiration = TimeSpan.FromDays(30);
                });
            else
            serviceCollection.AddDistributedSqlServerCache(options =>
            {
                // Configure your connection string
                options.ConnectionString = AppSettingsHelper.GetDbConnection();
                // Both branches use the table "UmsCache"; only the schema differs ("dbo" here,
                // "public" for PostgreSQL).
                options.SchemaName = "dbo";
                options.TableName = "UmsCache"; // table must exist
                options.DefaultSlidingExpiration = TimeSpan.FromDays(30);
            });


            // 3. Register services
            serviceCollection.AddSingleton<IVideoService, VideoService>();
            // Singletons: one instance is shared by every consumer for the life of the process.
            serviceCollection.AddSingleton<IAlarmService, AlarmService>();
            serviceCollection.AddSingleton<IS3FirmwareService, S3ClientService>();
            serviceCollection.AddSingleton<IAutomationActivityService, AutomationActivityService>();
            serviceCollection.AddSingleton<ICredentialsExpiryService, CredentialsExpiryService>();
            serviceCollection.AddSingleton<ICardholderActivityService, CardholderActivityService>();
            serviceCollection.AddSingleton<IAutoActionService, AutoActionService>();

            // Transient: each resolve creates a new ReportService.
            serviceCollection.AddTransient<IReportService, ReportService>();

            serviceCollection.AddSingleton<IPanelCommsService, PanelService>();
            serviceCollection.AddSingleton<IStatusChangedService, StatusChangedService>();
            serviceCollection.AddSingleton<IEventService, EventService>();
            // The IWmsPlusServiceHost that WmsBackgroundService runs in this module is the full
            // WmsPlusServiceHost.
            serviceCollection.AddSingleton<IWmsPlusServiceHost, WmsPlusServiceHost>();
            
            serviceCollection.AddTransient<IWmsPlusDataService, WmsPlusDataService>();
            serviceCollection.AddTransient<IServiceDistribution, ServiceDistribution>();
        }

        /// <summary>
        /// True only when the entry assembly's name contains "Web.Host" in any case:
        /// "quadavan.Web.Host" gives true, "quadavan.ServiceCore" gives false. A null entry
        /// assembly or name gives false.
        /// </summary>
        private static bool IsEmbeddedInWebHost()
        {
            var entryAssembly = Assembly.GetEntryAssembly();
            return entryAssembly?.GetName().Name?.Contains("Web.Host", StringComparison.OrdinalIgnoreCase) ?? false;
        }
    }
}
