/*
 * Contract building URL format strings for email activation, email change and password reset. They
 * are keyed by a nullable tenant id, and activation and reset can also be keyed by tenancy name.
 */
namespace quadavan.Url;

public interface IAppUrlService
{
    string CreateEmailActivationUrlFormat(int? tenantId);
    string CreateEmailChangeRequestUrlFormat(int? tenantId);

    string CreatePasswordResetUrlFormat(int? tenantId);

    string CreateEmailActivationUrlFormat(string tenancyName);
    string CreatePasswordResetUrlFormat(string tenancyName);
}
