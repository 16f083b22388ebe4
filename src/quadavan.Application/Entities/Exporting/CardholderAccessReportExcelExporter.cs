/*
 * Exports cardholder access records to an xlsx file, flattening each record's detail list into
 * rows. It resolves the operator's region from the session user and raises a reports-viewed event
 * naming the report and file. It then builds one row per detail, putting the record's cardholder
 * and UAG name beside the detail's controller, MELLALIO_Name and user number fields, and passes
 * the rows to the base class to create the file.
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
    public class CardholderAccessReportExcelExporter : MiniExcelExcelExporterBase, ICardholderAccessReportExcelExporter
    {
        private readonly ITimeZoneConverter _timeZoneConverter;
        private readonly IAbpSession _abpSession;
        private readonly IWmsRegionsAppService _regionsAppService;

        public CardholderAccessReportExcelExporter(
            ITimeZoneConverter timeZoneConverter,
            IAbpSession abpSession,
            IWmsRegionsAppService regionsAppService,
            ITempFileCacheManager tempFileCacheManager) : base(tempFileCacheManager)
        {
            _timeZoneConverter = timeZoneConverter;
            _abpSession = abpSession;
            _regionsAppService = regionsAppService;
        }

        public async Task<FileDto> ExportToFile(List<CardholderAccess> records)
        {
            var ReportName = L($"{ReportType.CardholderAccess}");

            string fileName = "CardholderAccessReport.xlsx";

            // UserId!.Value throws when the session has no user, so export needs a logged-in
            // caller; the region id list from this call feeds the next lookup.
            var regionIds = await _regionsAppService.GetRegionIdsByOperatorAsync(_abpSession.UserId!.Value);
            var regionId = await _regionsAppService.GetInternalGeneratedRegionAsync(regionIds);
            // The event text is the localized report name, a space, then the file name, for
            // example "<name> CardholderAccessReport.xlsx".
            await EventServiceClient.RaiseOperatorEventAsync(
                EventCode.ReportsViewed,
                _abpSession.UserId!.Value,
                ReportName + " " + fileName,
                regionId);

            var mapData = new List<Dictionary<string, object>>();
            // Rows are per detail, not per record. A record with three details yields three rows
            // repeating its cardholder and UAG name, and a record with an empty detail list yields
            // none.
            foreach (var item in records)
            {
                foreach (var details in item.CardholderDetails)
                {
                    mapData.Add(new Dictionary<string, object>
                    {
                        { L("CardHolder"), item.CardholderName },
                        { L("UAG_Name"), item.UagName },
                        { L("ControllerName"), details.ControllerName },
                        { L("MELLALIO_Name"), details.MellalioName },
                        { L("UserNumber"), details.UserNumbers }
                    });
                }
            }

            return await CreateExcelPackageAsync(fileName, mapData);
        }
    }
}
