/*
 * Produces the region occupancy report: fetches RegionOccupancyReportDto rows, fills each
 * cardholder activity's DateTimeEnteredText from DateTimeEntered, and passes the rows with the
 * RegionOccupancySubReport.dlex layout to the shared Run overload.
 */
using Abp.Localization.Sources;
using Microsoft.Extensions.Logging;
using quadavan.Authorization.Users;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;
using quadavan.Storage;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

namespace quadavan.Services
{
    [Report(ReportType.RegionOccupancyReport)]

    class RegionOccupancyReportWorker : ReportWorkerBase
    {
        public RegionOccupancyReportWorker(ILogger logger, ILocalizationSource localizationSource, ITempFileCacheManager tempFileCacheManager, IReportService reportService, ILordavoUserEmailer userEmailer) : base(logger, localizationSource, tempFileCacheManager, reportService, userEmailer)
        {
        }

        public override async Task Run(IList<ActionParameter> parameters, ReportType reportType, string extraInfo)
        {
            _reportGeneratorName = ControlHelper.ParseParameter(parameters, ActionParameterType.ReportGeneratorName);

            List<RegionOccupancyReportDto> records = await _reportService.GetRegionOccupancyRecords(parameters);

            // The text is set in place on the fetched objects, so the records passed on below
            // already carry it.
            foreach(RegionOccupancyReportDto recc in records){
                foreach(CardholderActivityDetails detail in recc.CardholderActivities){
                    // Formats with AuDateTimeFormat under the en-AU culture; reading Value
                    // requires every activity to have DateTimeEntered set, otherwise
                    // InvalidOperationException is thrown.
                    detail.DateTimeEnteredText = detail.DateTimeEntered.Value.ToString(AuDateTimeFormat, new CultureInfo("en-AU"));
                }
            }
            
            await Run(parameters, reportType, GetResourcePath("RegionOccupancySubReport.dlex"), records, extraInfo);
        }



        
    }
}
