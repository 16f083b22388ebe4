/*
 * Exports UAG membership to a two-column Excel file, writing the UAG_Name value beside each of its
 * cardholder names, one per row. The session user's region ids are resolved to one region, and a
 * UserReportDownloaded event is raised with it before rows are built. The rows then go to
 * CreateExcelPackageAsync, whose FileDto is returned.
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
    public class CardholderInUagReportExcelExporter : MiniExcelExcelExporterBase, ICardholderInUagReportExcelExporter
	{
		private readonly ITimeZoneConverter _timeZoneConverter;
		private readonly IAbpSession _abpSession;
        private readonly IWmsRegionsAppService _regionsAppService;

        public CardholderInUagReportExcelExporter(
			ITimeZoneConverter timeZoneConverter, IAbpSession abpSession, IWmsRegionsAppService regionsAppService, ITempFileCacheManager tempFileCacheManager) :
			base(tempFileCacheManager)
		{
			_timeZoneConverter = timeZoneConverter;
			_abpSession = abpSession;
            _regionsAppService = regionsAppService;

        }

        public async Task<FileDto> ExportToFile(List<CardholdersInUag> records)
        {
            var reportName = L(ReportType.CardholdersInUag.ToString());
            var fileName = "CardholdersInUagReport.xlsx";
            // UserId.Value throws when no user is signed in.
            var regionsForOperator = await _regionsAppService.GetRegionIdsByOperatorAsync(_abpSession.UserId.Value);
            var region = await _regionsAppService.GetInternalGeneratedRegionAsync(regionsForOperator);

            await EventServiceClient.RaiseOperatorEventAsync(EventCode.UserReportDownloaded, _abpSession.UserId.Value, reportName + " " + fileName, region);

            var result = new List<Dictionary<string, object>>();

            foreach (var record in records)
            {
                // Each entry of CardholderNames becomes a row. A UAG with 3 names gives 3 rows,
                // and one with none gives no row and so does not appear.
                foreach (var cardholderName in record.CardholderNames)
                {
                    // Indexer initialization overwrites on equal keys, so matching header texts
                    // would leave only one column.
                    result.Add(new Dictionary<string, object>
                    {
                        [L("UAG_Name")] = record.UagName,
                        [L("CardHolders")] = cardholderName.CardholderName,
                    });
                }
            }

            var dt = await CreateExcelPackageAsync(fileName, result);

            return dt;
        }
    }
}
