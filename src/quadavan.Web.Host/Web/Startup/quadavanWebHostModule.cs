/*
 * Configures the web host as an ABP module, which the module system drives through PreInitialize,
 * Initialize and PostInitialize in that order, after the web core module it depends on.
 * Pre-initialization sets the tenant domain format and license code from configuration and swaps
 * in a custom exception filter. Initialization registers this assembly's types by convention and
 * then resolves the resource manager, which needs those registrations. Post-initialization runs
 * only when the default database exists. It adds background workers, registers a login provider
 * for each enabled identity provider, and creates or starts the lordavo services, some as
 * background tasks that startup does not wait for.
 */
using System.Collections.Generic;
using Abp.AspNetZeroCore;
using Abp.AspNetZeroCore.Web.Authentication.External;
using Abp.AspNetZeroCore.Web.Authentication.External.Facebook;
using Abp.AspNetZeroCore.Web.Authentication.External.Google;
using Abp.AspNetZeroCore.Web.Authentication.External.Microsoft;
using Abp.AspNetZeroCore.Web.Authentication.External.OpenIdConnect;
using Abp.AspNetZeroCore.Web.Authentication.External.Twitter;
using Abp.AspNetZeroCore.Web.Authentication.External.WsFederation;
using Abp.Configuration.Startup;
using Abp.Dependency;
using Abp.Extensions;
using Abp.Modules;
using Abp.Reflection.Extensions;
using Abp.Threading.BackgroundWorkers;
using Abp.Zero.Configuration;
using quadavan.Authorization;
using quadavan.Web.Startup.ExternalLoginInfoProviders;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using System;
using Abp.AutoMapper;
using quadavan.Auditing;
using quadavan.Authorization.Users.Password;
using quadavan.Configuration;
using quadavan.EntityFrameworkCore;
using quadavan.MultiTenancy.Subscription;
using Microsoft.AspNetCore.Mvc.Filters;
using Abp.AspNetCore.Mvc.ExceptionHandling;
using quadavan.LordaVo;
using quadavan.Service;
using System.Threading.Tasks;
using quadavan.Services;
using quadavan.Firmware;
using quadavan.ServiceCore;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Microsoft.OpenApi;
// /////////////////////EXTERNAL API//////////////////////           
using Swashbuckle.AspNetCore.SwaggerGen;
// /////////////////////EXTERNAL API//////////////////////
using quadavan.Entities;
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.AspNetCore.Mvc;

namespace quadavan.Web.Startup
{
    /// <summary>
    /// ABP runs each phase of quadavanWebCoreModule before the same phase of this module.
    /// </summary>
    [DependsOn(typeof(quadavanWebCoreModule))]
    public class quadavanWebHostModule : AbpModule
    {
        private readonly IWebHostEnvironment _env;
        /// <summary>
        /// Built once from the hosting environment in the constructor and read by every phase
        /// below.
        /// </summary>
        private readonly IConfigurationRoot _appConfiguration;
        public quadavanWebHostModule(IWebHostEnvironment env)
        {
            _env = env;
            _appConfiguration = env.GetAppConfiguration();
        }

        public override void PreInitialize()
        {
            // Falls back to a local default when App:ServerRootAddress is unset.
            Configuration.Modules.AbpWebCommon().MultiTenancy.DomainFormat = _appConfiguration["App:ServerRootAddress"] ?? "https://localhost:44301/";

            //Zero LicenseCode  see: https://aspnetzero.com/Documents/Installation/Upgrade-Due-To-LicenseCode-Error
            Configuration.Modules.AspNetZero().LicenseCode = _appConfiguration["AbpZeroLicenseCode"];

            LordavoPreInitialize();
        }

        public override void Initialize()
        {
            // This assembly must be registered first, because LordavoInitialize resolves services
            // from the container right after.
            IocManager.RegisterAssemblyByConvention(typeof(quadavanWebHostModule).GetAssembly());
            LordavoInitialize();
        }

        public override void PostInitialize()
        {
            using (var scope = IocManager.CreateScope())
            {
                // If the database named by the default connection string does not exist,
                // post-initialization stops here, so no background workers, login providers or
                // lordavo services are set up; the scope disposes the helper after the check.
                if (!scope.Resolve<DatabaseCheckHelper>().Exist(_appConfiguration["ConnectionStrings:Default"]))
                {
                    return;
                }
            }

            var workManager = IocManager.Resolve<IBackgroundWorkerManager>();
            // The subscription workers are added only when multi-tenancy is on.
            if (IocManager.Resolve<IMultiTenancyConfig>().IsEnabled)
            {
                workManager.Add(IocManager.Resolve<SubscriptionExpirationCheckWorker>());
                workManager.Add(IocManager.Resolve<SubscriptionExpireEmailNotifierWorker>());
                workManager.Add(IocManager.Resolve<SubscriptionPaymentNotCompletedEmailNotifierWorker>());
            }

            var expiredAuditLogDeleterWorker = IocManager.Resolve<ExpiredAuditLogDeleterWorker>();
            // The audit-log deleter is always resolved but added only when auditing and the worker
            // itself are both enabled.
            if (Configuration.Auditing.IsEnabled && expiredAuditLogDeleterWorker.IsEnabled)
            {
                workManager.Add(expiredAuditLogDeleterWorker);
            }

            // The password expiration worker is added in every configuration that got past the
            // database check.
            workManager.Add(IocManager.Resolve<PasswordExpirationBackgroundWorker>());

            ConfigureExternalAuthProviders();
            // The lordavo services start last, after the login providers are in place.
            LordavoPostInitialize();
        }

        /// <summary>
        /// Adds one login provider for each identity provider whose IsEnabled key is true. When
        /// AllowSocialLoginSettingsPerTenant is true, the provider is a tenant-based one resolved
        /// from the container; otherwise it is built from fixed settings. bool.Parse throws on a
        /// missing or non-boolean value, so every IsEnabled key must be true or false, and so must
        /// the per-tenant key once any provider is enabled.
        /// </summary>
        private void ConfigureExternalAuthProviders()
        {
            var externalAuthConfiguration = IocManager.Resolve<ExternalAuthConfiguration>();

            if (bool.Parse(_appConfiguration["Authentication:OpenId:IsEnabled"]))
            {
                if (bool.Parse(_appConfiguration["Authentication:AllowSocialLoginSettingsPerTenant"]))
                {
                    externalAuthConfiguration.ExternalLoginInfoProviders.Add(
                        IocManager.Resolve<TenantBasedOpenIdConnectExternalLoginInfoProvider>()
                    );
                }
                else
                {
                    var claimsMapping = new List<JsonClaimMap>();
                    // When the ClaimsMapping section is absent, Bind leaves the list empty.
                    _appConfiguration.GetSection("Authentication:OpenId:ClaimsMapping").Bind(claimsMapping);

                    // The fixed OpenID Connect provider also needs ValidateIssuer to parse as a
                    // boolean, or startup throws here.
                    externalAuthConfiguration.ExternalLoginInfoProviders.Add(
                        new OpenIdConnectExternalLoginInfoProvider(
                            _appConfiguration["Authentication:OpenId:ClientId"],
                            _appConfiguration["Authentication:OpenId:ClientSecret"],
                            _appConfiguration["Authentication:OpenId:Authority"],
                            _appConfiguration["Authentication:OpenId:LoginUrl"],
                            bool.Parse(_appConfiguration["Authentication:OpenId:ValidateIssuer"]),
                            _appConfiguration["Authentication:OpenId:ResponseType"],
                            claimsMapping
                        )
                    );
                }
            }

            if (bool.Parse(_appConfiguration["Authentication:WsFederation:IsEnabled"]))
            {
                if (bool.Parse(_appConfiguration["Authentication:AllowSocialLoginSettingsPerTenant"]))
                {
                    externalAuthConfiguration.ExternalLoginInfoProviders.Add(
                        IocManager.Resolve<TenantBasedWsFederationExternalLoginInfoProvider>()
                    );
                } else
                {
                    var claimsMapping = new List<JsonClaimMap>();
                    _appConfiguration.GetSection("Authentication:WsFederation:ClaimsMapping").Bind(claimsMapping);

                    externalAuthConfiguration.ExternalLoginInfoProviders.Add(
                        new WsFederationExternalLoginInfoProvider(
                            _appConfiguration["Authentication:WsFederation:ClientId"],
                            _appConfiguration["Authentication:WsFederation:Tenant"],
                            _appConfiguration["Authentication:WsFederation:MetaDataAddress"],
                            _appConfiguration["Authentication:WsFederation:Authority"],
                            claimsMapping
                        )
                    );
                }
            }
            if (bool.Parse(_appConfiguration["Authentication:Facebook:IsEnabled"]))
            {
                if (bool.Parse(_appConfiguration["Authentication:AllowSocialLoginSettingsPerTenant"]))
                {
                    externalAuthConfiguration.ExternalLoginInfoProviders.Add(
                        IocManager.Resolve<TenantBasedFacebookExternalLoginInfoProvider>()
                    );
                }
                else
                {
                    externalAuthConfiguration.ExternalLoginInfoProviders.Add(
                        new FacebookExternalLoginInfoProvider(
                            _appConfiguration["Authentication:Facebook:AppId"],
                            _appConfiguration["Authentication:Facebook:AppSecret"]
                        )
                    );
                }
            }
            if (bool.Parse(_appConfiguration["Authentication:Twitter:IsEnabled"]))
            {
                if (bool.Parse(_appConfiguration["Authentication:AllowSocialLoginSettingsPerTenant"]))
                {
                    externalAuthConfiguration.ExternalLoginInfoProviders.Add(
                        IocManager.Resolve<TenantBasedTwitterExternalLoginInfoProvider>()
                    );
                }
                else
                {
                    // The callback is the client root with a trailing slash ensured plus
                    // account/login, so a root ending in /app or /app/ both give
                    // /app/account/login.
                    var twitterProvider = new TwitterExternalLoginInfoProvider(
                        _appConfiguration["Authentication:Twitter:ConsumerKey"],
                        _appConfiguration["Authentication:Twitter:ConsumerSecret"],
                        _appConfiguration["App:ClientRootAddress"].EnsureEndsWith('/') + "account/login"
                    );

                    externalAuthConfiguration.ExternalLoginInfoProviders.Add(twitterProvider);
                }
            }
            if (bool.Parse(_appConfiguration["Authentication:Google:IsEnabled"]))
            {
                if (bool.Parse(_appConfiguration["Authentication:AllowSocialLoginSettingsPerTenant"]))
                {
                    externalAuthConfiguration.ExternalLoginInfoProviders.Add(
                        IocManager.Resolve<TenantBasedGoogleExternalLoginInfoProvider>()
                    );
                }
                else
                {
                    externalAuthConfiguration.ExternalLoginInfoProviders.Add(
                        new GoogleExternalLoginInfoProvider(
                            _appConfiguration["Authentication:Google:ClientId"],
                            _appConfiguration["Authentication:Google:ClientSecret"],
                            _appConfiguration["Authentication:Google:UserInfoEndpoint"]
                        )
                    );
                }
            }
            if (bool.Parse(_appConfiguration["Authentication:Microsoft:IsEnabled"]))
            {
                if (bool.Parse(_appConfiguration["Authentication:AllowSocialLoginSettingsPerTenant"]))
                {
                    externalAuthConfiguration.ExternalLoginInfoProviders.Add(
                        IocManager.Resolve<TenantBasedMicrosoftExternalLoginInfoProvider>()
                    );
                }
                else
                {
                    // Only the consumer key and secret come from configuration; the third argument
                    // is passed as null.
                    externalAuthConfiguration.ExternalLoginInfoProviders.Add(
                        new MicrosoftExternalLoginInfoProvider(
                            _appConfiguration["Authentication:Microsoft:ConsumerKey"],
                            _appConfiguration["Authentication:Microsoft:ConsumerSecret"],
                            null
                        )
                    );
                }
            }
        }

        #region LORDAVO CODE
        /// <summary>
        /// Being transient, a new HttpGlobalExceptionFilter is created each time the container
        /// resolves the exception filter in place of AbpExceptionFilter.
        /// </summary>
        private void LordavoPreInitialize()
        {
            #region REGISTER CUSTOM EXCEPTIONS
            Configuration.ReplaceService<AbpExceptionFilter, HttpGlobalExceptionFilter>(DependencyLifeStyle.Transient);
            #endregion REGISTER CUSTOM EXCEPTIONS
        }

        /// <summary>
        /// The resolved instance is not kept; the call is made for the effect of creating it.
        /// </summary>
        private void LordavoInitialize()
        {
            #region REGISTER QUADAVAN SERVICES
            IocManager.Resolve<ServiceResourceManager>();  // Initializes Resources
            #endregion REGISTER QUADAVAN SERVICES
        }

        /// <summary>
        /// The first three services are resolved only for the effect of creating them, and their
        /// instances are not kept here.
        /// </summary>
        private void LordavoPostInitialize()
        {

            #region STATUS SERVER
            IocManager.Resolve<StatusServerHost>();
            #endregion STATUS SERVER

            #region JOBS
            IocManager.Resolve<HistoryPurgeManager>();
            IocManager.Resolve<ResourceTrackerService>();
            #endregion JOBS

            #region WMSPLUS SERVICES
            // StartNew with an async lambda returns a task that wraps the inner task; both are
            // discarded, so PostInitialize returns without waiting for these services.
            _ = Task.Factory.StartNew(async () => await IocManager.Resolve<IReportService>().RunAsync());
            _ = Task.Factory.StartNew(async () => await IocManager.Resolve<IVideoService>().RunAsync());
            // The comms engine starts only when the setting parses as a boolean and is true; a
            // missing or malformed value leaves it off.
            if (bool.TryParse(_appConfiguration["ServiceSettings:EmbeddedCommsEngine"], out bool commsEngine))
            {
                if (commsEngine)
                {
                    _ = Task.Factory.StartNew(async () =>
                    {
                        try
                        {
                            // The three services start in sequence, each awaited before the next,
                            // so an exception in any step skips the remaining ones and is logged
                            // below.
                            await IocManager.Resolve<IWmsPlusDataService>().RunAsync();
                            await IocManager.Resolve<IWmsPlusServiceHost>().RunAsync();
                            await IocManager.Resolve<IS3FirmwareService>().RunAsync();
                        }
                        catch (Exception ex)
                        {
                            Logger.Error("Embedded comms engine startup failed.", ex);
                        }
                    });
                }
            }
            #endregion WMSPLUS SERVICES
        }

        #endregion LORDAVO CODE
    }
}
