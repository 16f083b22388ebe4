/*
 * Writes a spreadsheet of cardholders per UAG, one row for each cardholder name under each UAG,
 * after logging a reports-viewed operator event. The event's region comes from two chained region
 * lookups keyed by the session user id. The finished rows go, with a fixed file name, to the base
 * exporter's CreateExcelPackageAsync.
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
    public class CardholderInUagReportExcelExporter : MiniExcelExcelExporterBase, ICardholderInUagReportExcelExporter
    {
        private readonly ITimeZoneConverter _timeZoneConverter;
        private readonly IAbpSession _abpSession;
        private readonly IWmsRegionsAppService _regionsAppService;


        public CardholderInUagReportExcelExporter(
            ITimeZoneConverter timeZoneConverter,
            IAbpSession abpSession,
            IWmsRegionsAppService regionsAppService,
            ITempFileCacheManager tempFileCacheManager) : base(tempFileCacheManager)
        {
            _timeZoneConverter = timeZoneConverter;
            _abpSession = abpSession;
            _regionsAppService = regionsAppService;
        }

        public async Task<FileDto> ExportToFile(List<CardholdersInUag> records)
        {
            var ReportName = L($"{ReportType.CardholdersInUag}");

            string fileName = "CardholdersInUagReport.xlsx";

            // Both lookups must finish before the event is raised, since the event needs the
            // region that the second lookup returns.
            var regionIds = await _regionsAppService.GetRegionIdsByOperatorAsync(_abpSession.UserId!.Value);
            var regionId = await _regionsAppService.GetInternalGeneratedRegionAsync(regionIds);
            await EventServiceClient.RaiseOperatorEventAsync(
                EventCode.ReportsViewed,
                _abpSession.UserId!.Value,
                ReportName + " " + fileName,
                regionId);

            var mapData = new List<Dictionary<string, object>>();
            // A UAG whose CardholderNames list is empty contributes no row. One with four names
            // contributes four rows sharing the same UAG_Name cell.
            foreach (var item in records)
            {
                foreach (var details in item.CardholderNames)
                {
                    mapData.Add(new Dictionary<string, object>
                    {
                        { L("UAG_Name"), item.UagName },
                        { L("CardHolders"), details.CardholderName },
                    });
                }
            }

            return await CreateExcelPackageAsync(fileName, mapData);
        }
    }
}
