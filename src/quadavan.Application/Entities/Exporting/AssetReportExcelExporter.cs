/*
 * Builds the asset report Excel file, one row per record with eleven columns, after recording a
 * ReportsViewed operator event. The session user's region ids are reduced to one region through
 * the regions service, and that region is sent with the event along with the report and file
 * names. Each record is read partly through casts to DeviceDto and DeviceAssetDto. The rows go to
 * CreateExcelPackageAsync, whose FileDto is returned.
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
    public class AssetReportExcelExporter : MiniExcelExcelExporterBase, IAssetReportExcelExporter
    {
        private readonly ITimeZoneConverter _timeZoneConverter;
        private readonly IAbpSession _abpSession;
        private readonly IWmsRegionsAppService _regionsAppService;


        public AssetReportExcelExporter(
            ITimeZoneConverter timeZoneConverter,
            IAbpSession abpSession,
            IWmsRegionsAppService regionsAppService,
            ITempFileCacheManager tempFileCacheManager) : base(tempFileCacheManager)
        {
            _timeZoneConverter = timeZoneConverter;
            _abpSession = abpSession;
            _regionsAppService = regionsAppService;
        }

        public async Task<FileDto> ExportToFile(List<AssetReportDto> records)
        {
            // nameof yields the member name AssetReport as a compile-time string, which is then
            // passed to L.
            var ReportName = L(nameof(ReportType.AssetReport));

            string fileName = "AssetReport.xlsx";

            // The ! operator only silences the nullable warning. Value still throws
            // InvalidOperationException when no user is signed in.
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
                // The explicit casts throw InvalidCastException for any item that is not also a
                // DeviceDto or DeviceAssetDto. The service dates are taken straight from the item
                // without a cast.
                mapData.Add(new Dictionary<string, object>
                {
                    { L("DeviceNumber"), ((DeviceDto)item).Address},
                    { L("DeviceName"), ((DeviceDto)item).Name },
                    { L("DeviceType"), ((DeviceDto)item).TypeText },
                    { L("ControllerName"), ((DeviceDto)item).ControllerName },
                    { L("AssetType"), ((DeviceAssetDto)item).AssetType },
                    { L("LastServiced"), item.LastServicedDate },
                    { L("NextServiceDue"), item.NextServiceDueDate },
                    { L("Manufacturer"), ((DeviceAssetDto)item).Manufacturer },
                    { L("ModelPartNumber"), ((DeviceAssetDto)item).ModelPartNumber },
                    { L("Description"), ((DeviceAssetDto)item).Description },
                    { L("InstalledBy"), ((DeviceAssetDto)item).InstalledBy },
                });
            }

            return await CreateExcelPackageAsync(fileName, mapData);
        }
    }
}
