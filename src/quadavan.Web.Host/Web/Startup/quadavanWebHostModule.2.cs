/*
 * Configures the web host as an ABP module in three ordered stages. PreInitialize sets the tenancy
 * domain format and license code and swaps in a custom exception filter. Initialize registers this
 * assembly's types and creates a resource manager. PostInitialize runs only when the default
 * database exists: it adds background workers, registers external login providers from
 * configuration and starts the host's own services, some on background tasks. All settings come
 * from the configuration root read once in the constructor.
 */
using System;
using System.Collections.Generic;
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
using quadavan.Authorization.Users.Password;
using quadavan.Configuration;
using quadavan.EntityFrameworkCore;
using quadavan.MultiTenancy.Subscription;
using quadavan.Web.Startup.ExternalLoginInfoProviders;
using Abp.AspNetZeroCore;
using quadavan.Services;
using quadavan.ServiceCore;
using quadavan.Firmware;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Configuration;
using System.Threading.Tasks;

namespace quadavan.Web.Startup
{
    /// <summary>
    /// DependsOn makes ABP initialize quadavanWebCoreModule before this module.
    /// </summary>
    [DependsOn(typeof(quadavanWebCoreModule))]
    public class quadavanWebHostModule : AbpModule {
        private readonly IWebHostEnvironment _env;
        private readonly IConfigurationRoot _appConfiguration;

        public quadavanWebHostModule(Microsoft.AspNetCore.Hosting.IWebHostEnvironment env)
        {
            _env = env;
            _appConfiguration = env.GetAppConfiguration();
        }

        public override void PreInitialize() {
            // Falls back to a local address when App:ServerRootAddress is absent.
            Configuration.Modules.AbpWebCommon().MultiTenancy.DomainFormat = _appConfiguration["App:ServerRootAddress"] ?? "https://localhost:44301/";
            Configuration.Modules.AspNetZero().LicenseCode = _appConfiguration["AbpZeroLicenseCode"];

            LordavoPreInitialize();
        }

        public override void Initialize()
        {
            IocManager.RegisterAssemblyByConvention(typeof(quadavanWebHostModule).GetAssembly());

            // Resolving ServiceResourceManager here creates it during Initialize, before any
            // PostInitialize work.
            LordavoInitialize();
        }

        public override void PostInitialize()
        {
            using (var scope = IocManager.CreateScope())
            {
                // If the database named by ConnectionStrings:Default does not exist, the method
                // returns before adding workers, external login providers or the LordaVo services;
                // the scope disposes the helper right after the check.
                if (!scope.Resolve<DatabaseCheckHelper>().Exist(_appConfiguration["ConnectionStrings:Default"]))
                {
                    return;
                }
            }

            var workManager = IocManager.Resolve<IBackgroundWorkerManager>();

            // Subscription workers are added only when multi-tenancy is on.
            if (IocManager.Resolve<IMultiTenancyConfig>().IsEnabled) {
                workManager.Add(IocManager.Resolve<SubscriptionExpirationCheckWorker>());
                workManager.Add(IocManager.Resolve<SubscriptionExpireEmailNotifierWorker>());
                workManager.Add(IocManager.Resolve<SubscriptionPaymentNotCompletedEmailNotifierWorker>());
            }

            var auditLogDeleter = IocManager.Resolve<Auditing.ExpiredAuditLogDeleterWorker>();
            // The audit-log deleter is resolved either way but added only when both auditing and
            // the worker itself are enabled.
            if (Configuration.Auditing.IsEnabled && auditLogDeleter.IsEnabled) {
                workManager.Add(auditLogDeleter);
            }

            // Password-expiration checks are added whenever the database exists.
            workManager.Add(IocManager.Resolve<PasswordExpirationBackgroundWorker>());

            ConfigureExternalAuthProviders();

            LordavoPostInitialize();
        }

        private void ConfigureExternalAuthProviders()
        {
            var externalAuthConfiguration = IocManager.Resolve<ExternalAuthConfiguration>();

            // Each provider block reads its IsEnabled key with bool.Parse, so the key must be
            // present and hold true or false, or startup throws.
            if (bool.Parse(_appConfiguration["Authentication:OpenId:IsEnabled"])) {
                // With per-tenant settings allowed, the tenant-based provider is resolved from the
                // container; otherwise a single provider is built from the host's configuration
                // values, including a claims map bound from the ClaimsMapping section.
                if (bool.Parse(_appConfiguration["Authentication:AllowSocialLoginSettingsPerTenant"])) {
                    externalAuthConfiguration.ExternalLoginInfoProviders.Add(IocManager.Resolve<TenantBasedOpenIdConnectExternalLoginInfoProvider>());
                } else {
                    var openIdClaimsMapping = new List<JsonClaimMap>();
                    _appConfiguration.GetSection("Authentication:OpenId:ClaimsMapping").Bind(openIdClaimsMapping);
                    externalAuthConfiguration.ExternalLoginInfoProviders.Add(
                        new OpenIdConnectExternalLoginInfoProvider(
                            _appConfiguration["Authentication:OpenId:ClientId"],
                            _appConfiguration["Authentication:OpenId:ClientSecret"],
                            _appConfiguration["Authentication:OpenId:Authority"],
                            _appConfiguration["Authentication:OpenId:LoginUrl"],
                            bool.Parse(_appConfiguration["Authentication:OpenId:ValidateIssuer"]),
                            _appConfiguration["Authentication:OpenId:ResponseType"],
                            openIdClaimsMapping));
                }
            }

            if (bool.Parse(_appConfiguration["Authentication:WsFederation:IsEnabled"])) {
                if (bool.Parse(_appConfiguration["Authentication:AllowSocialLoginSettingsPerTenant"])) {
                    externalAuthConfiguration.ExternalLoginInfoProviders.Add(IocManager.Resolve<TenantBasedWsFederationExternalLoginInfoProvider>());
                } else {
                    var claimsMapping = new List<JsonClaimMap>();
                    _appConfiguration.GetSection("Authentication:WsFederation:ClaimsMapping").Bind(claimsMapping);
                    externalAuthConfiguration.ExternalLoginInfoProviders.Add(
                        new WsFederationExternalLoginInfoProvider(
                            _appConfiguration["Authentication:WsFederation:ClientId"],
                            _appConfiguration["Authentication:WsFederation:Tenant"],
                            _appConfiguration["Authentication:WsFederation:MetaDataAddress"],
                            _appConfiguration["Authentication:WsFederation:Authority"],
                            claimsMapping));
                }
            }

            if (bool.Parse(_appConfiguration["Authentication:Facebook:IsEnabled"]))
            {
                if (bool.Parse(_appConfiguration["Authentication:AllowSocialLoginSettingsPerTenant"])) {
                    externalAuthConfiguration.ExternalLoginInfoProviders.Add(IocManager.Resolve<TenantBasedFacebookExternalLoginInfoProvider>());
                } else {
                    externalAuthConfiguration.ExternalLoginInfoProviders.Add(
                        new FacebookExternalLoginInfoProvider(
                            _appConfiguration["Authentication:Facebook:AppId"],
                            _appConfiguration["Authentication:Facebook:AppSecret"]));
                }
            }

            if (bool.Parse(_appConfiguration["Authentication:Twitter:IsEnabled"])) {
                if (bool.Parse(_appConfiguration["Authentication:AllowSocialLoginSettingsPerTenant"])) {
                    externalAuthConfiguration.ExternalLoginInfoProviders.Add(IocManager.Resolve<TenantBasedTwitterExternalLoginInfoProvider>());
                } else {
                    // EnsureEndsWith adds a slash only when the root lacks one, so the callback
                    // always ends in /account/login with a single separator.
                    var twitterExternalLoginInfoProvider = new TwitterExternalLoginInfoProvider(
                        _appConfiguration["Authentication:Twitter:ConsumerKey"],
                        _appConfiguration["Authentication:Twitter:ConsumerSecret"],
                        _appConfiguration["App:ClientRootAddress"].EnsureEndsWith('/') + "account/login");

                    externalAuthConfiguration.ExternalLoginInfoProviders.Add(twitterExternalLoginInfoProvider);
                }
            }

            if (bool.Parse(_appConfiguration["Authentication:Google:IsEnabled"])) {
                if (bool.Parse(_appConfiguration["Authentication:AllowSocialLoginSettingsPerTenant"])) {
                    externalAuthConfiguration.ExternalLoginInfoProviders.Add(IocManager.Resolve<TenantBasedGoogleExternalLoginInfoProvider>());
                } else {
                    externalAuthConfiguration.ExternalLoginInfoProviders.Add(
                        new GoogleExternalLoginInfoProvider(
                            _appConfiguration["Authentication:Google:ClientId"],
                            _appConfiguration["Authentication:Google:ClientSecret"],
                            _appConfiguration["Authentication:Google:UserInfoEndpoint"]));
                }
            }

            if (bool.Parse(_appConfiguration["Authentication:Microsoft:IsEnabled"])) {
                if (bool.Parse(_appConfiguration["Authentication:AllowSocialLoginSettingsPerTenant"])) {
                    externalAuthConfiguration.ExternalLoginInfoProviders.Add(IocManager.Resolve<TenantBasedMicrosoftExternalLoginInfoProvider>());
                } else {
                    externalAuthConfiguration.ExternalLoginInfoProviders.Add(
                        new MicrosoftExternalLoginInfoProvider(
                            _appConfiguration["Authentication:Microsoft:ConsumerKey"],
                            _appConfiguration["Authentication:Microsoft:ConsumerSecret"]));
                }
            }
        }

        void LordavoPreInitialize() {
            // Replaces the registered IExceptionFilter with the LordaVo filter, created anew on
            // each resolution because of the transient lifestyle.
            Configuration.ReplaceService<IExceptionFilter, LordaVo.HttpGlobalExceptionFilter>(Abp.Dependency.DependencyLifeStyle.Transient);
        }

        void LordavoInitialize() {
            IocManager.Resolve<ServiceResourceManager>();
        }

        void LordavoPostInitialize() {
            // Resolving these services constructs them through the container; nothing else is done
            // with the instances here.
            IocManager.Resolve<StatusServerHost>();

            IocManager.Resolve<Service.HistoryPurgeManager>();

            IocManager.Resolve<Service.ResourceTrackerService>();

            // StartNew with an async lambda returns as soon as the lambda first awaits, and the
            // outer task is not awaited, so startup continues while the report service runs;
            // exceptions from RunAsync are not handled here.
            Task.Factory.StartNew(async () =>
            {
                var reportService = IocManager.Resolve<IReportService>();
                await reportService.RunAsync();
            });

            // A missing or non-boolean EmbeddedCommsEngine value skips the embedded engine, as
            // does false.
            if (Boolean.TryParse(_appConfiguration["ServiceSettings:EmbeddedCommsEngine"], out var embedded)) {
                if (embedded) {
                    Task.Factory.StartNew(async () =>
                    {
                        try
                        {
                            // The four services start in sequence, each awaited before the next is
                            // resolved; if any step throws, the later ones are not started and the
                            // error is logged.
                            var serviceDistribution = IocManager.Resolve<IServiceDistribution>();
                            await serviceDistribution.StartAsync(true);

                            var eventService = IocManager.Resolve<IWmsPlusDataService>();
                            await eventService.RunAsync();

                            var eventHost = IocManager.Resolve<IWmsPlusServiceHost>();
                            await eventHost.RunAsync();

                            var firmware = IocManager.Resolve<IS3FirmwareService>();
                            await firmware.RunAsync();
                        }
                        catch (Exception ex)
                        {
                            Logger.Error("Embedded comms engine startup failed.", ex);
                        }
                    });
                }
            }
        }
    }
}
