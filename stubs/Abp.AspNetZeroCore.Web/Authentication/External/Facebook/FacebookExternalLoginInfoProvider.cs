// Stand-in for the Abp.AspNetZeroCore.Web package (not served here): the Facebook login provider's settings from appsettings.
namespace Abp.AspNetZeroCore.Web.Authentication.External.Facebook
{
    public class FacebookExternalLoginInfoProvider : IExternalLoginInfoProvider
    {
        public const string Name = "Facebook";

        private readonly string _appId;
        private readonly string _appSecret;

        public FacebookExternalLoginInfoProvider(string appId, string appSecret)
        {
            _appId = appId;
            _appSecret = appSecret;
        }

        public ExternalLoginProviderInfo GetExternalLoginInfo()
        {
            return new ExternalLoginProviderInfo(Name, _appId, _appSecret);
        }
    }
}
