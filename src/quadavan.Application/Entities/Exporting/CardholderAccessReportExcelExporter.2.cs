/*
 * Flattens cardholder access records into an Excel file with one row per access detail, repeating
 * the cardholder and UAG_Name values on each row. Before building rows, it resolves the session
 * user's region ids to one region and raises a UserReportDownloaded event with it. The rows are
 * handed to CreateExcelPackageAsync, and its FileDto is returned.
 */
using System.Collections.Generic;
using quadavan.Services;

using System.Threading.Tasks;
using Abp.Timing.Timezone;
using Abp.Runtime.Session;



using quadavan.DataExporting.Excel.MiniExcel;
using quadavan.Dto;
using quadavan.Storage;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Shared;
using Newtonsoft.Json;

namespace quadavan.Entities.Exporting
{
	public class CardholderAccessReportExcelExporter : MiniExcelExcelExporterBase, ICardholderAccessReportExcelExporter
	{
		private readonly ITimeZoneConverter _timeZoneConverter;
		private readonly IAbpSession _abpSession;
        private readonly IWmsRegionsAppService _regionsAppService;

        public CardholderAccessReportExcelExporter(
			ITimeZoneConverter timeZoneConverter, IAbpSession abpSession, IWmsRegionsAppService regionsAppService, ITempFileCacheManager tempFileCacheManager) :
			base(tempFileCacheManager)
		{
			_timeZoneConverter = timeZoneConverter;
			_abpSession = abpSession;
            _regionsAppService = regionsAppService;

        }

        public async Task<FileDto> ExportToFile(List<CardholderAccess> records)
        {
            var reportName = L(ReportType.CardholderAccess.ToString());
            var fileName = "CardholderAccessReport.xlsx";
            // Requires a signed-in user, since UserId.Value throws on a null id.
            var regionsForOperator = await _regionsAppService.GetRegionIdsByOperatorAsync(_abpSession.UserId.Value);
            var region = await _regionsAppService.GetInternalGeneratedRegionAsync(regionsForOperator);

            // Raised before rows are built, so the event stays recorded even if a later step
            // throws.
            await EventServiceClient.RaiseOperatorEventAsync(EventCode.UserReportDownloaded, _abpSession.UserId.Value, reportName + " " + fileName, region);

            var result = new List<Dictionary<string, object>>();

            foreach (var record in records)
            {
                // Rows come from the details, not the records. Two records with 3 and 0 details
                // give 3 rows, and the second cardholder does not appear at all.
                foreach (var cardholdersDetail in record.CardholderDetails)
                {
                    result.Add(new Dictionary<string, object>
                    {
                        [L("CardHolder")] = record.CardholderName,
                        [L("UAG_Name")] = record.UagName,
                        [L("ControllerName")] = cardholdersDetail.ControllerName,
                        [L("MELLALIO_Name")] = cardholdersDetail.MellalioName,
                        [L("UserNumber")] = cardholdersDetail.UserNumbers,
                    });
                }
            }

            var dt = await CreateExcelPackageAsync(fileName, result);

            return dt;
        }
    }
}
