// Stand-in for the Abp.AspNetZeroCore.Web package (not served here): the list of external login providers the web host adds at start.
using System.Collections.Generic;
using Abp.Dependency;

namespace Abp.AspNetZeroCore.Web.Authentication.External
{
    public interface IExternalAuthConfiguration
    {
        List<IExternalLoginInfoProvider> ExternalLoginInfoProviders { get; }
    }

    public class ExternalAuthConfiguration : IExternalAuthConfiguration, ISingletonDependency
    {
        public List<IExternalLoginInfoProvider> ExternalLoginInfoProviders { get; } = new List<IExternalLoginInfoProvider>();
    }
}
