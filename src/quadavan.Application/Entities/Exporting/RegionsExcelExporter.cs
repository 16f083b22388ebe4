/*
 * Writes a list of regions to Regions.xlsx, one row per region, with localized Name and Notes
 * columns. Before building the rows it raises a manual-report operator event tagged with a region
 * id resolved from the current user's regions. It then hands the rows to the base class's
 * CreateExcelPackageAsync.
 */
using System.Collections.Generic;
using quadavan.Entities.Dtos;
using quadavan.DataExporting.Excel.MiniExcel;
using quadavan.Dto;
using System.Threading.Tasks;
using Abp.Timing.Timezone;
using quadavan.Storage;
using Abp.Runtime.Session;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Exporting
{
    public class RegionsExcelExporter : MiniExcelExcelExporterBase, IRegionsExcelExporter
    {
        private readonly ITimeZoneConverter _timeZoneConverter;
        private readonly IAbpSession _abpSession;
        private readonly IWmsRegionsAppService _regionsAppService;
        public RegionsExcelExporter(
            ITimeZoneConverter timeZoneConverter,
            IAbpSession abpSession, IWmsRegionsAppService regionsAppService,
            ITempFileCacheManager tempFileCacheManager) :
        base(tempFileCacheManager)
        {
            _timeZoneConverter = timeZoneConverter;
            _abpSession = abpSession;
            _regionsAppService = regionsAppService;
        }
        public async Task<FileDto> ExportToFile(List<RegionDto> regions)
        {
            string reportName = L(ReportType.Regions.ToString());
            var fileName = "Regions.xlsx";
            List<Dictionary<string, object>> models = new List<Dictionary<string, object>>();
            // A session user is needed here, since .Value throws otherwise. The models list is
            // created above this lookup but stays empty until the loop fills it.
            var regionIds = await _regionsAppService.GetRegionIdsByOperatorAsync(_abpSession.UserId.Value);
            var primaryRegionId = await _regionsAppService.GetInternalGeneratedRegionAsync(regionIds);

            // This call is awaited before the loop, so an empty region list still logs the event
            // and yields a workbook with no data rows.
            await EventServiceClient.RaiseOperatorEventAsync(EventCode.OPERATOR_GENERATED_REPORT_MANUALLY, (long)_abpSession.UserId, reportName + " " + fileName, primaryRegionId);


            foreach (var region in regions)
            {
                models.Add(new Dictionary<string, object>
                {
                    { L("Name"), region.Name },
                    { L("Notes"), region.Notes }
                });
            }
            return await CreateExcelPackageAsync(fileName, models);
        }
    }
}
