using System.Collections.Generic;
using Abp.Configuration;

namespace quadavan.Web.Authentication.External
{
    /// <summary>
    /// The per-tenant settings of the external login providers (used when Authentication:AllowSocialLoginSettingsPerTenant
    /// is true): one JSON value per provider with ClientId, ClientSecret, AdditionalParams and ClaimMappings.
    /// </summary>
    public class ExternalLoginProviderSettingProvider : SettingProvider
    {
        public const string Prefix = "App.ExternalLoginProvider.Tenant.";

        public static readonly string[] ProviderNames = { "OpenIdConnect", "WsFederation", "Facebook", "Twitter", "Google", "Microsoft" };

        public static string GetSettingName(string providerName) => Prefix + providerName;

        public override IEnumerable<SettingDefinition> GetSettingDefinitions(SettingDefinitionProviderContext context)
        {
            var definitions = new List<SettingDefinition>();
            foreach (var providerName in ProviderNames)
            {
                definitions.Add(new SettingDefinition(GetSettingName(providerName), "", scopes: SettingScopes.Tenant));
            }

            return definitions;
        }
    }
}
