/*
 * Turns a list of asset report records into an Excel file with one row per record and eleven
 * columns. It first resolves the session user's region ids to a single region through the regions
 * service. It then raises a UserReportDownloaded event naming the report and file. Finally it
 * builds the rows and passes them to CreateExcelPackageAsync.
 */
using quadavan.Dto;
using System.Collections.Generic;
using System.Threading.Tasks;
using Abp.Timing.Timezone;
using Abp.Runtime.Session;
using Newtonsoft.Json;
using quadavan.DataExporting.Excel.MiniExcel;
using quadavan.Entities.Dtos;
using quadavan.Storage;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Exporting
{
	public class AssetReportExcelExporter : MiniExcelExcelExporterBase, IAssetReportExcelExporter
	{
		private readonly ITimeZoneConverter _timeZoneConverter;
		private readonly IAbpSession _abpSession;
        private readonly IWmsRegionsAppService _regionsAppService;

        public AssetReportExcelExporter(
			ITimeZoneConverter timeZoneConverter, IAbpSession abpSession, IWmsRegionsAppService regionsAppService, ITempFileCacheManager tempFileCacheManager) :
			base(tempFileCacheManager)
		{
			_timeZoneConverter = timeZoneConverter;
			_abpSession = abpSession;
            _regionsAppService = regionsAppService;

        }

        public async Task<FileDto> ExportToFile(List<AssetReportDto> records)
        {
            var reportName = L(ReportType.Asset.ToString());
            var fileName = "AssetReport.xlsx";
            // UserId.Value throws when the session has no user, so this method needs a signed-in
            // caller.
            var regionsForOperator = await _regionsAppService.GetRegionIdsByOperatorAsync(_abpSession.UserId.Value);
            var region = await _regionsAppService.GetInternalGeneratedRegionAsync(regionsForOperator);

            // The event is awaited before any row exists. A failure here stops the export, and a
            // failure after it leaves the event already raised.
            await EventServiceClient.RaiseOperatorEventAsync(EventCode.UserReportDownloaded, _abpSession.UserId.Value, reportName + " " + fileName, region);

            var result = new List<Dictionary<string, object>>();
            foreach (var record in records)
            {
                // Column headers are the strings L returns. The initializer uses Add, so two
                // headers resolving to the same text would throw ArgumentException. An empty list
                // reaches CreateExcelPackageAsync with no rows.
                result.Add(new Dictionary<string, object>
                {
                    { L("DeviceNumber"), record.Address },
                    { L("DeviceName"), record.Name },
                    { L("DeviceType"), record.TypeText },
                    { L("ControllerName"), record.ControllerName },
                    { L("AssetType"), record.AssetType },
                    { L("LastServiced"), record.LastServicedDate },
                    { L("NextServiceDue"), record.NextServiceDueDate },
                    { L("Manufacturer"), record.Manufacturer },
                    { L("ModelPartNumber"), record.ModelPartNumber },
                    { L("Description"), record.Description },
                    { L("InstalledBy"), record.InstalledBy },
                });
            }
            var dt = await CreateExcelPackageAsync(fileName, result);

            return dt;
        }
    }
}
