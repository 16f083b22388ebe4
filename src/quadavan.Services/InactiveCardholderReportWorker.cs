/*
 * Produces the inactive cardholder report: reads the generator name from the parameters, fetches
 * InactiveCardholder rows from the report service, then hands them with the
 * InactiveCardholderReport.dlex layout to the shared Run overload in ReportWorkerBase.
 */
using Abp.Localization.Sources;
using Microsoft.Extensions.Logging;
using quadavan.Authorization.Users;
using quadavan.ServiceCore.Shared;
using quadavan.Storage;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace quadavan.Services
{
    /// <summary>
    /// ReportFactory finds this class through this attribute and uses it for
    /// InactiveCardholderReport requests.
    /// </summary>
    [Report(ReportType.InactiveCardholderReport)]
    class InactiveCardholderReportWorker : ReportWorkerBase
    {
        public InactiveCardholderReportWorker
       (
          ILogger logger, ILocalizationSource localizationSource, ITempFileCacheManager tempFileCacheManager, IReportService reportService, ILordavoUserEmailer userEmailer) : base(logger, localizationSource, tempFileCacheManager, reportService, userEmailer)
        {
        }

        public override async Task Run(IList<ActionParameter> parameters, ReportType reportType, string extraInfo)
        {
            // Assigned before the shared Run overload is called.
            _reportGeneratorName = ControlHelper.ParseParameter(parameters, ActionParameterType.ReportGeneratorName);

            List<InactiveCardholder> data = await _reportService.GetInactiveCardholderRecords(parameters);

            await Run(parameters, reportType, GetResourcePath("InactiveCardholderReport.dlex"), data, extraInfo);
        }
    }
}
