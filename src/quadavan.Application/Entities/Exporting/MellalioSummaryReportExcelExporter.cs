/*
 * Exports MELLALIO summary records to MellalioSummaryReport.xlsx. It resolves the logged-in
 * operator's region ids, reduces them to one region and raises a reports-viewed event with the
 * localized report name and file name. It then maps each record straight to one row, with no
 * nesting, and hands the rows to the base class to build the file.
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
    /// <summary>
    /// Exports MELLALIO summaries, one row per record with five name columns.
    /// </summary>
    public class MellalioSummaryReportExcelExporter : MiniExcelExcelExporterBase, IMellalioSummaryReportExcelExporter
    {
        private readonly ITimeZoneConverter _timeZoneConverter;
        private readonly IAbpSession _abpSession;
        private readonly IWmsRegionsAppService _regionsAppService;

        public MellalioSummaryReportExcelExporter(
            ITimeZoneConverter timeZoneConverter,
            IAbpSession abpSession,
            IWmsRegionsAppService regionsAppService,
            ITempFileCacheManager tempFileCacheManager) : base(tempFileCacheManager)
        {
            _timeZoneConverter = timeZoneConverter;
            _abpSession = abpSession;
            _regionsAppService = regionsAppService;
        }

        public async Task<FileDto> ExportToFile(List<MELLALIOSummary> records)
        {
            var ReportName = L($"{ReportType.MELLALIOSummaryReport}");

            string fileName = "MellalioSummaryReport.xlsx";

            // Needs a session user id; without one, Value throws before the event is raised.
            var regionIds = await _regionsAppService.GetRegionIdsByOperatorAsync(_abpSession.UserId!.Value);
            var regionId = await _regionsAppService.GetInternalGeneratedRegionAsync(regionIds);
            // Because the event comes before row building, it is recorded even when no rows
            // follow.
            await EventServiceClient.RaiseOperatorEventAsync(
                EventCode.ReportsViewed,
                _abpSession.UserId!.Value,
                ReportName + " " + fileName,
                regionId);


            var mapData = new List<Dictionary<string, object>>();
            foreach (var item in records)
            {
                // Header keys are localized; if two of them localize to identical text, Add throws
                // ArgumentException for the duplicate key.
                mapData.Add(new Dictionary<string, object>
                {
                    { L("ControllerName"), item.ControllerName },
                    { L("MELLALIO_Name"), item.MellalioName },
                    { L("AlarmGroupName"), item.AlarmGroupName },
                    { L("DoorGroupName"), item.DoorGroupName },
                    { L("FloorGroupName"), item.FloorGroupName }
                });
            }

            return await CreateExcelPackageAsync(fileName, mapData);
        }
    }
}
