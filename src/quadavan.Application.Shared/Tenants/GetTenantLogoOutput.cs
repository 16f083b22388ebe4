/*
 * Tenant logo result whose HasLogo is true only when both Logo and LogoFileType hold
 * non-whitespace text.
 */
using Abp.Extensions;

namespace quadavan.Tenants
{
    public class GetTenantLogoOutput
    {
        public string Logo { get; set; }

        public string LogoFileType { get; set; }

        public bool HasLogo => !Logo.IsNullOrWhiteSpace() && !LogoFileType.IsNullOrWhiteSpace();

        public GetTenantLogoOutput()
        {
        }

        /// <summary>
        /// The first argument is stored as Logo.
        /// </summary>
        public GetTenantLogoOutput(string profilePicture, string logoFileType)
        {
            Logo = profilePicture;
            LogoFileType = logoFileType;
        }
    }
}
