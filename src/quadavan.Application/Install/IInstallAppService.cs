/*
 * Contract for installation tasks: restarting the comm service, reading or loading the server
 * certificate, running setup, reading app settings and checking the database. The last two run
 * synchronously.
 */
using System.Threading.Tasks;
using Abp.Application.Services;

namespace quadavan.Install;

public interface IInstallAppService : IApplicationService
{
    Task<bool> RestartCommService();
    Task<CertificateDetailsDto> ReadServerCertificateDetails();
    Task<string> LoadServerCertificate();
    Task Setup(InstallDto input);

    AppSettingsJsonDto GetAppSettingsJson();

    CheckDatabaseOutput CheckDatabase();
}
