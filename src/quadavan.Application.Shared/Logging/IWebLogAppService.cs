/*
 * Contract for reading the latest web logs and downloading them as a file; both calls are
 * synchronous.
 */
using Abp.Application.Services;
using Abp.Dependency;
using quadavan.Dto;
using quadavan.Logging.Dto;

namespace quadavan.Logging
{
    public interface IWebLogAppService : IApplicationService, ITransientDependency
    {
        GetLatestWebLogsOutput GetLatestWebLogs();

        FileDto DownloadWebLogs();
    }
}
