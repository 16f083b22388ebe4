/*
 * Exports device view records to an Excel file with six columns taken from each record's Device,
 * one row per record. The session user's region ids are resolved to one region, and a
 * UserReportDownloaded event with that region is raised first. The rows are then passed to
 * CreateExcelPackageAsync, and its FileDto is returned.
 */
using System.Collections.Generic;
using quadavan.Entities.Dtos;
using Abp.Timing.Timezone;
using Abp.Runtime.Session;

using System.Threading.Tasks;
using quadavan.DataExporting.Excel.MiniExcel;
using quadavan.Dto;
using quadavan.Storage;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Shared;
using Newtonsoft.Json;


namespace quadavan.Entities.Exporting
{
	public class DevicesExcelExporter : MiniExcelExcelExporterBase, IDevicesExcelExporter
	{
		private readonly ITimeZoneConverter _timeZoneConverter;
		private readonly IAbpSession _abpSession;
        private readonly IWmsRegionsAppService _regionsAppService;

        public DevicesExcelExporter(
			ITimeZoneConverter timeZoneConverter, IAbpSession abpSession, IWmsRegionsAppService regionsAppService, ITempFileCacheManager tempFileCacheManager) :
			base(tempFileCacheManager)
		{
			_timeZoneConverter = timeZoneConverter;
			_abpSession = abpSession;
            _regionsAppService = regionsAppService;

        }

        public async Task<FileDto> ExportToFile(List<GetDeviceForViewDto> devices)
        {
            var reportName = L(ReportType.Devices.ToString());
            var fileName = "Devices.xlsx";
            // Requires a signed-in user, because UserId.Value throws on a null id.
            var regionsForOperator = await _regionsAppService.GetRegionIdsByOperatorAsync(_abpSession.UserId.Value);
            var region = await _regionsAppService.GetInternalGeneratedRegionAsync(regionsForOperator);

            await EventServiceClient.RaiseOperatorEventAsync(EventCode.UserReportDownloaded, _abpSession.UserId.Value, reportName + " " + fileName, region);

            var result = new List<Dictionary<string, object>>();

            foreach (var device in devices)
            {
                
                // Every value is read through device.Device, so a record whose Device is null
                // throws NullReferenceException. Values are stored as objects, so Type and the id
                // fields reach CreateExcelPackageAsync without any text conversion here.
                result.Add(new Dictionary<string, object>
                {
                    [L("ParentId")] = device.Device.ParentId,
                    [L("DeviceType")] = device.Device.Type,
                    [L("Identity")] = device.Device.Identity,
                    [L("Address")] = device.Device.Address,
                    [L("Name")] = device.Device.Name,
                    [L("SiteId")] = device.Device.SiteId,
                });
            }

            var dt = await CreateExcelPackageAsync(fileName, result);

            return dt;
        }
    }
}
