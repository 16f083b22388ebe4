/*
 * Turns MELLALIO summary records into an Excel file and returns it as a FileDto. Before rows are
 * built, the session user's region ids are reduced to one region through the regions service. A
 * UserReportDownloaded event with that region and the report and file names is then awaited, so a
 * failure there prevents the file. The rows are then passed to CreateExcelPackageAsync.
 */
using System.Collections.Generic;
using quadavan.Entities.Dtos;
using Abp.Timing.Timezone;
using Abp.Runtime.Session;

using System.Threading.Tasks;
using quadavan.DataExporting.Excel.MiniExcel;
using quadavan.Dto;
using quadavan.Storage;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Shared;
using Newtonsoft.Json;


namespace quadavan.Entities.Exporting
{
	/// <summary>
	/// Writes one row per summary record: controller, MELLALIO, and the alarm, door and floor group
	/// names.
	/// </summary>
	public class MellalioSummaryReportExcelExporter : MiniExcelExcelExporterBase, IMellalioSummaryReportExcelExporter
	{
		private readonly ITimeZoneConverter _timeZoneConverter;
		private readonly IAbpSession _abpSession;
        private readonly IWmsRegionsAppService _regionsAppService;

        public MellalioSummaryReportExcelExporter(
			ITimeZoneConverter timeZoneConverter, IAbpSession abpSession, IWmsRegionsAppService regionsAppService, ITempFileCacheManager tempFileCacheManager) :
			base(tempFileCacheManager)
		{
			_timeZoneConverter = timeZoneConverter;
			_abpSession = abpSession;
            _regionsAppService = regionsAppService;

        }

        public async Task<FileDto> ExportToFile(List<MELLALIOSummary> records)
        {
            var reportName = L(ReportType.MellalioSummary.ToString());
            var fileName = "MellalioSummaryReport.xlsx";
            // UserId.Value throws InvalidOperationException when the session has no user.
            var regionsForOperator = await _regionsAppService.GetRegionIdsByOperatorAsync(_abpSession.UserId.Value);
            var region = await _regionsAppService.GetInternalGeneratedRegionAsync(regionsForOperator);

            await EventServiceClient.RaiseOperatorEventAsync(EventCode.UserReportDownloaded, _abpSession.UserId.Value, reportName + " " + fileName, region);

            var result = new List<Dictionary<string, object>>();

            // Records map one to one to rows, so an empty list yields no data rows.
            foreach (var record in records)
            {

                // Indexer initialization overwrites on equal keys, so two headers resolving to the
                // same text would leave a row one column short.
                result.Add(new Dictionary<string, object>
                {
                    [L("ControllerName")] = record.ControllerName,
                    [L("MELLALIO_Name")] = record.MellalioName,
                    [L("AlarmGroupName")] = record.AlarmGroupName,
                    [L("DoorGroupName")] = record.DoorGroupName,
                    [L("FloorGroupName")] = record.FloorGroupName,
                });
            }

            var dt = await CreateExcelPackageAsync(fileName, result);

            return dt;
        }
    }
}
