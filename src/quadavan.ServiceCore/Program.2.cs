/*
 * Starts the process with a bootstrap Serilog logger that writes to the console and to a daily
 * rolling startup file, then builds a generic host for the comms module and runs it until
 * shutdown. The host builder registers the process as a Windows service and replaces the bootstrap
 * logger with one read from configuration. While services are configured, it creates and
 * initializes the ABP bootstrapper, and it resolves everything through ABP's shared Castle Windsor
 * container.
 */
using System;
using System.Threading.Tasks;
using quadavan.ServiceCore.Shared;
using Abp;
using Abp.AspNetCore.Dependency;
using Abp.Dependency;
using Abp.Modules;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;

namespace quadavan.ServiceCore
{
    class Program
    {
        public static async Task Main(string[] args)
        {
            Log.Logger = new LoggerConfiguration()
            .WriteTo.Console()
            .WriteTo.File("logs/startup-.txt", rollingInterval: RollingInterval.Day)
            .CreateBootstrapLogger();

            Log.Information("Starting up LordaVo");
            // The command-line arguments reach only the default host builder; the startup module
            // here is always the comms module.
            var host = CreateHostBuilder<WmsCommsServiceAppModule>(args, "Communications Service").Build();
            await host.RunAsync();
        }

        private static IHostBuilder CreateHostBuilder<TStartupModule>(string[] args, string servicePostfix) where TStartupModule : AbpModule => Host
        .CreateDefaultBuilder(args)
        .UseWindowsService(options =>
        {
            // With the postfix passed from Main, this gives "LordaVo Communications Service".
            options.ServiceName = $"LordaVo {servicePostfix}";
        })
        .UseSerilog((context, configuration) => configuration.ReadFrom.Configuration(context.Configuration))
        .ConfigureServices((IServiceCollection services) =>
        {
            var bootstrapper = AbpBootstrapper.Create<TStartupModule>();
            services.AddSingleton(bootstrapper);
            // Initialize runs while services are being configured, so the ABP modules have
            // registered into the Windsor container before the host builds its provider from that
            // container.
            bootstrapper.Initialize();
        })
        .UseCastleWindsor(IocManager.Instance.IocContainer);
    }
}
