// Stand-in for the Abp.AspNetZeroCore.Web package (not served here): the settings of one external login provider.
using System.Collections.Generic;

namespace Abp.AspNetZeroCore.Web.Authentication.External
{
    public class ExternalLoginProviderInfo
    {
        public string Name { get; set; }

        public string ClientId { get; set; }

        public string ClientSecret { get; set; }

        public Dictionary<string, string> AdditionalParams { get; set; }

        public List<JsonClaimMap> ClaimMappings { get; set; }

        public ExternalLoginProviderInfo()
        {
        }

        public ExternalLoginProviderInfo(
            string name,
            string clientId,
            string clientSecret,
            Dictionary<string, string> additionalParams = null,
            List<JsonClaimMap> claimMappings = null)
        {
            Name = name;
            ClientId = clientId;
            ClientSecret = clientSecret;
            AdditionalParams = additionalParams ?? new Dictionary<string, string>();
            ClaimMappings = claimMappings ?? new List<JsonClaimMap>();
        }
    }
}
