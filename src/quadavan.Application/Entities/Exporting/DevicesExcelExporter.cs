/*
 * Exports device view DTOs to Devices.xlsx, one row per device, with six columns read from each
 * DTO's nested Device object. Before mapping, it turns the session user's region ids into one
 * region and raises a reports-viewed event carrying the localized report name and file name. The
 * row dictionaries, keyed by localized header text, are then passed to the base class, which
 * creates the file.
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
    public class DevicesExcelExporter : MiniExcelExcelExporterBase, IDevicesExcelExporter
    {
        private readonly ITimeZoneConverter _timeZoneConverter;
        private readonly IAbpSession _abpSession;
        private readonly IWmsRegionsAppService _regionsAppService;


        public DevicesExcelExporter(
            ITimeZoneConverter timeZoneConverter,
            IAbpSession abpSession,
            IWmsRegionsAppService regionsAppService,
            ITempFileCacheManager tempFileCacheManager) : base(tempFileCacheManager)
        {
            _timeZoneConverter = timeZoneConverter;
            _abpSession = abpSession;
            _regionsAppService = regionsAppService;
        }

        public async Task<FileDto> ExportToFile(List<GetDeviceForViewDto> devices)
        {
            var ReportName = L($"{ReportType.DeviceReport}");

            string fileName = "Devices.xlsx";

            // With no user id on the session, Value throws here, before the event or any row is
            // produced.
            var regionIds = await _regionsAppService.GetRegionIdsByOperatorAsync(_abpSession.UserId!.Value);
            var regionId = await _regionsAppService.GetInternalGeneratedRegionAsync(regionIds);
            await EventServiceClient.RaiseOperatorEventAsync(
                EventCode.ReportsViewed,
                _abpSession.UserId!.Value,
                ReportName + " " + fileName,
                regionId);

            var mapData = new List<Dictionary<string, object>>();
            foreach (var item in devices)
            {
                // Each item must have a non-null Device, or reading its properties throws partway
                // through the export, after the event has already been raised.
                mapData.Add(new Dictionary<string, object>
                {
                    { L("ParentId"), item.Device.ParentId },
                    { L("DeviceType"), item.Device.Type },
                    { L("Identity"), item.Device.Identity },
                    { L("Address"), item.Device.Address },
                    { L("Name"), item.Device.Name },
                    { L("SiteId"), item.Device.SiteId },
                });
            }
            return await CreateExcelPackageAsync(fileName, mapData);
        }
    }
}
