/*
 * Entry point that builds and runs one generic host, with its ABP startup module chosen from the
 * command line. A bootstrap Serilog logger is set first, so messages logged before the host is
 * configured still reach the console and the daily startup file. The host then registers as a
 * Windows service and swaps in a Serilog setup read from configuration. It initializes the ABP
 * bootstrapper inside ConfigureServices and uses the shared Windsor container of
 * IocManager.Instance as its service provider.
 */
using Abp;
using Abp.AspNetCore;
using Abp.AspNetCore.Dependency;
using Abp.Dependency;
using Abp.Extensions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Serilog;
using System;
using System.IO;
using System.Threading.Tasks;
using quadavan.Configuration;
using quadavan.Services.Host;
using quadavan.Identity;
using Microsoft.Extensions.Hosting.WindowsServices;
using Serilog.Settings.Configuration;

namespace quadavan.ServiceCore
{
    internal class Program
    {
        /// <summary>
        /// Not the entry point; it only awaits SomeTest.TestEvents.
        /// </summary>
        private static async Task _Main(string[] args)
        {
            await SomeTest.TestEvents();
        }

        private static Task Main(string[] args)
        {
            // Initialize static Log.Logger with bootstrap logger

            Log.Logger = new LoggerConfiguration()
                .WriteTo.Console()
                .WriteTo.File("logs/startup-.txt",
                    rollingInterval: RollingInterval.Day,  // Creates a new file each day
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
                .CreateBootstrapLogger();

            Log.Information("Starting up LordaVo");

            // Builds the host with the comms module and "Communications Service", so the Windows
            // service name becomes "LordaVo Communications Service"; a first argument of "Event" or
            // "Video" starts the event or video module instead.
            var host = (args.Length > 0 ? args[0].ToLowerInvariant() : null) switch
            {
                "event" => CreateHostBuilder<WmsEventServiceAppModule>(args, "Event Service").Build(),
                "video" => CreateHostBuilder<WmsVideoServiceAppModule>(args, "Video Service").Build(),
                _ => CreateHostBuilder<WmsCommsServiceAppModule>(args, "Communications Service").Build()
            };

            // The RunAsync task is returned rather than awaited, so the task Main returns
            // completes only when the host shuts down.
            return host.RunAsync();
        }

        
        private static IHostBuilder CreateHostBuilder<TStartupModule>(string[] args, string servicePostfix) where TStartupModule : Abp.Modules.AbpModule
        {
            return Host.CreateDefaultBuilder(args)

            // Configure Windows Service
            .UseWindowsService(options =>
            {
                // servicePostfix comes from the chosen branch in Main, for example "Event Service"
                // gives "LordaVo Event Service".
                options.ServiceName = $"LordaVo {servicePostfix}";
            })


                // Add Serilog
                .UseSerilog((context, configuration) =>
                    configuration.ReadFrom.Configuration(context.Configuration))
                .ConfigureServices(services =>
                {
                    var bootstrapper = AbpBootstrapper.Create<TStartupModule>();
                    services.AddSingleton(bootstrapper);
                    // Initializing here runs the module lifecycle before UseCastleWindsor hands
                    // the container to the host, so the registrations exist when the host resolves
                    // its services.
                    bootstrapper.Initialize();
                })
                .UseCastleWindsor(IocManager.Instance.IocContainer);
        }
    }
}
