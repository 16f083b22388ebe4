/*
 * Builds the cardholders-in-UAG report. Run stores the Firstname parameter as the generator name,
 * fetches the records from the report service, and renders them through the base Run with
 * CardholdersInUagSubReport.dlex. The class has no GetFilters override, so the base class builds
 * the filter summary.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Abp.Localization.Sources;
using Microsoft.Extensions.Logging;
using quadavan.Authorization.Users;
using quadavan.Dtos;
using quadavan.Entities.Dtos;
using quadavan.Reports.Dtos;
using quadavan.RestHelper;
using quadavan.ServiceCore.Shared;
using quadavan.Storage;

namespace quadavan.Services
{
    [Report(ReportType.CardholdersInUag)]
    internal class CardholdersInUagReportWorker : ReportWorkerBase
    {
        public CardholdersInUagReportWorker(ILogger logger, ILocalizationSource localizationSource, ITempFileCacheManager tempFileCacheManager,
           quadavan.Services.IReportService reportService, ILordavoUserEmailer userEmailer)
            : base(logger, localizationSource, tempFileCacheManager, reportService, userEmailer)
        { }

        public override async Task Run(IList<ActionParameter> parameters, ReportType reportType, string extraInfo)
        {
            _reportGeneratorName = ControlHelper.ParseParameter(parameters, ActionParameterType.Firstname);
            var records = await _reportService.GetCardholdersInUagRecords(parameters);
            await Run(parameters, reportType, GetResourcePath("CardholdersInUagSubReport.dlex"), records, extraInfo);
        }
    }
}
