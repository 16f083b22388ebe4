// Stand-in for the Abp.AspNetZeroCore.Web package (not served here): one entry of an Authentication:*:ClaimsMapping section.
namespace Abp.AspNetZeroCore.Web.Authentication.External
{
    /// <summary>Maps the key of a provider's user info to the claim type it fills.</summary>
    public class JsonClaimMap
    {
        public string Claim { get; set; }

        public string Key { get; set; }
    }
}
