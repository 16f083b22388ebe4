using System;
using System.IO;
using Abp.AspNetCore.Dependency;
using Abp.Dependency;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace quadavan.Web.Startup
{
    public class Program
    {
        public static void Main(string[] args)
        {
            // Relative paths of the settings (the Serilog log file) are under the program's folder, wherever it is started from.
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            CreateHostBuilder(args).Build().Run();
        }

        /// <summary>
        /// The content root is the folder of the program, where appsettings.json is copied (the services read their
        /// settings from there too). The port comes from ASPNETCORE_URLS / --urls (default http://localhost:5000).
        /// </summary>
        public static IHostBuilder CreateHostBuilder(string[] args)
        {
            return Host.CreateDefaultBuilder(args)
                .UseContentRoot(AppContext.BaseDirectory)
                .UseSerilog((context, loggerConfiguration) => loggerConfiguration.ReadFrom.Configuration(context.Configuration))
                .ConfigureWebHostDefaults(webBuilder => webBuilder.UseStartup<Startup>())
                .UseCastleWindsor(IocManager.Instance.IocContainer);
        }
    }
}
