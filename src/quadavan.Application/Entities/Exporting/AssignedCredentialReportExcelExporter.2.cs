/*
 * Exports credential records to an Excel file with one row per credential and six columns; the
 * last column holds ExtraInfo under the AssignedCardholder header. The session user's region ids
 * are resolved to one region, and a UserReportDownloaded event is raised with the report and file
 * name. Only then are rows built and passed to CreateExcelPackageAsync.
 */
using quadavan.Dto;
using System.Collections.Generic;
using System.Threading.Tasks;
using Abp.Timing.Timezone;
using Abp.Runtime.Session;
using quadavan.DataExporting.Excel.MiniExcel;
using quadavan.Entities.Dtos;
using quadavan.Storage;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Shared;
using Newtonsoft.Json;

namespace quadavan.Entities.Exporting
{
	public class AssignedCredentialReportExcelExporter : MiniExcelExcelExporterBase, IAssignedCredentialReportExcelExporter
	{
		private readonly ITimeZoneConverter _timeZoneConverter;
		private readonly IAbpSession _abpSession;
        private readonly IWmsRegionsAppService _regionsAppService;

        public AssignedCredentialReportExcelExporter(
			ITimeZoneConverter timeZoneConverter, IAbpSession abpSession, IWmsRegionsAppService regionsAppService, ITempFileCacheManager tempFileCacheManager) :
			base(tempFileCacheManager)
		{
			_timeZoneConverter = timeZoneConverter;
			_abpSession = abpSession;
            _regionsAppService = regionsAppService;

        }

        public async Task<FileDto> ExportToFile(List<CredentialForViewDto> records)
        {
            var reportName = L(ReportType.AssignedCredential.ToString());
            var fileName = "AssignedCredentialReport.xlsx";
            // Needs a signed-in user, because UserId.Value throws when the session has none.
            var regionsForOperator = await _regionsAppService.GetRegionIdsByOperatorAsync(_abpSession.UserId.Value);
            var region = await _regionsAppService.GetInternalGeneratedRegionAsync(regionsForOperator);

            await EventServiceClient.RaiseOperatorEventAsync(EventCode.UserReportDownloaded, _abpSession.UserId.Value, reportName + " " + fileName, region);

            var result = new List<Dictionary<string, object>>();

            foreach (var record in records)
            {

                // Indexer initialization assigns rather than adds. If two L lookups returned the
                // same text, the later value would replace the earlier one instead of throwing,
                // leaving that row one column short.
                result.Add(new Dictionary<string, object>
                {
                    [L("CredentialName")] = record.Name,
                    [L("CredentialFormat")] = record.TechnologyText,
                    [L("CrdentialSiteCode")] = record.SiteCode,
                    [L("CredentialCardNumber")] = record.CardNo,
                    [L("CredentialStatus")] = record.Status,
                    [L("AssignedCardholder")] = record.ExtraInfo,
                });
            }

            // The FileDto from the base class is returned unchanged.
            var dt = await CreateExcelPackageAsync(fileName, result);

            return dt;
        }
    }
}
