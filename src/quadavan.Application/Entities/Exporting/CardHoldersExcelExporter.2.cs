/*
 * Exports cardholders to an Excel file with three columns (last name, first name and employee id),
 * one row per cardholder. It first resolves the session user's region ids to one region. It then
 * raises a UserReportDownloaded event with that region and the report and file names. Finally it
 * builds the rows and returns the FileDto that CreateExcelPackageAsync produces.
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
	public class CardHoldersExcelExporter : MiniExcelExcelExporterBase, ICardHoldersExcelExporter
	{
		private readonly ITimeZoneConverter _timeZoneConverter;
		private readonly IAbpSession _abpSession;
        private readonly IWmsRegionsAppService _regionsAppService;

        public CardHoldersExcelExporter(
			ITimeZoneConverter timeZoneConverter, IAbpSession abpSession, IWmsRegionsAppService regionsAppService, ITempFileCacheManager tempFileCacheManager) :
			base(tempFileCacheManager)
		{
			_timeZoneConverter = timeZoneConverter;
			_abpSession = abpSession;
            _regionsAppService = regionsAppService;

        }

        public async Task<FileDto> ExportToFile(List<CardHolderForViewDto> cardHolders)
        {
            var reportName = L(ReportType.CardHolders.ToString());
            var fileName = "CardHolders.xlsx";
            // UserId.Value throws when no user is signed in, so the export fails before any event
            // or file is produced.
            var regionsForOperator = await _regionsAppService.GetRegionIdsByOperatorAsync(_abpSession.UserId.Value);
            var region = await _regionsAppService.GetInternalGeneratedRegionAsync(regionsForOperator);

            await EventServiceClient.RaiseOperatorEventAsync(EventCode.UserReportDownloaded, _abpSession.UserId.Value, reportName + " " + fileName, region);

            var result = new List<Dictionary<string, object>>();

            foreach (var cardHolder in cardHolders)
            {
                
                // Indexer initializers overwrite on equal keys, so matching L texts would merge
                // two columns into one.
                result.Add(new Dictionary<string, object>
                {
                    [L("LastName")] = cardHolder.LastName,
                    [L("FirstName")] = cardHolder.FirstName,
                    [L("EmployeeId")] = cardHolder.EmployeeId,
                });
            }

            var dt = await CreateExcelPackageAsync(fileName, result);

            return dt;
        }
    }
}
