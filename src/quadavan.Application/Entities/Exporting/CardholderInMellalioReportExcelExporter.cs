/*
 * Produces the cardholders-in-MELLALIO spreadsheet by walking controllers, their MELLALIO entries
 * and each entry's cardholders, emitting one three-column row per cardholder. Before building rows
 * it resolves a region from the logged-in operator's region ids and raises a reports-viewed event,
 * so the event is logged however many rows follow. Unlike the sibling exporters, it takes no time
 * zone converter.
 */
using Abp.Runtime.Session;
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
    /// Lists cardholders per MELLALIO per controller, one row per cardholder.
    /// </summary>
    public class CardholderInMellalioReportExcelExporter : MiniExcelExcelExporterBase, ICardholderInMellalioReportExcelExporter
    {
        private readonly IAbpSession _abpSession;
        private readonly IWmsRegionsAppService _regionsAppService;


        public CardholderInMellalioReportExcelExporter(
            IAbpSession abpSession,
            IWmsRegionsAppService regionsAppService,
            ITempFileCacheManager tempFileCacheManager) : base(tempFileCacheManager)
        {
            _abpSession = abpSession;
            _regionsAppService = regionsAppService;
        }

        public async Task<FileDto> ExportToFile(List<CardholdersInMellalio> records)
        {
            // The enum member's name serves as the localization key, and the localized result
            // prefixes the event text.
            var ReportName = L($"{ReportType.ViewAllCardholdersGrantedAccessToMELLALIO}");

            string fileName = "CardholderInMellalioReport.xlsx";

            // Requires a user id on the session; Value on a missing id throws before any event is
            // raised.
            var regionIds = await _regionsAppService.GetRegionIdsByOperatorAsync(_abpSession.UserId!.Value);
            var regionId = await _regionsAppService.GetInternalGeneratedRegionAsync(regionIds);
            await EventServiceClient.RaiseOperatorEventAsync(
                EventCode.ReportsViewed,
                _abpSession.UserId!.Value,
                ReportName + " " + fileName,
                regionId);

            var mapData = new List<Dictionary<string, object>>();
            // A controller whose MellalioCardholders list is empty adds no row either. For
            // example, a controller whose MELLALIOs hold 2 and 0 cardholders produces 2 rows.
            foreach (var item in records)
            {
                foreach (var details in item.MellalioCardholders)
                {
                    // Controller and MELLALIO names repeat on every cardholder row. A MELLALIO with no
                    // cardholders produces no row, so it does not appear at all.
                    foreach (var card in details.Cardholders)
                    {
                        mapData.Add(new Dictionary<string, object>
                        {
                            { L("Controller"), item.ControllerName },
                            { L("Mellalio"), details.MellalioName },
                            { L("CardHolder"), card.CardholderName },
                        });
                    }
                }
            }

            // The base class receives the fixed file name and the flattened rows and returns the
            // file DTO.
            return await CreateExcelPackageAsync(fileName, mapData);
        }
    }
}
