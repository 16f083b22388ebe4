/*
 * Exports site view DTOs to Sites.xlsx, one row per site, with localized Name, Location and
 * Contact columns. First it looks up the current session user's region ids, and
 * GetInternalGeneratedRegionAsync reduces them to one region id. That id is used to raise a
 * manual-report operator event. Only after that awaited call are the rows built and passed to
 * CreateExcelPackageAsync.
 */
using Abp.Timing.Timezone;
using quadavan.DataExporting.Excel.MiniExcel;
using quadavan.Dto;
using quadavan.Entities.Dtos;
using Abp.Runtime.Session;
using quadavan.Storage;
using System.Collections.Generic;
using System.Threading.Tasks;
using System;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Exporting
{
    public class SitesExcelExporter : MiniExcelExcelExporterBase, ISitesExcelExporter
    {
        private readonly ITimeZoneConverter _timeZoneConverter;
        private readonly IAbpSession _abpSession;
        private readonly IWmsRegionsAppService _regionsAppService;
        public SitesExcelExporter(
            ITimeZoneConverter timeZoneConverter,
            IAbpSession abpSession, IWmsRegionsAppService regionsAppService,
            ITempFileCacheManager tempFileCacheManager) :
        base(tempFileCacheManager)
        {
            _timeZoneConverter = timeZoneConverter;
            _abpSession = abpSession;
            _regionsAppService = regionsAppService;
        }
        public async Task<FileDto> ExportToFile(List<GetSiteForViewDto> sites)
        {
            string reportName = L(ReportType.Sites.ToString());
            var fileName = "Sites.xlsx";
            // _abpSession.UserId.Value throws InvalidOperationException when no user is logged in,
            // so the export cannot run without a session user.
            var regionIds = await _regionsAppService.GetRegionIdsByOperatorAsync(_abpSession.UserId.Value);
            var primaryRegionId = await _regionsAppService.GetInternalGeneratedRegionAsync(regionIds);

            await EventServiceClient.RaiseOperatorEventAsync(EventCode.OPERATOR_GENERATED_REPORT_MANUALLY, (long)_abpSession.UserId, reportName + " " + fileName, primaryRegionId);

            List<Dictionary<string, object>> models = new List<Dictionary<string, object>>();
            // Each site maps to one row in input order. An empty list still produces a file, after
            // the event has been raised.
            foreach (var item in sites)
            {
                models.Add(new Dictionary<string, object>
                {
                    { L("Name"), item.Name },
                    { L("Location"), item.Location },
                    { L("Contact"), item.Contact }
                });
            }
            return await CreateExcelPackageAsync(fileName, models);
        }
    }
}
