/*
 * Declares builders of URL format strings for email activation, email change and password reset,
 * each keyed by a nullable tenant id.
 */
using Abp.Dependency;

namespace quadavan.Url
{
    public interface IAppUrlService
    {
        string CreateEmailActivationUrlFormat(int? tenantId);

        string CreateEmailChangeRequestUrlFormat(int? tenantId);
        
        string CreatePasswordResetUrlFormat(int? tenantId);
        
        /// <summary>
        /// Activation and reset also have overloads that take a tenancy name instead.
        /// </summary>
        string CreateEmailActivationUrlFormat(string tenancyName);

        string CreatePasswordResetUrlFormat(string tenancyName);
    }
}
