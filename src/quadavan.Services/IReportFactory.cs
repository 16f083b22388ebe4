/*
 * Declares the contract that maps a ReportType to a report handler, built with the logger,
 * localization source, temp-file cache, report service and user emailer.
 */
using Abp.Localization.Sources;
using Microsoft.Extensions.Logging;
using quadavan.Authorization.Users;
using quadavan.ServiceCore.Shared;
using quadavan.Storage;

namespace quadavan.Services
{
    public interface IReportFactory
    {
        IReportHandler CreateReportHandler(ReportType reportType,
            ILogger logger, ILocalizationSource localizationSource, ITempFileCacheManager tempFileCacheManager, IReportService reportService, ILordavoUserEmailer userEmailer);
    }
}
