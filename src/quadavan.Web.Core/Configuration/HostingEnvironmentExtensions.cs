using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace quadavan.Configuration
{
    public static class HostingEnvironmentExtensions
    {
        /// <summary>
        /// appsettings.json of the content root, then appsettings.{environment}.json, then the environment
        /// variables; user secrets in Development.
        /// </summary>
        public static IConfigurationRoot GetAppConfiguration(this IWebHostEnvironment env)
        {
            return AppConfigurations.Get(env.ContentRootPath, env.EnvironmentName, env.IsDevelopment());
        }
    }
}
