/*
 * Gives derived settings services two shared operations: sending a test email, and listing which
 * external login providers are switched on in the app configuration. After the email goes out, the
 * test-email path looks up a region from the current user's operator regions and raises a success
 * event tagged with that region. Any failure along that path reaches the caller as a user-facing
 * exception.
 */
using Abp.Net.Mail;
using Abp.Runtime.Session;
using Abp.UI;
using System.Threading.Tasks;
using quadavan.Authorization;
using Microsoft.Extensions.Configuration;
using quadavan.Entities;
using quadavan.ServiceCore.Shared;
using Microsoft.AspNetCore.Mvc;

namespace quadavan.Configuration
{
    public abstract class SettingsAppServiceBase : LordavoAppServiceBase
    {
        private readonly IEmailSender _emailSender;
        private readonly IAppConfigurationAccessor _configurationAccessor;
        private readonly IWmsRegionsAppService _regionsAppService;
        protected SettingsAppServiceBase(
            IEmailSender emailSender,
            IAppConfigurationAccessor configurationAccessor,
            IWmsRegionsAppService regionsAppService)
        {
            _emailSender = emailSender;
            _configurationAccessor = configurationAccessor;
            _regionsAppService = regionsAppService;
        }

        /// <summary>
        /// The event is raised only after SendAsync returns, so if the region lookup or the event
        /// call fails, the caller gets an error even though the mail was already sent.
        /// </summary>
        public async Task SendTestEmail(SendTestEmailInput input)
        {
            try
            {
                await _emailSender.SendAsync(input.EmailAddress, L("TestEmail_Subject"), L("TestEmail_Body"), true);
                var ids = await _regionsAppService.GetRegionIdsByOperatorAsync(AbpSession.UserId);
                var regionId = await _regionsAppService.GetInternalGeneratedRegionAsync(ids);

                // GetUserId throws when the session has no user; being inside the try, that also
                // surfaces as the friendly exception below.
                await quadavan.ServiceCore.Api.EventServiceClient
                    .RaiseOperatorEventAsync(EventCode.Succeeded, AbpSession.GetUserId(), $"{L("SentTestEmailTo")} {input.EmailAddress}", regionId: regionId);
            }
            catch (System.Exception e)
            {
                // The original exception is kept as the inner exception, and its message is
                // appended for the user.
                throw new UserFriendlyException($"An error was encountered while sending an email. {e.Message}", e);
            }
        }

        public ExternalLoginSettingsDto GetEnabledSocialLoginSettings()
        {
            var externalLoginSettings = new ExternalLoginSettingsDto();

            // bool.Parse throws if the key is missing or holds anything other than true or false
            // in any letter case.
            var allowedSocialLoginPerTenant = bool.Parse(_configurationAccessor.Configuration["Authentication:AllowSocialLoginSettingsPerTenant"]);

            if (!allowedSocialLoginPerTenant)
            {
                return externalLoginSettings;
            }

            // Providers are checked in this fixed order, so the list keeps this order.
            if (IsSocialLoginEnabled("Facebook"))
            {
                externalLoginSettings.EnabledSocialLoginSettings.Add("Facebook");
            }

            if (IsSocialLoginEnabled("Google"))
            {
                externalLoginSettings.EnabledSocialLoginSettings.Add("Google");
            }

            if (IsSocialLoginEnabled("Twitter"))
            {
                externalLoginSettings.EnabledSocialLoginSettings.Add("Twitter");
            }

            if (IsSocialLoginEnabled("Microsoft"))
            {
                externalLoginSettings.EnabledSocialLoginSettings.Add("Microsoft");
            }

            if (IsSocialLoginEnabled("WsFederation"))
            {
                externalLoginSettings.EnabledSocialLoginSettings.Add("WsFederation");
            }

            if (IsSocialLoginEnabled("OpenId"))
            {
                externalLoginSettings.EnabledSocialLoginSettings.Add("OpenId");
            }

            return externalLoginSettings;
        }

        /// <summary>
        /// The Exists check short-circuits, so an absent provider section returns false without
        /// parsing. A present section with no IsEnabled value makes bool.Parse throw.
        /// </summary>
        private bool IsSocialLoginEnabled(string name)
        {
            return _configurationAccessor.Configuration.GetSection($"Authentication:{name}").Exists()
                   && bool.Parse(_configurationAccessor.Configuration[$"Authentication:{name}:IsEnabled"]);
        }
    }
}
