/*
 * Writes assigned credentials to an Excel file, one six-column row per record, after raising a
 * ReportsViewed operator event. The event carries the region that GetInternalGeneratedRegionAsync
 * derives from the session user's region ids, plus the report and file names. Rows are then built
 * and handed to CreateExcelPackageAsync.
 */
using Abp.Runtime.Session;
using Abp.Timing.Timezone;
using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.DataExporting.Excel.MiniExcel;
using quadavan.Dto;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Shared;
using quadavan.Storage;

namespace quadavan.Entities.Exporting
{
    public class AssignedCredentialReportExcelExporter : MiniExcelExcelExporterBase, IAssignedCredentialReportExcelExporter
    {
        private readonly ITimeZoneConverter _timeZoneConverter;
        private readonly IAbpSession _abpSession;
        private readonly IWmsRegionsAppService _regionsAppService;

        public AssignedCredentialReportExcelExporter(
            ITimeZoneConverter timeZoneConverter,
            IAbpSession abpSession,
            IWmsRegionsAppService regionsAppService,
            ITempFileCacheManager tempFileCacheManager) : base(tempFileCacheManager)
        {
            _timeZoneConverter = timeZoneConverter;
            _abpSession = abpSession;
            _regionsAppService = regionsAppService;
        }

        public async Task<FileDto> ExportToFile(List<CredentialForViewDto> records)
        {
            // nameof turns the enum member into the fixed string AssignedCredentialReport before L
            // is applied.
            var ReportName = L(nameof(ReportType.AssignedCredentialReport));

            string fileName = "AssignedCredentialReport.xlsx";

            // UserId!.Value throws InvalidOperationException when no user is signed in; the ! does
            // not prevent it.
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
                // These initializers call Add, so headers that resolve to the same text throw
                // ArgumentException on the first record. An empty list simply yields no rows here.
                mapData.Add(new Dictionary<string, object>
                {
                    { L("CredentialName"), item.Name },
                    { L("CredentialFormat"), item.TechnologyText },
                    { L("CrdentialSiteCode"), item.SiteCode },
                    { L("CredentialCardNumber"), item.CardNo },
                    { L("CredentialStatus"), item.Status },
                    { L("AssignedCardholder"), item.ExtraInfo }
                });
            }

            return await CreateExcelPackageAsync(fileName, mapData);
        }
    }
}
