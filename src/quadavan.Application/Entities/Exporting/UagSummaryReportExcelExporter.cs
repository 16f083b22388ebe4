/*
 * Builds UagSummaryReport.xlsx from UAGSummary records, one row per record, with localized columns
 * for UagName, ControllerName and AssignedMellalioName. It follows the same sequence as the other
 * exporters. It resolves a region id from the current user's regions and raises the manual-report
 * operator event with the localized report name and file name. Then it builds the rows and returns
 * the FileDto from CreateExcelPackageAsync.
 */
using System.Collections.Generic;
using quadavan.Entities.Dtos;
using quadavan.DataExporting.Excel.MiniExcel;
using quadavan.Dto;
using System.Threading.Tasks;
using Abp.Timing.Timezone;
using quadavan.Storage;
using Abp.Runtime.Session;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Exporting
{
    public class UagSummaryReportExcelExporter : MiniExcelExcelExporterBase, IUagSummaryReportExcelExporter
    {
        private readonly ITimeZoneConverter _timeZoneConverter;
        private readonly IAbpSession _abpSession;
        private readonly IWmsRegionsAppService _regionsAppService;
        public UagSummaryReportExcelExporter(
            ITimeZoneConverter timeZoneConverter,
            IAbpSession abpSession, IWmsRegionsAppService regionsAppService,
            ITempFileCacheManager tempFileCacheManager) :
        base(tempFileCacheManager)
        {
            _timeZoneConverter = timeZoneConverter;
            _abpSession = abpSession;
            _regionsAppService = regionsAppService;
        }
        public async Task<FileDto> ExportToFile(List<UAGSummary> records)
        {
            string reportName = L(ReportType.UAGSummaryReport.ToString());
            var fileName = "UagSummaryReport.xlsx";
            // A session user is required: .Value on an empty UserId throws before anything is
            // exported.
            var regionIds = await _regionsAppService.GetRegionIdsByOperatorAsync(_abpSession.UserId.Value);
            var primaryRegionId = await _regionsAppService.GetInternalGeneratedRegionAsync(regionIds);

            // The description is reportName, a space, then the file name. The same UserId is cast
            // to long, and that cast would also throw if UserId were empty.
            await EventServiceClient.RaiseOperatorEventAsync(EventCode.OPERATOR_GENERATED_REPORT_MANUALLY, (long)_abpSession.UserId, reportName + " " + fileName, primaryRegionId);

            List<Dictionary<string, object>> models = new List<Dictionary<string, object>>();
            // Records map one to one onto rows in input order, so an empty list yields a workbook
            // with only the event having been raised.
            foreach (var item in records)
            {
                models.Add(new Dictionary<string, object>
                {
                    { L("UAG_Name"), item.UagName },
                    { L("ControllerName"), item.ControllerName },
                    { L("AssignedMellalioName"), item.AssignedMellalioName }
                });
            }
            return await CreateExcelPackageAsync(fileName, models);
        }
    }
}
