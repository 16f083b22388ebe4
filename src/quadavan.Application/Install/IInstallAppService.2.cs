/*
 * Declares install-time operations, mostly asynchronous, with GetAppSettingsJson and CheckDatabase
 * synchronous. ITransientDependency makes ABP register implementations as transient.
 */
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Dependency;

namespace quadavan.Install
{
    public interface IInstallAppService : IApplicationService, ITransientDependency
    {
        Task<bool> RestartCommService();
        Task<CertificateDetailsDto> ReadServerCertificateDetails();
        Task<string> LoadServerCertificate();
        Task Setup(InstallDto input);

        AppSettingsJsonDto GetAppSettingsJson();

        CheckDatabaseOutput CheckDatabase();
    }
}
