/*
 * Turns history log DTOs into a HistoryLogs.xlsx export, one row per log, after recording a
 * reports-viewed event for the current operator's region. Dates are rendered as day/month/year
 * text under a fixed culture. The device type is localized as a cell value, not just as a header.
 */
using System.Collections.Generic;
using System.Globalization;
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
    public class HistoryLogsExcelExporter : MiniExcelExcelExporterBase, IHistoryLogsExcelExporter
    {
        private readonly ITimeZoneConverter _timeZoneConverter;
        private readonly IAbpSession _abpSession;
        private readonly IWmsRegionsAppService _regionsAppService;


        public HistoryLogsExcelExporter(
            ITimeZoneConverter timeZoneConverter,
            IAbpSession abpSession,
            IWmsRegionsAppService regionsAppService,
            ITempFileCacheManager tempFileCacheManager) : base(tempFileCacheManager)
        {
            _timeZoneConverter = timeZoneConverter;
            _abpSession = abpSession;
            _regionsAppService = regionsAppService;
        }

        public async Task<FileDto> ExportToFile(List<GetHistoryLogForViewDto> historyLogs)
        {
            var ReportName = L($"{ReportType.HistoryLog}");

            string fileName = "HistoryLogs.xlsx";

            var regionIds = await _regionsAppService.GetRegionIdsByOperatorAsync(_abpSession.UserId!.Value);
            var regionId = await _regionsAppService.GetInternalGeneratedRegionAsync(regionIds);
            await EventServiceClient.RaiseOperatorEventAsync(
                EventCode.ReportsViewed,
                _abpSession.UserId!.Value,
                ReportName + " " + fileName,
                regionId);

            var mapData = new List<Dictionary<string, object>>();
            foreach (var item in historyLogs)
            {
                mapData.Add(new Dictionary<string, object>
                {
                    { L("SystemTime"), item.HistoryLog.CreationTime.ToString("dd/MM/yyyy", new CultureInfo("en-AU") ) },
                    { L("DeviceTime"), item.HistoryLog.DeviceTime?.ToString("dd/MM/yyyy", new CultureInfo("en-AU") ) },
                    { L("DeviceType"), L(item.HistoryLog.DeviceType.DeclaredName()) },
                    { L("DeviceName"), item.HistoryLog.DeviceName },
                    { L("DeviceNumber"), item.HistoryLog.DeviceAddress },
                    { L("EventDescription"), item.HistoryLog.EventDescription }
                });
            }

            return await CreateExcelPackageAsync(fileName, mapData);
        }
    }
}
