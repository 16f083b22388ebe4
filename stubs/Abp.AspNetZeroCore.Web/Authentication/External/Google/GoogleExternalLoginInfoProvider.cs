// Stand-in for the Abp.AspNetZeroCore.Web package (not served here): the Google login provider's settings from appsettings.
using System.Collections.Generic;

namespace Abp.AspNetZeroCore.Web.Authentication.External.Google
{
    public class GoogleExternalLoginInfoProvider : IExternalLoginInfoProvider
    {
        public const string Name = "Google";

        private readonly string _clientId;
        private readonly string _clientSecret;
        private readonly string _userInfoEndpoint;

        public GoogleExternalLoginInfoProvider(string clientId, string clientSecret, string userInfoEndpoint)
        {
            _clientId = clientId;
            _clientSecret = clientSecret;
            _userInfoEndpoint = userInfoEndpoint;
        }

        public ExternalLoginProviderInfo GetExternalLoginInfo()
        {
            return new ExternalLoginProviderInfo(Name, _clientId, _clientSecret,
                new Dictionary<string, string> { { "UserInfoEndpoint", _userInfoEndpoint } });
        }
    }
}
