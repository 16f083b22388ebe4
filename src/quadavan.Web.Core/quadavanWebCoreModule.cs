/*
 * Wires the web core at startup. The constructor reads the app configuration once. PreInitialize
 * sets the default connection string, exposes the application module's app services as
 * controllers, adds the external login setting provider, and fills the token settings used by
 * TokenAuthController. Initialize then registers this assembly's classes by convention.
 */
using System;
using System.Text;
using Abp.AspNetCore;
using Abp.AspNetCore.Configuration;
using Abp.AspNetCore.SignalR;
using Abp.AspNetZeroCore.Web;
using Abp.Modules;
using Abp.Reflection.Extensions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using quadavan.Configuration;
using quadavan.EntityFrameworkCore;
using quadavan.Web.Authentication.External;
using quadavan.Web.Authentication.JwtBearer;

namespace quadavan.Web.Startup
{
    /// <summary>
    /// Serves the app services of the application assembly as controllers (/api/services/app/...) and holds the
    /// settings of the JWT bearer tokens that TokenAuthController issues. ABP's SignalR module pushes each published
    /// notification to the user's connections on ABP's common hub (mapped by Startup).
    /// </summary>
    [DependsOn(
        typeof(quadavanApplicationModule),
        typeof(quadavanEntityFrameworkCoreModule),
        typeof(AbpAspNetCoreModule),
        typeof(AbpAspNetCoreSignalRModule),
        typeof(AbpAspNetZeroCoreWebModule))]
    public class quadavanWebCoreModule : AbpModule
    {
        private readonly IWebHostEnvironment _env;
        private readonly IConfigurationRoot _appConfiguration;

        public quadavanWebCoreModule(IWebHostEnvironment env)
        {
            _env = env;
            // Read once here, before any module method runs, so PreInitialize can use it.
            _appConfiguration = env.GetAppConfiguration();
        }

        public override void PreInitialize()
        {
            // The connection string named by quadavanConsts.ConnectionStringName becomes the
            // default for the application's database context.
            Configuration.DefaultNameOrConnectionString = _appConfiguration.GetConnectionString(quadavanConsts.ConnectionStringName);

            Configuration.Modules.AbpAspNetCore()
                .CreateControllersForAppServices(typeof(quadavanApplicationModule).GetAssembly());

            Configuration.Settings.Providers.Add<ExternalLoginProviderSettingProvider>();

            ConfigureTokenAuth();
        }

        private void ConfigureTokenAuth()
        {
            // Registered with ABP's default singleton lifestyle and then resolved, so the instance
            // filled in below is the one injected wherever the token settings are needed.
            IocManager.Register<TokenAuthConfiguration>();
            var tokenAuthConfig = IocManager.Resolve<TokenAuthConfiguration>();

            // The UTF-8 bytes of the configured string are the HMAC key; if the setting is
            // missing, GetBytes receives null and throws, which stops startup.
            tokenAuthConfig.SecurityKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_appConfiguration["Authentication:JwtBearer:SecurityKey"]));
            tokenAuthConfig.Issuer = _appConfiguration["Authentication:JwtBearer:Issuer"];
            tokenAuthConfig.Audience = _appConfiguration["Authentication:JwtBearer:Audience"];
            // HMAC-SHA256 with a symmetric key: the same key both signs and checks tokens.
            tokenAuthConfig.SigningCredentials = new SigningCredentials(tokenAuthConfig.SecurityKey, SecurityAlgorithms.HmacSha256);
            // This one span sets the token's exp, the validity key's lifetime, and
            // ExpireInSeconds.
            tokenAuthConfig.AccessTokenExpiration = AppConsts.AccessTokenExpiration;
        }

        public override void Initialize()
        {
            // Runs after every module's PreInitialize, so the registrations above are already in
            // place.
            IocManager.RegisterAssemblyByConvention(typeof(quadavanWebCoreModule).GetAssembly());
        }
    }
}
