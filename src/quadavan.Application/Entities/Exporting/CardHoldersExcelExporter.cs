/*
 * Builds a cardholder spreadsheet from view DTOs. It first looks up the current operator's regions
 * and raises a reports-viewed operator event tagged with one region. It then maps each DTO to a
 * row dictionary of localized header to value and hands the rows, with a fixed file name, to the
 * base class, which produces the returned file. The session must hold a user id, because both
 * calls read UserId!.Value.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Abp.Runtime.Session;
using Abp.Timing.Timezone;
using quadavan.DataExporting.Excel.MiniExcel;
using quadavan.Dto;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Shared;
using quadavan.Storage;

namespace quadavan.Entities.Exporting
{
    public class CardHoldersExcelExporter : MiniExcelExcelExporterBase, ICardHoldersExcelExporter
    {
        private readonly ITimeZoneConverter _timeZoneConverter;
        private readonly IAbpSession _abpSession;
        private readonly IWmsRegionsAppService _regionsAppService;


        public CardHoldersExcelExporter(
            ITimeZoneConverter timeZoneConverter,
            IAbpSession abpSession,
            IWmsRegionsAppService regionsAppService,
            ITempFileCacheManager tempFileCacheManager) : base(tempFileCacheManager)
        {
            _timeZoneConverter = timeZoneConverter;
            _abpSession = abpSession;
            _regionsAppService = regionsAppService;
        }

        public async Task<FileDto> ExportToFile(List<CardHolderForViewDto> cardHolders)
        {
            // Interpolating the enum member yields its name, so the localization key is the member
            // name itself.
            var ReportName = L($"{ReportType.CardholderReport}");

            string fileName = "CardHolders.xlsx";

            // The event's region is derived from this operator's region id list, so these two
            // awaits must run in this order.
            var regionIds = await _regionsAppService.GetRegionIdsByOperatorAsync(_abpSession.UserId!.Value);
            var regionId = await _regionsAppService.GetInternalGeneratedRegionAsync(regionIds);
            // The event is raised before any rows are built, so it is recorded even for an empty
            // list or when the export later fails.
            await EventServiceClient.RaiseOperatorEventAsync(
                EventCode.ReportsViewed,
                _abpSession.UserId!.Value,
                ReportName + " " + fileName,
                regionId);

            var mapData = new List<Dictionary<string, object>>();
            foreach (var item in cardHolders)
            {
                // Keys are localized header texts; if two of them localize to the same text, the
                // initializer's Add throws.
                mapData.Add(new Dictionary<string, object>
                {
                    { L("LastName"), item.LastName },
                    { L("FirstName"), item.FirstName },
                    { L("EmployeeId"), item.EmployeeId },
                });
            }
            return await CreateExcelPackageAsync(fileName, mapData);
        }
    }
}
