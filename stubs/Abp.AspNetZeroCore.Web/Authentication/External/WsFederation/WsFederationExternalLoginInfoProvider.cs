// Stand-in for the Abp.AspNetZeroCore.Web package (not served here): the WS-Federation login provider's settings from appsettings.
using System.Collections.Generic;

namespace Abp.AspNetZeroCore.Web.Authentication.External.WsFederation
{
    public class WsFederationExternalLoginInfoProvider : IExternalLoginInfoProvider
    {
        public const string Name = "WsFederation";

        private readonly string _clientId;
        private readonly string _tenant;
        private readonly string _metaDataAddress;
        private readonly string _authority;
        private readonly List<JsonClaimMap> _claimMappings;

        public WsFederationExternalLoginInfoProvider(
            string clientId,
            string tenant,
            string metaDataAddress,
            string authority,
            List<JsonClaimMap> claimMappings)
        {
            _clientId = clientId;
            _tenant = tenant;
            _metaDataAddress = metaDataAddress;
            _authority = authority;
            _claimMappings = claimMappings;
        }

        public ExternalLoginProviderInfo GetExternalLoginInfo()
        {
            return new ExternalLoginProviderInfo(Name, _clientId, null,
                new Dictionary<string, string>
                {
                    { "Tenant", _tenant },
                    { "MetaDataAddress", _metaDataAddress },
                    { "Authority", _authority }
                },
                _claimMappings);
        }
    }
}
