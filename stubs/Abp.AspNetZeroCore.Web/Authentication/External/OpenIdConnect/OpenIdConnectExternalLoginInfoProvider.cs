// Stand-in for the Abp.AspNetZeroCore.Web package (not served here): the OpenID Connect login provider's settings from appsettings.
using System.Collections.Generic;

namespace Abp.AspNetZeroCore.Web.Authentication.External.OpenIdConnect
{
    public class OpenIdConnectExternalLoginInfoProvider : IExternalLoginInfoProvider
    {
        public const string Name = "OpenIdConnect";

        private readonly string _clientId;
        private readonly string _clientSecret;
        private readonly string _authority;
        private readonly string _loginUrl;
        private readonly bool _validateIssuer;
        private readonly string _responseType;
        private readonly List<JsonClaimMap> _claimMappings;

        public OpenIdConnectExternalLoginInfoProvider(
            string clientId,
            string clientSecret,
            string authority,
            string loginUrl,
            bool validateIssuer,
            string responseType,
            List<JsonClaimMap> claimMappings)
        {
            _clientId = clientId;
            _clientSecret = clientSecret;
            _authority = authority;
            _loginUrl = loginUrl;
            _validateIssuer = validateIssuer;
            _responseType = responseType;
            _claimMappings = claimMappings;
        }

        public ExternalLoginProviderInfo GetExternalLoginInfo()
        {
            return new ExternalLoginProviderInfo(Name, _clientId, _clientSecret,
                new Dictionary<string, string>
                {
                    { "Authority", _authority },
                    { "LoginUrl", _loginUrl },
                    { "ValidateIssuer", _validateIssuer.ToString().ToLowerInvariant() },
                    { "ResponseType", _responseType }
                },
                _claimMappings);
        }
    }
}
