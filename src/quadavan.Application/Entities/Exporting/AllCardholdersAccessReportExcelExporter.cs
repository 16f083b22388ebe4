/*
 * Builds an Excel file that marks, for each record, which of a variable set of device columns
 * apply, and returns it as a FileDto. Before any row is built, the session user's region ids are
 * reduced to one region, and a UserReportDownloaded event is raised with that region. Because that
 * call is awaited first, the event is already recorded if building the file later fails. All rows
 * share one key set: eight fixed columns plus one Dev{i} key per device column. Three header-like
 * rows come first, then one row per record.
 */
using System;
using System.Threading.Tasks;
using Abp.Runtime.Session;
using Newtonsoft.Json;
using quadavan.DataExporting.Excel.MiniExcel;
using quadavan.Dto;
using quadavan.Services;
using quadavan.Storage;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Shared;
using System.Collections.Generic;


namespace quadavan.Entities.Exporting
{
	public class AllCardholdersAccessReportExcelExporter : MiniExcelExcelExporterBase, IAllCardholdersAccessReportExcelExporter
	{
        private readonly IAbpSession _abpSession;
        private readonly IWmsRegionsAppService _regionsAppService;

        public AllCardholdersAccessReportExcelExporter(
            IAbpSession abpSession, IWmsRegionsAppService regionsAppService, ITempFileCacheManager tempFileCacheManager) :
            base(tempFileCacheManager)
        {
            _abpSession = abpSession;
            _regionsAppService = regionsAppService;
        }

        public async Task<FileDto> ExportToFile(AllCardholdersAccessReport report)
        {
            var reportName = L(ReportType.AllCardholdersAccess.ToString());
            var fileName = "AllCardholdersAccessAuditReport.xlsx";
            // Requires a signed-in user: UserId is nullable, and .Value throws
            // InvalidOperationException when the session has no user.
            var regionsForOperator = await _regionsAppService.GetRegionIdsByOperatorAsync(_abpSession.UserId.Value);
            var region = await _regionsAppService.GetInternalGeneratedRegionAsync(regionsForOperator);

            await EventServiceClient.RaiseOperatorEventAsync(EventCode.UserReportDownloaded, _abpSession.UserId.Value, reportName + " " + fileName, region);

            var deviceColumns = report.DeviceColumns;
            var records = report.Records;

            var result = new List<Dictionary<string, object>>();
            // The first two rows leave the eight fixed columns blank, so device type and
            // controller name show only above the device columns.
            var row0 = new Dictionary<string, object>
            {
                { "Department", "" },
                { "Cardholder", "" },
                { "PIN", "" },
                { "Card", "" },
                { "MELLALIO", "" },
                { "Controller", "" },
                { "User number", "" },
                { "Active", "" }
            };

            // Device keys are positional. With three device columns the keys are Dev0, Dev1 and
            // Dev2, and every later row must use the same indices to line up.
            for (int i = 0; i < deviceColumns.Count; i++)
            {
                row0[$"Dev{i}"] = deviceColumns[i].DeviceType;
            }
            result.Add(row0);

            var row1 = new Dictionary<string, object>
            {
                { "Department", "" },
                { "Cardholder", "" },
                { "PIN", "" },
                { "Card", "" },
                { "MELLALIO", "" },
                { "Controller", "" },
                { "User number", "" },
                { "Active", "" }
            };
            for (int i = 0; i < deviceColumns.Count; i++)
            {
                row1[$"Dev{i}"] = deviceColumns[i].ControllerName;
            }
            result.Add(row1);

            // This row holds the fixed column labels as cell values beside each device name.
            var row2 = new Dictionary<string, object>
            {
                { "Department", "Department" },
                { "Cardholder", "Cardholder" },
                { "PIN", "PIN" },
                { "Card", "Card" },
                { "MELLALIO", "MELLALIO" },
                { "Controller", "Controller" },
                { "User number", "User number" },
                { "Active", "Active" }
            };
            for (int i = 0; i < deviceColumns.Count; i++)
            {
                row2[$"Dev{i}"] = deviceColumns[i].DeviceName;
            }
            result.Add(row2);

            foreach (var record in records)
            {
                var row = new Dictionary<string, object>
                {
                    { "Department", record.Department ?? "" },
                    { "Cardholder", record.CardholderName ?? "" },
                    { "PIN", record.HasPin ?? "" },
                    { "Card", record.HasCard ?? "" },
                    { "MELLALIO", record.MellalioName ?? "" },
                    { "Controller", record.ControllerName ?? "" },
                    { "User number", record.UserNumber ?? "" },
                    { "Active", record.Active ?? "" }
                };

                for (int i = 0; i < deviceColumns.Count; i++)
                {
                    // DeviceAccess is checked by column index, not by device. With three columns
                    // and keys {0, 2}, the row gets x, blank, x. A null DeviceAccess leaves every
                    // device cell blank.
                    row[$"Dev{i}"] = (record.DeviceAccess != null && record.DeviceAccess.ContainsKey(i)) ? "x" : "";
                }
                result.Add(row);
            }

            var dt = await CreateExcelPackageAsync(fileName, result);

            return dt;
        }

    }
}
