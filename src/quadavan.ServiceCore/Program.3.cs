/*
 * Hosts the service as a Windows service under the generic host with Serilog. During
 * ConfigureServices it creates and initializes the ABP bootstrapper for ServiceCoreAppModule, and
 * the host then uses the Castle Windsor container from IocManager.Instance.
 * ServiceCoreAppModule.PreInitialize sets the connection string and license code, turns off
 * background job execution, swaps the event bus for NullEventBus and builds the static Serilog
 * logger. Initialize registers this assembly by convention, collects the remaining services in its
 * own ServiceCollection, and merges them into Windsor with WindsorRegistrationHelper.
 */
using System;
using System.Threading.Tasks;
using Abp;
using Abp.AspNetCore.Dependency;
using Abp.AspNetZeroCore;
using Abp.Dependency;
using Abp.Events.Bus;
using Abp.Modules;
using Abp.Reflection.Extensions;
using Castle.MicroKernel.Registration;
using Castle.Windsor.MsDependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using quadavan.Configuration;
using quadavan.EntityFrameworkCore;
using quadavan.Firmware;
using quadavan.ServiceCore.Shared;
using quadavan.Services;

namespace quadavan.ServiceCore
{
    internal class Program
    {
        private static Task Main(string[] args)
        {
            return CreateHostBuilder(args).Build().RunAsync();
        }

        private static IHostBuilder CreateHostBuilder(string[] args)
        {
            return Microsoft.Extensions.Hosting.Host.CreateDefaultBuilder(args)
                .UseWindowsService(options =>
                {
                    options.ServiceName = "LordaVo Communications Service";
                })
                .UseSerilog()
                .ConfigureServices(services =>
                {
                    var bootstrapper = AbpBootstrapper.Create<ServiceCoreAppModule>();
                    services.AddSingleton(bootstrapper);
                    // Initialize runs the module's PreInitialize and Initialize here, inside
                    // ConfigureServices, so the Windsor container already holds the registrations
                    // when UseCastleWindsor hands it to the host.
                    bootstrapper.Initialize();
                })
                .UseCastleWindsor(IocManager.Instance.IocContainer);
        }
    }

    [DependsOn(typeof(quadavanEntityFrameworkCoreModule))]
    public class ServiceCoreAppModule : AbpModule
    {
        private readonly IConfigurationRoot _appConfiguration;

        public ServiceCoreAppModule()
        {
            // Configuration is read from the directory that contains this module's assembly.
            _appConfiguration = AppConfigurations.Get(
                typeof(ServiceCoreAppModule).GetAssembly().GetDirectoryPathOrNull());
        }

        public override void PreInitialize()
        {
            Configuration.DefaultNameOrConnectionString = _appConfiguration.GetConnectionString("Default");
            Configuration.Modules.AspNetZero().LicenseCode = _appConfiguration["AbpZeroLicenseCode"];
            Configuration.BackgroundJobs.IsJobExecutionEnabled = false;
            // Replaces the event bus with NullEventBus, the ABP bus that does nothing when events
            // are triggered.
            Configuration.ReplaceService(typeof(IEventBus), () =>
            {
                IocManager.IocContainer.Register(Component.For<IEventBus>()
                    .Instance(NullEventBus.Instance));
            });

            // Sets the static Log.Logger from the "SerilogService" section. UseSerilog() without
            // arguments writes through this static logger.
            Log.Logger = new LoggerConfiguration()
                .ReadFrom.Configuration(_appConfiguration, "SerilogService")
                .CreateLogger();
        }

        public override void Initialize()
        {
            IocManager.RegisterAssemblyByConvention(typeof(ServiceCoreAppModule).GetAssembly());
            // A separate collection, not the host's; its registrations reach the container only
            // through the CreateServiceProvider call at the end of this method.
            var services = new ServiceCollection();
            // Identity registration
            Identity.IdentityRegistrar.Register(services);

            services.AddDistributedSqlServerCache(options =>
            {
                options.ConnectionString = AppSettingsHelper.GetDbConnection();
                options.SchemaName = "dbo";
                options.TableName = "UmsCache";
                options.DefaultSlidingExpiration = TimeSpan.FromDays(30); //缓存30天
            });
            services.AddSingleton<IS3FirmwareService, S3ClientService>();
            services.AddTransient<IServiceDistribution, ServiceDistribution>();
            services.AddTransient<IWmsPlusDataService, WmsPlusDataService>();
            // Registers WmsPlusCommsService as a hosted service. Its constructor starts the
            // service distribution as soon as it is resolved.
            services.AddHostedService<WmsPlusCommsService>();
            services.AddSingleton<IWmsPlusServiceHost, WmsPlusServiceHost>(); 
            
            services.AddSingleton<IEventService, Services.EventService>();
            services.AddSingleton<IPanelCommsService, Services.PanelService>();
            services.AddSingleton<IEventCosWorker, Services.EventCosWorker>();
            
            services.AddTransient<IReportService, ReportService>();

            services.AddSingleton<IAutoActionService, AutoActionService>();

            // Copies every registration in the collection above into the Windsor container, so
            // these services must all be added before this call.
            WindsorRegistrationHelper.CreateServiceProvider(IocManager.IocContainer, services);
        }
    }
}
