/*
 * Builds RegionOccupancy.xlsx from region occupancy data through two ExportToFile overloads that
 * differ only in the shape of their input. Each overload first looks up the current session user's
 * regions and reduces them to one region id. It then raises a manual-report operator event tagged
 * with that id. Only after that does it map the input to dictionaries keyed by localized column
 * headers and hand them to CreateExcelPackageAsync from the base class, which returns the FileDto.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Abp.Timing.Timezone;
using quadavan.DataExporting.Excel.MiniExcel;
using quadavan.Dto;
using quadavan.Storage;
using Abp.Runtime.Session;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Exporting
{
    public class RegionOccupancyExcelExporter : MiniExcelExcelExporterBase, IRegionOccupancyExcelExporter
    {
        private readonly ITimeZoneConverter _timeZoneConverter;
        private readonly IAbpSession _abpSession;
        private readonly IWmsRegionsAppService _regionsAppService;
        public RegionOccupancyExcelExporter(
            ITimeZoneConverter timeZoneConverter,
            IAbpSession abpSession, IWmsRegionsAppService regionsAppService,
            ITempFileCacheManager tempFileCacheManager) :
            base(tempFileCacheManager)
        {
            _timeZoneConverter = timeZoneConverter;
            _abpSession = abpSession;
            _regionsAppService = regionsAppService;
        }
        public async Task<FileDto> ExportToFile(List<RegionOccupancyReportDto> regionOccupancies)
        {
            string reportName = L(ReportType.RegionOccupancy.ToString());
            var fileName = "RegionOccupancy.xlsx";
            // Nullable .Value throws when the session has no user, so both overloads need a
            // logged-in caller. The ids found here only serve to pick the region id attached to
            // the event.
            var regionIds = await _regionsAppService.GetRegionIdsByOperatorAsync(_abpSession.UserId.Value);
            var primaryRegionId = await _regionsAppService.GetInternalGeneratedRegionAsync(regionIds);

            // The event is awaited before any row is built, so it is logged even for an empty
            // list, and a failure here stops the export. Its text is the localized report name, a
            // space, then the file name.
            await EventServiceClient.RaiseOperatorEventAsync(EventCode.OPERATOR_GENERATED_REPORT_MANUALLY, (long)_abpSession.UserId, reportName + " " + fileName, primaryRegionId);

            List<Dictionary<string, object>> models = new List<Dictionary<string, object>>();
            foreach (var item in regionOccupancies)
            {
                // Rows are flattened to one per cardholder activity, with the region's name, notes
                // and count repeated on each row. A region with no activities adds no row.
                foreach (var activity in item.CardholderActivities)
                {
                    // DateTimeEntered must hold a value or .Value throws. It is written
                    // day/month/year on a 12-hour clock with no leading zero on the hour and the
                    // en-AU AM/PM marker. If two localized headers came out equal, Dictionary.Add
                    // would throw.
                    models.Add(new Dictionary<string, object>
                    {
                        { L("RegionName"), item.Name },
                        { L("Notes"), item.Notes },
                        { L("CardholdrsInRegion"), item.CardholdersInRegion },
                        { L("FirstName"), activity.FirstName },
                        { L("LastName"), activity.LastName },
                        { L("DateTimeEntered"), activity.DateTimeEntered.Value.ToString("dd/MM/yyyy h:mm:ss tt", new System.Globalization.CultureInfo("en-AU")) }
                    });
                }
            }
            return await CreateExcelPackageAsync(fileName, models);
        }

        /// <summary>
        /// This overload follows the same steps as the one above, but each input item is already
        /// one row, so items map one to one onto sheet rows.
        /// </summary>
        public async Task<FileDto> ExportToFile(List<RegionOccupancyDto> regionOccupancies)
        {
            string reportName = L(ReportType.RegionOccupancy.ToString());
            var fileName = "RegionOccupancy.xlsx";
            var regionIds = await _regionsAppService.GetRegionIdsByOperatorAsync(_abpSession.UserId.Value);
            var primaryRegionId = await _regionsAppService.GetInternalGeneratedRegionAsync(regionIds);

            await EventServiceClient.RaiseOperatorEventAsync(EventCode.OPERATOR_GENERATED_REPORT_MANUALLY, (long)_abpSession.UserId, reportName + " " + fileName, primaryRegionId);

            List<Dictionary<string, object>> models = new List<Dictionary<string, object>>();
            foreach (var item in regionOccupancies)
            {
                models.Add(new Dictionary<string, object>
                {
                    { L("RegionName"), item.Name },
                    { L("Notes"), item.Notes },
                    { L("CardholdrsInRegion"), item.CardholdersInRegion },
                    { L("FirstName"), item.FirstName },
                    { L("LastName"), item.LastName },
                    { L("DateTimeEntered"), item.DateTimeEntered.Value.ToString("dd/MM/yyyy h:mm:ss tt", new System.Globalization.CultureInfo("en-AU")) }
                });
            }
            return await CreateExcelPackageAsync(fileName, models);
        }
    }
}
