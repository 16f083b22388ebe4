// Stand-in for the Abp.AspNetZeroCore.Web package (not served here): the Microsoft login provider's settings from appsettings.
using System.Collections.Generic;

namespace Abp.AspNetZeroCore.Web.Authentication.External.Microsoft
{
    public class MicrosoftExternalLoginInfoProvider : IExternalLoginInfoProvider
    {
        public const string Name = "Microsoft";

        private readonly string _consumerKey;
        private readonly string _consumerSecret;
        private readonly string _userInfoEndpoint;

        // quadavanWebHostModule passes the endpoint as null in one copy and leaves it out in the other.
        public MicrosoftExternalLoginInfoProvider(string consumerKey, string consumerSecret, string userInfoEndpoint = null)
        {
            _consumerKey = consumerKey;
            _consumerSecret = consumerSecret;
            _userInfoEndpoint = userInfoEndpoint;
        }

        public ExternalLoginProviderInfo GetExternalLoginInfo()
        {
            var additionalParams = new Dictionary<string, string>();
            if (_userInfoEndpoint != null)
            {
                additionalParams["UserInfoEndpoint"] = _userInfoEndpoint;
            }

            return new ExternalLoginProviderInfo(Name, _consumerKey, _consumerSecret, additionalParams);
        }
    }
}
