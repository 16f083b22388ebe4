/*
 * Builds an Excel file listing each cardholder on each device of each controller as its own row,
 * after raising a ReportsViewed operator event. The event uses the region
 * GetInternalGeneratedRegionAsync returns for the session user's region ids. Rows are gathered in
 * controller, device, cardholder order and passed to CreateExcelPackageAsync, whose result is
 * returned directly.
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
    public class CardholderDeviceAccessReportExcelExporter : MiniExcelExcelExporterBase, ICardholderDeviceAccessReportExcelExporter
    {
        private readonly ITimeZoneConverter _timeZoneConverter;
        private readonly IAbpSession _abpSession;
        private readonly IWmsRegionsAppService _regionsAppService;


        public CardholderDeviceAccessReportExcelExporter(
            ITimeZoneConverter timeZoneConverter,
            IAbpSession abpSession,
            IWmsRegionsAppService regionsAppService,
            ITempFileCacheManager tempFileCacheManager) : base(tempFileCacheManager)
        {
            _timeZoneConverter = timeZoneConverter;
            _abpSession = abpSession;
            _regionsAppService = regionsAppService;
        }

        public async Task<FileDto> ExportToFile(List<CardholderDeviceAccess> records)
        {
            // nameof gives the fixed string CardholderDeviceAccessReport, which L then looks up.
            var ReportName = L(nameof(ReportType.CardholderDeviceAccessReport));

            string fileName = "CardholderDeviceAccessReport.xlsx";

            // The ! only mutes the nullable warning; Value still throws when no user is signed in.
            var regionIds = await _regionsAppService.GetRegionIdsByOperatorAsync(_abpSession.UserId!.Value);
            var regionId = await _regionsAppService.GetInternalGeneratedRegionAsync(regionIds);
            await EventServiceClient.RaiseOperatorEventAsync(
                EventCode.ReportsViewed,
                _abpSession.UserId!.Value,
                ReportName + " " + fileName,
                regionId);

            var mapData = new List<Dictionary<string, object>>();
            foreach (var item in records)
            {
                // Empty device or cardholder lists add no rows. One controller with devices
                // holding 0 and 4 cardholders gives 4 rows, all carrying that controller's name.
                foreach (var details in item.DeviceCardholders)
                {
                    foreach (var card in details.Cardholders)
                    {
                        // Add-style initializers throw ArgumentException if two header texts from
                        // L are equal.
                        mapData.Add(new Dictionary<string, object>
                        {
                            { L("Controller"), item.ControllerName },
                            { L("Device"), details.DeviceName },
                            { L("CardHolder"), card.CardholderName },
                            { L("MELLALIO_Name"), card.MellalioName },
                            { L("Timezone"), card.TimezoneName },
                        });
                    }
                }
            }

            return await CreateExcelPackageAsync(fileName, mapData);
        }
    }
}
