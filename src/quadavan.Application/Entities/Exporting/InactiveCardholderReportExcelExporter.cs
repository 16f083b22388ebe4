/*
 * Builds the inactive cardholder spreadsheet, one row per record holding the cardholder name, days
 * inactive and expired status. It first maps the session user's region ids to a single region and
 * raises a reports-viewed event. It then passes the rows and the fixed file name to the base
 * exporter.
 */
using Abp.Runtime.Session;
using Abp.Timing.Timezone;
using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.DataExporting.Excel.MiniExcel;
using quadavan.Dto;
using quadavan.Entities.Dtos;
using quadavan.Services;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Shared;
using quadavan.Storage;

namespace quadavan.Entities.Exporting
{
    public class InactiveCardholderReportExcelExporter : MiniExcelExcelExporterBase, IInactiveCardholderReportExcelExporter
    {
        private readonly ITimeZoneConverter _timeZoneConverter;
        private readonly IAbpSession _abpSession;
        private readonly IWmsRegionsAppService _regionsAppService;


        public InactiveCardholderReportExcelExporter(
            ITimeZoneConverter timeZoneConverter,
            IAbpSession abpSession,
            IWmsRegionsAppService regionsAppService,
            ITempFileCacheManager tempFileCacheManager) : base(tempFileCacheManager)
        {
            _timeZoneConverter = timeZoneConverter;
            _abpSession = abpSession;
            _regionsAppService = regionsAppService;
        }

        public async Task<FileDto> ExportToFile(List<InactiveCardholder> records)
        {
            // nameof yields the member name as a compile-time constant, the same text the
            // interpolated enum form gives in the other exporters, so the localization key is the
            // same.
            var ReportName = L(nameof(ReportType.InactiveCardholderReport));

            string fileName = "InactiveCardholderReport.xlsx";

            var regionIds = await _regionsAppService.GetRegionIdsByOperatorAsync(_abpSession.UserId!.Value);
            var regionId = await _regionsAppService.GetInternalGeneratedRegionAsync(regionIds);
            // The event is raised before mapping, so it is logged even when records is empty; a
            // null list would throw only after this point.
            await EventServiceClient.RaiseOperatorEventAsync(
                EventCode.ReportsViewed,
                _abpSession.UserId!.Value,
                ReportName + " " + fileName,
                regionId);

            var mapData = new List<Dictionary<string, object>>();
            foreach (var item in records)
            {
                mapData.Add(new Dictionary<string, object>
                {
                    { L("CardholderName"), item.CardholderName },
                    { L("DaysInactive"), item.DaysInactive },
                    { L("Expired"), item.Expired }
                });
            }

            return await CreateExcelPackageAsync(fileName, mapData);
        }
    }
}
