/*
 * Produces the UAG summary report: reads the generator name from the parameters, fetches
 * UAGSummary rows from the report service, and passes them with the UagSummaryReport.dlex layout
 * to the shared Run overload in ReportWorkerBase.
 */
using Abp.Localization.Sources;
using Microsoft.Extensions.Logging;
using quadavan.Authorization.Users;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;
using quadavan.Storage;
using System.Collections.Generic;
using System.Threading.Tasks;


namespace quadavan.Services
{
    /// <summary>
    /// Registers this worker with ReportFactory for UagSummaryReport; without the attribute the
    /// factory would not map it.
    /// </summary>
    [Report(ReportType.UagSummaryReport)]

    class UagSummaryReportWorker : ReportWorkerBase
    {
        public UagSummaryReportWorker(ILogger logger, ILocalizationSource localizationSource, ITempFileCacheManager tempFileCacheManager, IReportService reportService, ILordavoUserEmailer userEmailer)
            : base(logger, localizationSource, tempFileCacheManager, reportService, userEmailer) { }
        

        public override async Task Run(IList<ActionParameter> parameters, ReportType reportType, string extraInfo)
        {
            _reportGeneratorName = ControlHelper.ParseParameter(parameters, ActionParameterType.ReportGeneratorName);

            List<UAGSummary> data = await _reportService.GetUagRecords(parameters);

            await Run(parameters, reportType, GetResourcePath("UagSummaryReport.dlex"), data, extraInfo);
        }
    }
}
