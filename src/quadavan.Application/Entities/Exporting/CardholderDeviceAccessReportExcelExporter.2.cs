/*
 * Flattens controller records into an Excel file with one row per cardholder on each device,
 * repeating the controller and device names on every row. It resolves the session user's region
 * ids to one region and raises a UserReportDownloaded event with the report and file names. It
 * then walks controllers, their devices and those devices' cardholders in order before calling
 * CreateExcelPackageAsync.
 */
using System;
using System.Collections.Generic;
using quadavan.Services;

using System.Threading.Tasks;
using Abp.Timing.Timezone;
using Abp.Runtime.Session;



using Newtonsoft.Json;
using quadavan.DataExporting.Excel.MiniExcel;
using quadavan.Entities.Dtos;
using quadavan.Dto;
using quadavan.Storage;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Exporting
{
    public class CardholderDeviceAccessReportExcelExporter : MiniExcelExcelExporterBase, ICardholderDeviceAccessReportExcelExporter
	{
		private readonly ITimeZoneConverter _timeZoneConverter;
		private readonly IAbpSession _abpSession;
        private readonly IWmsRegionsAppService _regionsAppService;

        public CardholderDeviceAccessReportExcelExporter(
			ITimeZoneConverter timeZoneConverter, IAbpSession abpSession, IWmsRegionsAppService regionsAppService, ITempFileCacheManager tempFileCacheManager) :
			base(tempFileCacheManager)
		{
			_timeZoneConverter = timeZoneConverter;
			_abpSession = abpSession;
            _regionsAppService = regionsAppService;

        }

        public async Task<FileDto> ExportToFile(List<CardholderDeviceAccess> records)
        {
            var reportName = L(ReportType.CardholderDeviceAccess.ToString());
            var fileName = "CardholderDeviceAccessReport.xlsx";
            // UserId.Value throws InvalidOperationException when the session has no user.
            var regionsForOperator = await _regionsAppService.GetRegionIdsByOperatorAsync(_abpSession.UserId.Value);
            var region = await _regionsAppService.GetInternalGeneratedRegionAsync(regionsForOperator);

            // Raised before the rows are built, so a later failure leaves the event recorded.
            await EventServiceClient.RaiseOperatorEventAsync(EventCode.UserReportDownloaded, _abpSession.UserId.Value, reportName + " " + fileName, region);

            var result = new List<Dictionary<string, object>>();

            foreach (var record in records)
            {
                // A controller with two devices holding 2 and 3 cardholders yields 5 rows. A
                // device with no cardholders, or a controller with no devices, adds none.
                foreach (var deviceCardholders in record.DeviceCardholders)
                {
                    foreach (var cardholder in deviceCardholders.Cardholders)
                    {
                        // Indexer initialization means equal L texts overwrite rather than throw,
                        // so a clash would silently drop a column.
                        result.Add(new Dictionary<string, object>
                        {
                            [L("Controller")] = record.ControllerName,
                            [L("Device")] = deviceCardholders.DeviceName,
                            [L("CardHolder")] = cardholder.CardholderName,
                            [L("MELLALIO_Name")] = cardholder.MellalioName,
                            [L("Timezone")] = cardholder.TimezoneName,
                        });
                    }
                }
            }
            var dt = await CreateExcelPackageAsync(fileName, result);

            return dt;
        }
    }
}
