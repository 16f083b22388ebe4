// Stand-in for the Abp.AspNetZeroCore.Web package (not served here): the Twitter login provider's settings from appsettings.
using System.Collections.Generic;

namespace Abp.AspNetZeroCore.Web.Authentication.External.Twitter
{
    public class TwitterExternalLoginInfoProvider : IExternalLoginInfoProvider
    {
        public const string Name = "Twitter";

        private readonly string _consumerKey;
        private readonly string _consumerSecret;
        private readonly string _callbackUrl;

        public TwitterExternalLoginInfoProvider(string consumerKey, string consumerSecret, string callbackUrl)
        {
            _consumerKey = consumerKey;
            _consumerSecret = consumerSecret;
            _callbackUrl = callbackUrl;
        }

        public ExternalLoginProviderInfo GetExternalLoginInfo()
        {
            return new ExternalLoginProviderInfo(Name, _consumerKey, _consumerSecret,
                new Dictionary<string, string> { { "CallbackUrl", _callbackUrl } });
        }
    }
}
