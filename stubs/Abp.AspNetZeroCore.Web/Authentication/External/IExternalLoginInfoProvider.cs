// Stand-in for the Abp.AspNetZeroCore.Web package (not served here): a source of one external login provider's settings.
namespace Abp.AspNetZeroCore.Web.Authentication.External
{
    public interface IExternalLoginInfoProvider
    {
        ExternalLoginProviderInfo GetExternalLoginInfo();
    }
}
