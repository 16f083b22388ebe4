/*
 * Builds finished reports and delivers them. Run<T> renders the supplied records as a PDF through
 * DynamicPdfReport and caches the bytes in the temp file cache under a fresh token, then either
 * emails the file to operators or notifies the requesting user and raises an operator event. The
 * emailing path can instead produce an Excel workbook, either by converting history log records
 * already in hand or by querying IReportService again through GenerateExcelReport. Every
 * ExportToFile overload flattens its records into rows of dictionaries keyed by localized column
 * headers, and CreateExcelPackageAsync writes them with MiniExcel and caches the result under the
 * FileDto's token. GetFilters turns the action parameters into the multi-line filter summary
 * printed on the PDF, resolving ids to names through short-lived database contexts or the device
 * cache. Settings are read from the ActionParameter list through ControlHelper at each step that
 * needs them rather than parsed once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Abp.Localization.Sources;
using Abp.Collections.Extensions;

using quadavan.Authorization.Users;
using quadavan.ServiceCore.ServiceDistributions;
using quadavan.ServiceCore.Shared;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.Dto;
using quadavan.Storage;
using quadavan.Reports.Dtos;
using quadavan.ServiceCore.Api;
using quadavan.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using MiniExcelLibs;
using System.IO;
using System.Globalization;

namespace quadavan.Services
{
    internal abstract partial class ReportWorkerBase : IReportHandler
    {

        /// <summary>
        /// Supplies report names, column headers, event and device type texts and duration labels;
        /// every header key in the ExportToFile overloads goes through it.
        /// </summary>
        protected ILocalizationSource _localizationSource;
        /// <summary>
        /// Holds generated file bytes under a token; both the PDF branch of Run&lt;T&gt; and
        /// SaveExcelFile write here, and the token is what notifications and emails carry.
        /// </summary>
        protected ITempFileCacheManager _tempFileCacheManager;
        protected ILogger _logger;
        protected readonly IReportService _reportService;
        protected readonly ILordavoUserEmailer _userEmailer;
        /// <summary>
        /// Not readonly, so a subclass can change it. Run&lt;T&gt; uses it as the PDF's generator
        /// label, falling back to the default when empty, and compares it exactly to choose the
        /// emailing path.
        /// </summary>
        protected string _reportGeneratorName = "LordaVo";
        /// <summary>
        /// Day/month/year with a 12-hour clock and AM/PM designator; every use in this class pairs
        /// it with the en-AU culture, which decides the designator text.
        /// </summary>
        protected const string AuDateTimeFormat = "dd/MM/yyyy h:mm:ss tt";

        /// <summary>
        /// Only stores the injected services; no work happens until Run is called.
        /// </summary>
        public ReportWorkerBase(ILogger logger,
            ILocalizationSource localizationSource,
            ITempFileCacheManager tempFileCacheManager,
            IReportService reportService,
            ILordavoUserEmailer userEmailer)
        {
            _logger = logger;
            _localizationSource = localizationSource;
            _tempFileCacheManager = tempFileCacheManager;
            _reportService = reportService;
            _userEmailer = userEmailer;
        }

        /// <summary>
        /// Subclass entry point; the parameter name extaInfo is kept as it stands.
        /// </summary>
        public abstract Task Run(IList<ActionParameter> parameters, ReportType reportType, string extaInfo = null);

        /// <summary>
        /// Shared pipeline for a subclass that already holds its records: build the filter summary,
        /// render and cache a PDF, then deliver it. Only the "pdf" format produces a file here; for
        /// any other format fileToken and fileName stay null and delivery still runs, with
        /// DoAutoReport building any Excel file itself.
        /// </summary>
        public virtual async Task Run<T>(IList<ActionParameter> parameters, ReportType reportType,
            string pdfTemplatePath, List<T> results, string extraInfo)
        {
            // The filter summary is built before the format is known and is used only by the PDF
            // branch.
            var filters = GetFilters(parameters);
            // A missing OutputLimit falls back to 1000, the same default GetCommonReportFilters
            // uses, so the printed "Record limit" line matches the value passed to the template.
            var outputLimit = ControlHelper.ParseParameterNumber(parameters, ActionParameterType.OutputLimit) ?? 1000;

            // Determine report generator
            var generatorName = string.IsNullOrEmpty(_reportGeneratorName) ? "LordaVo" : _reportGeneratorName;

            // Get report name
            var reportName = _localizationSource.GetString(reportType.ToString());

            // Output format
            string fileToken = null;
            string fileName = null;

            // The comparison below is exact, so only the lowercase "pdf", or no value at all,
            // renders a PDF here.
            var outputFormat = ControlHelper.ParseParameter(parameters, ActionParameterType.OutputFormat);
            if (string.IsNullOrEmpty(outputFormat))
                outputFormat = "pdf"; // Default is pdf

            // Generate PDF report
            if (outputFormat == "pdf")
            {
                var reportOutput = new ReportOutputDto<T>
                {
                    ReportData = results,
                    GeneratorName = generatorName,
                    GenerationTime = ConvertToLocalTime(DateTime.UtcNow, parameters, AuDateTimeFormat),
                    Filters = filters,
                    TemplatePath = pdfTemplatePath,
                    OutputLimit = outputLimit,
                };
                var fileBuffer = DynamicPdfReport.DoPdfReport(reportOutput);
                // A null buffer stops the whole run: nothing is cached, no email is sent and no
                // user is notified; only the error log records the template path.
                if (fileBuffer == null)
                {
                    _logger.LogError("PDF generation failed - returned null. Template: " + pdfTemplatePath);
                    return;
                }
                // Format "N" gives 32 hexadecimal digits with no hyphens; this token is the cache
                // key that the notification or email later refers to.
                fileToken = Guid.NewGuid().ToString("N");
                _tempFileCacheManager.SetFile(fileToken, fileBuffer);
                // The name is the localized report type text plus the extension; if GetString
                // returns "Asset Report", the file is "Asset Report.pdf".
                fileName = reportName + ".pdf";
            }

            // Only the generator name "LordaVo System" takes the automatic path, which emails the
            // file to operators. Every other value, including the default "LordaVo", notifies the
            // requesting user instead. This is an exact, case-sensitive comparison on the field,
            // not on the fallback name computed above.
            if (_reportGeneratorName == "LordaVo System")
            {
                // The cached PDF token and name are handed on so the emailing path can reuse them
                // instead of rendering again.
                await DoAutoReport(parameters, reportType, results, fileToken, fileName, extraInfo);
            }
            else
            {
                // Notify the source of user
                var userId = ControlHelper.ParseParameterNumber(parameters, ActionParameterType.UserId);
                // TenantId may be absent and is passed through as null; only UserId decides
                // whether anyone is notified.
                var tenantId = ControlHelper.ParseParameterNumber(parameters, ActionParameterType.TenantId);
                // Without a UserId parameter there is no recipient, so neither the notification
                // nor the operator event is raised and the cached file stays in the cache
                // unannounced.
                if (userId != null)
                {
                    // FileType is fixed to PDF because this method only ever caches a PDF.
                    var notifMsg = new ReportNotificationMsg
                    {
                        UserId = userId.Value,
                        TenantId = tenantId,
                        ReportName = reportName,
                        FileName = fileName,
                        FileType = "application/pdf",
                        FileToken = fileToken,
                    };
                    await NotificationServiceClient.NotifyReportCompleteAsync(notifMsg);

                    // Raise operator event
                    var evtInfo = reportName + " " + fileName;
                    // The event text joins report name and file name with a space, so the example
                    // above gives "Asset Report Asset Report.pdf".
                    await EventServiceClient.RaiseOperatorEventAsync(EventCode.OperatorStartedReport, userId.Value, evtInfo);
                }
            }
        }

        /// <summary>
        /// Delivery path for reports emailed to operators. It picks the attachment from the
        /// OutputFormat parameter, read again here, and sends it to the operator ids taken from the
        /// parameters.
        /// </summary>
        private async Task DoAutoReport<T>(IList<ActionParameter> parameters, ReportType reportType,
            List<T> results, string fileToken, string fileName, string extraInfo)
        {
            // Generate report file
            var outputFormat = ControlHelper.ParseParameter(parameters, ActionParameterType.OutputFormat);
            if (string.IsNullOrEmpty(outputFormat))
                outputFormat = "pdf";   // Default is pdf

            // Starts empty; each branch below either replaces it or fills in its fields.
            var output = new FileDto();
            // Only the exact value "excel" builds a workbook; anything else, including the
            // default, falls to the PDF branch and reuses the token from Run<T>.
            if (outputFormat == "excel")
            {
                // History logs are exported from the records Run<T> received, after conversion;
                // every other report type ignores results and queries IReportService again.
                if (reportType == ReportType.HistoryLogs)
                {
                    var convertAbleRecord = ConvertHistoryRecord(results);
                    output = await ExportToFile(convertAbleRecord);
                }
                else
                {
                    // Passing the original parameters means the repeated query sees the same
                    // filters as the first run.
                    var input = new ReportDto { ReportType = reportType, Parameters = parameters };
                    // A report type with no case in GenerateExcelReport comes back as an empty
                    // FileDto with nothing cached.
                    output = await GenerateExcelReport(input);
                }
            }
            else
            {
                output.FileType = "application/pdf";
                output.FileToken = fileToken;
                output.FileName = fileName;
            }

            // Email report file to operators
            var operatorIds = GetOperatorIds(parameters);
            // The same call carries either the PDF token or the workbook's token, depending on
            // which branch filled output.
            await _userEmailer.SendReportByOperators(operatorIds, "", output, extraInfo);
        }

        /// <summary>
        /// Rebuilds each history record as a fresh HistoryLogDto wrapped for the Excel export,
        /// adding text forms of the event code and device type. Each element is read as a
        /// HistoryLogDto, so the list is expected to hold that type.
        /// </summary>
        private List<GetHistoryLogForViewDto> ConvertHistoryRecord<T>(List<T> historyLogs)
        {
            var results = new List<GetHistoryLogForViewDto>();
            foreach (var item in historyLogs)
            {
                var historyLog = item as HistoryLogDto;
                // The numeric code is cast to the enum so that EventText holds its name rather
                // than the number.
                var eventCode = (EventCode)historyLog.EventCode;

                // Only the listed fields are carried over; any other property of the source record
                // is left at its default in the copy.
                var log = new HistoryLogDto
                {
                    DeviceType = historyLog.DeviceType,
                    EventDescription = historyLog.EventDescription,
                    EventCode = historyLog.EventCode,
                    CreationTime = CommonHelper.ApplyUtcDateTimeKind(historyLog.CreationTime).Value,
                    DeviceTime = historyLog.DeviceTime,
                    EventText = eventCode.ToString(),
                    TypeText = historyLog.DeviceType.ToString(),
                    Id = historyLog.Id,
                    DeviceAddress = historyLog.DeviceAddress,
                    DeviceName = historyLog.DeviceName
                };
                // ToLocalTime converts from UTC using the server process's local zone, not the
                // TimeZoneInfoId parameter that ConvertToLocalTime applies elsewhere in this
                // class.
                log.CreationTime = log.CreationTime.ToLocalTime();
                results.Add(new GetHistoryLogForViewDto { HistoryLog = log});
            }
            return results;
        }

        /// <summary>
        /// Maps each report type to its IReportService query and feeds the records to the
        /// ExportToFile overload chosen by the list's element type. A null input, or a type without
        /// a case such as HistoryLogs, returns the FileDto made by the parameterless constructor,
        /// with no cached content.
        /// </summary>
        public async Task<FileDto> GenerateExcelReport(ReportDto input)
        {
            var output = new FileDto();
            if (input != null)
            {
                var parameters = input.Parameters;
                switch (input.ReportType)
                {
                    case ReportType.CardholdersWithAccessRights:
                        var cardholderAccessRecords = await _reportService.GetCardholderAccessRecords(parameters);
                        output = await ExportToFile(cardholderAccessRecords);
                        break;
                    case ReportType.CardholderDeviceAccess:
                        var cardholderDeviceAccessRecords = await _reportService.GetCardholderDeviceAccessRecords(parameters);
                        output = await ExportToFile(cardholderDeviceAccessRecords);
                        break;
                    case ReportType.CardholdersInCags:
                        // The CardholdersInCags report type is served by the MELLALIO cardholder
                        // query and its export.
                        var cardholdersInMellalio = await _reportService.GetCardholderInMellalioRecords(parameters);
                        output = await ExportToFile(cardholdersInMellalio);
                        break;
                    case ReportType.CredentialsStatus:
                        var assignedCredentialRecords = await _reportService.GetAssignedCredentialRecords(parameters);
                        output = await ExportToFile(assignedCredentialRecords);
                        break;
                    case ReportType.Uag:
                        var uagRecords = await _reportService.GetUagRecords(parameters);
                        output = await ExportToFile(uagRecords);
                        break;
                    case ReportType.Mellalio:
                        var mellalioRecords = await _reportService.GetMellalioRecords(parameters);
                        output = await ExportToFile(mellalioRecords);
                        break;
                    case ReportType.CardholdersInUag:
                        var cardholdersInUags = await _reportService.GetCardholdersInUagRecords(parameters);
                        output = await ExportToFile(cardholdersInUags);
                        break;
                    case ReportType.Assets:
                        var assetRecords = await _reportService.GetAssetRecords(parameters);
                        output = await ExportToFile(assetRecords);
                        break;
                    case ReportType.InactiveCardholders:
                        var inactiveCardholders = await _reportService.GetInactiveCardholderRecords(parameters);
                        output = await ExportToFile(inactiveCardholders);
                        break;
                    case ReportType.RegionOccupancy:
                        var regionOccupancies = await _reportService.GetRegionOccupancyRecords(parameters);
                        output = await ExportToFile(regionOccupancies);
                        break;
                    // Unlisted types leave the empty output created above.
                    default:
                        break;
                }
            }
            return output;
        }

        /// <summary>
        /// One row per asset with eleven localized columns; this is the only private overload and
        /// is reached through GenerateExcelReport.
        /// </summary>
        private async Task<FileDto> ExportToFile(List<AssetReportDto> records)
        {
            var reportName = _localizationSource.GetString(ReportType.Assets.ToString());
            var fileName = "AssetReport.xlsx";
            var items = new List<Dictionary<string, object>>();
            foreach (var record in records)
            {
                // Keys are the localized header texts and become the workbook's column headers; if
                // two keys localized to the same text, Dictionary.Add would throw
                // ArgumentException.
                items.Add(new Dictionary<string, object>
                {
                    { _localizationSource.GetString("DeviceNumber"), record.Address },
                    { _localizationSource.GetString("DeviceName"), record.Name },
                    { _localizationSource.GetString("DeviceType"), record.TypeText },
                    { _localizationSource.GetString("ControllerName"), record.ControllerName },
                    { _localizationSource.GetString("AssetType"), record.AssetType },
                    { _localizationSource.GetString("LastServiced"), record.LastServicedDate},
                    { _localizationSource.GetString("NextServiceDue"), record.NextServiceDueDate},
                    { _localizationSource.GetString("Manufacturer"), record.Manufacturer },
                    { _localizationSource.GetString("ModelPartNumber"), record.ModelPartNumber },
                    { _localizationSource.GetString("Description"), record.Description },
                    { _localizationSource.GetString("InstalledBy"), record.InstalledBy }
                });
            }
            // Every overload ends the same way: CreateExcelPackageAsync writes and caches the
            // workbook and returns its FileDto.
            var output = await CreateExcelPackageAsync(fileName, items);
            return output;
        }

        /// <summary>
        /// One row per cardholder detail, with the cardholder and UAG names repeated on each; a
        /// record with two details gives two rows, and one with none gives no row.
        /// </summary>
        public async Task<FileDto> ExportToFile(List<CardholderAccess> records)
        {
            var reportName = _localizationSource.GetString(ReportType.CardholdersWithAccessRights.ToString());
            var fileName = "CardholderAccessReport.xlsx";
            var items = new List<Dictionary<string, object>>();
            foreach (var access in records)
            {
                foreach (var detail in access.CardholderDetails)
                {
                    items.Add(new Dictionary<string, object>
                    {
                        { _localizationSource.GetString("CardHolder"), access.CardholderName },
                        { _localizationSource.GetString("UAG_Name"), access.UagName },
                        { _localizationSource.GetString("ControllerName"), detail.ControllerName },
                        { _localizationSource.GetString("MELLALIO_Name"), detail.MellalioName },
                        { _localizationSource.GetString("UserNumber"), detail.UserNumbers }
                    });
                }
            }
            var output = await CreateExcelPackageAsync(fileName, items);
            return output;
        }

        /// <summary>
        /// Writes the workbook under the CardholderDeviceAccess file name through the same
        /// CreateExcelPackageAsync path as the other overloads.
        /// </summary>
        public async Task<FileDto> ExportToFile(List<CardholderDeviceAccess> records)
        {
            var reportName = _localizationSource.GetString(ReportType.CardholderDeviceAccess.ToString());
            var fileName = "CardholderDeviceAccessReport.xlsx";
            var items = new List<Dictionary<string, object>>();
            foreach (var access in records)
            {
            }
            var output = await CreateExcelPackageAsync(fileName, items);
            return output;
        }

        public async Task<FileDto> ExportToFile(List<CardholdersInMellalio> records)
        {
            var reportName = _localizationSource.GetString(ReportType.CardholdersInCags.ToString());
            var fileName = "CardholderInMellalioReport.xlsx";
            var items = new List<Dictionary<string, object>>();
            foreach (var item in records)
            {
                // Rows are flattened across three levels, controller then MELLALIO then cardholder, so
                // a MELLALIO with no cardholders leaves no row.
                foreach (var detail in item.MellalioCardholders)
                {
                    foreach (var cardholder in detail.Cardholders)
                    {
                        // A controller whose MELLALIOs hold 3 and 2 cardholders yields 5 rows,
                        // each repeating the controller name.
                        items.Add(new Dictionary<string, object>
                        {
                            { _localizationSource.GetString("Controller"), item.ControllerName },
                            { _localizationSource.GetString("Mellalio"), detail.MellalioName },
                            { _localizationSource.GetString("CardHolder"), cardholder.CardholderName }
                        });
                    }
                }
            }
            var output = await CreateExcelPackageAsync(fileName, items);
            return output;
        }

        /// <summary>
        /// One row per credential; the assigned cardholder column is filled from the credential's
        /// ExtraInfo field.
        /// </summary>
        public async Task<FileDto> ExportToFile(List<CredentialForViewDto> records)
        {
            var reportName = _localizationSource.GetString(ReportType.CredentialsStatus.ToString());
            var fileName = "AssignedCredentialReport.xlsx";
            var items = new List<Dictionary<string, object>>();
            foreach (var credential in records)
            {
                items.Add(new Dictionary<string, object>
                {
                    { _localizationSource.GetString("CredentialName"), credential.Name },
                    { _localizationSource.GetString("CredentialFormat"), credential.Technology },
                    { _localizationSource.GetString("CrdentialSiteCode"), credential.SiteCode },
                    { _localizationSource.GetString("CredentialCardNumber"), credential.CardNo },
                    { _localizationSource.GetString("CredentialStatus"), credential.Status },
                    { _localizationSource.GetString("AssignedCardholder"), credential.ExtraInfo }
                });
            }
            var output = await CreateExcelPackageAsync(fileName, items);
            return output;
        }

        /// <summary>
        /// One row per UAG summary with its controller and assigned MELLALIO name.
        /// </summary>
        public async Task<FileDto> ExportToFile(List<UAGSummary> records)
        {
            var reportName = _localizationSource.GetString(ReportType.Uag.ToString());
            var fileName = "UagSummaryReport.xlsx";
            var items = new List<Dictionary<string, object>>();
            foreach (var uag in records)
            {
                items.Add(new Dictionary<string, object>
                {
                    { _localizationSource.GetString("UAG_Name"), uag.UagName },
                    { _localizationSource.GetString("ControllerName"), uag.ControllerName },
                    { _localizationSource.GetString("AssignedMellalioName"), uag.AssignedMellalioName }
                });
            }
            var output = await CreateExcelPackageAsync(fileName, items);
            return output;
        }

        /// <summary>
        /// One row per MELLALIO summary, with its alarm, door and floor group names beside the
        /// controller.
        /// </summary>
        public async Task<FileDto> ExportToFile(List<MELLALIOSummary> records)
        {
            var reportName = _localizationSource.GetString(ReportType.Mellalio.ToString());
            var fileName = "MellalioSummaryReport.xlsx";
            var items = new List<Dictionary<string, object>>();
            foreach (var mellalio in records)
            {
                items.Add(new Dictionary<string, object>
                {
                    { _localizationSource.GetString("ControllerName"), mellalio.ControllerName },
                    { _localizationSource.GetString("MELLALIO_Name"), mellalio.MellalioName },
                    { _localizationSource.GetString("AlarmGroupName"), mellalio.AlarmGroupName },
                    { _localizationSource.GetString("DoorGroupName"), mellalio.DoorGroupName },
                    { _localizationSource.GetString("FloorGroupName"), mellalio.FloorGroupName }
                });
            }
            var output = await CreateExcelPackageAsync(fileName, items);
            return output;
        }

        /// <summary>
        /// One row per cardholder name within each UAG, so a UAG with no cardholders contributes
        /// nothing.
        /// </summary>
        public async Task<FileDto> ExportToFile(List<CardholdersInUag> records)
        {
            var reportName = _localizationSource.GetString(ReportType.CardholdersInUag.ToString());
            var fileName = "CardholdersInUagReport.xlsx";
            var items = new List<Dictionary<string, object>>();
            foreach (var item in records)
            {
                foreach (var cardholder in item.CardholderNames)
                {
                    items.Add(new Dictionary<string, object>
                    {
                        { _localizationSource.GetString("UAG_Name"), item.UagName },
                        { _localizationSource.GetString("CardHolders"), cardholder.CardholderName }
                    });
                }
            }
            var output = await CreateExcelPackageAsync(fileName, items);
            return output;
        }

        /// <summary>
        /// One row per inactive cardholder; DaysInactive and Expired are written as their raw
        /// values, so the cell types follow the property types.
        /// </summary>
        public async Task<FileDto> ExportToFile(List<InactiveCardholder> records)
        {
            var reportName = _localizationSource.GetString(ReportType.InactiveCardholders.ToString());
            var fileName = "InactiveCardholderReport.xlsx";
            var items = new List<Dictionary<string, object>>();
            foreach (var item in records)
            {
                items.Add(new Dictionary<string, object>
                {
                    { _localizationSource.GetString("CardholderName"), item.CardholderName },
                    { _localizationSource.GetString("DaysInactive"), item.DaysInactive },
                    { _localizationSource.GetString("Expired"), item.Expired }
                });
            }
            var output = await CreateExcelPackageAsync(fileName, items);
            return output;
        }

        /// <summary>
        /// Nested input: each region's name, notes and cardholder count repeat on every row, one
        /// row per cardholder activity, so a region with 4 activities gives 4 rows and one with
        /// none gives no row.
        /// </summary>
        public async Task<FileDto> ExportToFile(List<RegionOccupancyReportDto> regionOccupancies)
        {
            var reportName = _localizationSource.GetString(ReportType.RegionOccupancy.ToString());
            var fileName = "RegionOccupancy.xlsx";
            var items = new List<Dictionary<string, object>>();
            foreach (var item in regionOccupancies)
            {
                foreach (var cardholderActivity in item.CardholderActivities)
                {
                    // The entry time is written as text in AuDateTimeFormat with en-AU culture
                    // rather than as a date cell.
                    items.Add(new Dictionary<string, object>
                    {
                        { _localizationSource.GetString("RegionName"), item.Name },
                        { _localizationSource.GetString("Notes"), item.Notes },
                        { _localizationSource.GetString("CardholdrsInRegion"), item.CardholdersInRegion },
                        { _localizationSource.GetString("FirstName"), cardholderActivity.FirstName },
                        { _localizationSource.GetString("LastName"), cardholderActivity.LastName },
                        { _localizationSource.GetString("DateTimeEntered"), 
                            cardholderActivity.DateTimeEntered.Value.ToString(AuDateTimeFormat, new CultureInfo("en-AU")) }
                    });
                }
            }
            var output = await CreateExcelPackageAsync(fileName, items);
            return output;
        }

        /// <summary>
        /// Flat variant for records that already carry one cardholder each; the columns and file
        /// name match the nested overload above, so both give workbooks of the same shape.
        /// </summary>
        public async Task<FileDto> ExportToFile(List<RegionOccupancyDto> regionOccupancies)
        {
            var reportName = _localizationSource.GetString(ReportType.RegionOccupancy.ToString());
            var fileName = "RegionOccupancy.xlsx";
            var items = new List<Dictionary<string, object>>();
            foreach (var item in regionOccupancies)
            {
                items.Add(new Dictionary<string, object>
                {
                    { _localizationSource.GetString("RegionName"), item.Name },
                    { _localizationSource.GetString("Notes"), item.Notes },
                    { _localizationSource.GetString("CardholdrsInRegion"), item.CardholdersInRegion },
                    { _localizationSource.GetString("FirstName"), item.FirstName },
                    { _localizationSource.GetString("LastName"), item.LastName },
                    { _localizationSource.GetString("DateTimeEntered"), 
                        item.DateTimeEntered.Value.ToString(AuDateTimeFormat, new CultureInfo("en-AU")) }
                });
            }
            var output = await CreateExcelPackageAsync(fileName, items);
            return output;
        }

        /// <summary>
        /// Receives the wrapped records from ConvertHistoryRecord; both time columns keep only the
        /// date part.
        /// </summary>
        public async Task<FileDto> ExportToFile(List<GetHistoryLogForViewDto> historyLogs)
        {
            var reportName = _localizationSource.GetString(ReportType.HistoryLogs.ToString());
            var fileName = "HistoryLogs.xlsx";
            var items = new List<Dictionary<string, object>>();
            foreach (var item in historyLogs)
            {
                // CreationTime is already local after ConvertHistoryRecord; a missing DeviceTime
                // leaves a null cell, and the device type cell holds the localized text for the
                // enum name, not the name itself.
                items.Add(new Dictionary<string, object>
                {
                    { _localizationSource.GetString("SystemTime"), item.HistoryLog.CreationTime.ToString("dd/MM/yyyy", new CultureInfo("en-AU")) },
                    { _localizationSource.GetString("DeviceTime"), item.HistoryLog.DeviceTime?.ToString("dd/MM/yyyy", new CultureInfo("en-AU")) },
                    { _localizationSource.GetString("DeviceType"), _localizationSource.GetString(item.HistoryLog.DeviceType.ToString()) },
                    { _localizationSource.GetString("DeviceName"), item.HistoryLog.DeviceName },
                    { _localizationSource.GetString("DeviceNumber"), item.HistoryLog.DeviceAddress },
                    { _localizationSource.GetString("EventDescription"), item.HistoryLog.EventDescription }
                });
            }
            var output = await CreateExcelPackageAsync(fileName, items);
            return output;
        }

        /// <summary>
        /// The work is synchronous and wrapped in a completed task so the async ExportToFile
        /// overloads can await it; the MIME type is the Open XML spreadsheet type.
        /// </summary>
        private Task<FileDto> CreateExcelPackageAsync(string fileName, List<Dictionary<string, object>> items)
        {
            // The FileDto carries the token under which SaveExcelFile caches the bytes, so the
            // returned object is what later lets a caller fetch the workbook.
            var file = new FileDto(fileName, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
            SaveExcelFile(items, file);
            return Task.FromResult(file);
        }

        private void SaveExcelFile(List<Dictionary<string, object>> items, FileDto file)
        {
            using (var memoryStream = new MemoryStream())
            {
                // MiniExcel's SaveAs extension writes the rows to the stream as an .xlsx workbook,
                // with the dictionary keys as the header row.
                memoryStream.SaveAs(items);
                memoryStream.Seek(0, SeekOrigin.Begin);
                // ToArray copies the stream's whole contents, so the cached bytes stay valid after
                // the using block disposes the stream.
                _tempFileCacheManager.SetFile(file.FileToken, memoryStream.ToArray());
            }
        }

        /// <summary>
        /// Static, so it needs no instance; the target zone comes from the TimeZoneInfoId parameter
        /// and the result is formatted with en-AU culture. The default format is the same text as
        /// AuDateTimeFormat.
        /// </summary>
        public static string ConvertToLocalTime(DateTime utcDateTime, IList<ActionParameter> parameters, string dateTimeFormat = "dd/MM/yyyy h:mm:ss tt")
        {
            var tzString = ControlHelper.ParseParameter(parameters, ActionParameterType.TimeZoneInfoId);
            return ControlHelper.ConvertToLocalTime(utcDateTime, tzString).ToString(dateTimeFormat, new CultureInfo("en-AU"));
        }

        /// <summary>
        /// Builds the summary printed on the PDF: one "\r\n"-terminated line per filter that was
        /// given, plus a record limit line that always appears. Virtual so a report can supply its
        /// own summary.
        /// </summary>
        protected virtual string GetFilters(IList<ActionParameter> parameters)
        {
            var startTime = ControlHelper.ParseParameterDateTime(parameters, ActionParameterType.StartDate, true);
            var endTime = ControlHelper.ParseParameterDateTime(parameters, ActionParameterType.EndTime, true);
            var text = ControlHelper.ParseParameter(parameters, ActionParameterType.Text);
            var regionIdFilter = ControlHelper.ParseParameterNumber(parameters, ActionParameterType.Region);
            var siteIdFilter = ControlHelper.ParseParameterNumber(parameters, ActionParameterType.Site);
            var userId = ControlHelper.ParseParameterNumber(parameters, ActionParameterType.Operator);
            var mellalioId = ControlHelper.ParseParameterNumber(parameters, ActionParameterType.MellalioId);
            var reportUserId = ControlHelper.ParseParameterNumber(parameters, ActionParameterType.ReportUserId);
            var eventCode = ControlHelper.ParseParameterNumber(parameters, ActionParameterType.Event);
            var eventCode2 = ControlHelper.ParseParameterNumber(parameters, ActionParameterType.Event2);
            var deviceType = ControlHelper.ParseParameterNumber(parameters, ActionParameterType.DeviceType);
            var flag = ControlHelper.ParseParameterNumber(parameters, ActionParameterType.Flag);
            // A Flag equal to 1 selects device time; a missing Flag, read as 0, or any other value
            // selects system time.
            var isDevice = ((flag ?? 0) == 1);

            var durationText = ControlHelper.ParseParameter(parameters, ActionParameterType.PastRange);
            // PastRange takes precedence over explicit times: any value other than None clears
            // StartDate and EndTime, so neither time line nor the "Time filter type" line is
            // printed.
            if (!durationText.IsNullOrEmpty())
            {
                if (durationText != DurationType.None.ToString())
                {
                    // A missing Duration counts as 1. For a PastRange value V and Duration 3,
                    // durationText becomes "3 " followed by the localized text for the key
                    // "DurationV".
                    var duration = ControlHelper.ParseParameterNumber(parameters, ActionParameterType.Duration) ?? 1;
                    startTime = endTime = null;
                    var durationDesc = _localizationSource.GetString("Duration" + durationText);
                    durationText = duration + " " + durationDesc;
                }
                else
                {
                    // None clears the text, so no Duration line is printed and explicit start and
                    // end times stay in force.
                    durationText = null;
                }
            }
            // Evaluated after the PastRange check, so it is false once a range has cleared both
            // times.
            bool specificTime = startTime != null || endTime != null;

            string timeType = isDevice ? "Device" : "System";
            string msg1 = specificTime ? "Time filter type: " + timeType + "\r\n" : "";
            string eventType = "";
            if (eventCode != null)
            {
                var code = (EventCode)eventCode;
                // Event type texts come from localization keys of the form "E" plus the enum name.
                eventType = _localizationSource.GetString("E" + code);
            }
            string eventType2 = "";
            if (eventCode2 != null)
            {
                var code = (EventCode)eventCode2;
                eventType2 = _localizationSource.GetString("E" + code);
            }
            string devType = "";
            if (deviceType != null)
            {
                var type = (DeviceType)deviceType;
                devType = _localizationSource.GetString(type.ToString());
            }
            // Each lookup returns null for a missing id, and most also return null for an id with
            // no match; concatenating that null leaves the printed line ending right after its
            // label.
            var region = GetRegionName(regionIdFilter);
            var site = GetSiteName(siteIdFilter);
            var oper = GetOperatorName(userId);
            // If both a MELLALIO id and a report user id are given, the MELLALIO id is the one passed to the
            // cardholder lookup.
            var person = GetCardholderName(mellalioId ?? reportUserId);

            // Only the record limit and email targets are printed from this; the limit uses the
            // same OutputLimit parameter and default of 1000 as Run<T>.
            GetCommonReportFilters(parameters, out int? emailToRegionIdFilter, out int? emailToOperatorIdFilter,
                out int outputLimit, out string emailToRegionName, out string emailToOperatorName);

            StringBuilder sb = new StringBuilder();
            // When a ReportUserId is given but no cardholder name is found, a "User:" line shows
            // the raw id and is followed by a "Cardholder:" line with an empty name.
            sb.Append(msg1)
                .Append((startTime != null) ? "Start time: " + ConvertToLocalTime(startTime.Value, parameters, AuDateTimeFormat) + "\r\n" : "")
                .Append((endTime != null) ? "End time: " + ConvertToLocalTime(endTime.Value, parameters, AuDateTimeFormat) + "\r\n" : "")
                .Append(string.IsNullOrEmpty(durationText) ? "" : ("Duration: " + durationText) + "\r\n")
                .Append(string.IsNullOrEmpty(text) ? "" : ("Text: " + text) + "\r\n")
                // Person
                .Append(((reportUserId != null) && string.IsNullOrEmpty(person)) ? string.Format("User: {0}\r\n", reportUserId) : "")
                .Append((mellalioId != null || reportUserId != null) ? ("Cardholder: " + person) + "\r\n" : "")
                .Append((userId != null) ? ("Operator: " + oper) + "\r\n" : "")
                .Append((eventCode != null) ? ("Event type: " + eventType) + "\r\n" : "")
                .Append((eventCode2 != null) ? ("Event type: " + eventType2) + "\r\n" : "")
                .Append((deviceType != null) ? ("Device type: " + devType) + "\r\n" : "")
                .Append((regionIdFilter != null) ? ("Region: " + region) + "\r\n" : "")
                .Append((siteIdFilter != null) ? ("Site: " + site) + "\r\n" : "")
                // Common output
                .Append($"Record limit: {outputLimit}" + "\r\n")
                .Append((emailToRegionIdFilter == null) ? "" : ("Send to region: " + emailToRegionName) + "\r\n")
                .Append((emailToOperatorIdFilter == null) ? "" : ("Email to operator: " + emailToOperatorName) + "\r\n")
                ;

            return sb.ToString();
        }

        /// <summary>
        /// Reads the fields shared by all reports: the region and operator email targets with their
        /// resolved names, and the output limit with its default of 1000.
        /// </summary>
        protected void GetCommonReportFilters(IList<ActionParameter> parameters,
            out int? sendToRegionFilter, out int? emailToOperatorIdFilter, out int outputLimit,
            out string sendToRegionName, out string emailToOperatorName)
        {
            sendToRegionFilter = ControlHelper.ParseParameterNumber(parameters, ActionParameterType.SendToRegionId);
            emailToOperatorIdFilter = ControlHelper.ParseParameterNumber(parameters, ActionParameterType.EmailToOperatorId);
            outputLimit = ControlHelper.ParseParameterNumber(parameters, ActionParameterType.OutputLimit) ?? 1000;

            sendToRegionName = GetRegionName(sendToRegionFilter);
            emailToOperatorName = GetOperatorName(emailToOperatorIdFilter);
        }

        /// <summary>
        /// Regions marked Internal and the one named "FullAccessRegion" are filtered out, so such
        /// an id yields null just like an unknown one.
        /// </summary>
        protected string GetRegionName(int? regionIdFilter)
        {
            string result;
            if (regionIdFilter != null)
            {
                // Each lookup opens its own context and disposes it once the query finishes, so
                // these helpers hold no connection between calls.
                using (var db = quadavanServiceDbContext.CreateDbContext())
                   result = db.Regions
                        .Where(r => !r.Internal && r.Name != "FullAccessRegion" && r.Id == regionIdFilter)
                        .Select(r => r.Name).FirstOrDefault();
            }
            else
                return null;
            return result;
        }

        /// <summary>
        /// A null id or an id with no matching site returns null.
        /// </summary>
        protected string GetSiteName(int? siteIdFilter)
        {
            string result;
            if (siteIdFilter != null)
            {
                using (var db = quadavanServiceDbContext.CreateDbContext())
                    result = db.Sites.Where(s => s.Id == siteIdFilter).Select(s => s.Name).FirstOrDefault();
            }
            else
                return null;
            return result;
        }

        /// <summary>
        /// Same pattern as GetSiteName, read from the device table.
        /// </summary>
        protected string GetDeviceName(int? deviceIdFilter)
        {
            string result;
            if (deviceIdFilter != null)
            {
                using (var db = quadavanServiceDbContext.CreateDbContext())
                    result = db.Devices.Where(s => s.Id == deviceIdFilter).Select(s => s.Name).FirstOrDefault();
            }
            else
                return null;

            return result;
        }

        /// <summary>
        /// Despite its name, this looks up a device by id. An id that is missing or not positive,
        /// or that matches no device, returns "".
        /// </summary>
        protected string GetAccessGroupName(int? deviceIdFilter)
        {
            if (deviceIdFilter != null && deviceIdFilter > 0)
            {
                using (var db = quadavanServiceDbContext.CreateDbContext())
                {
                    var ag = db.Devices.FirstOrDefault(g => g.Id == deviceIdFilter);
                    // A found device comes back prefixed with " : ", so a device named Door1 gives
                    // " : Door1".
                    return ag == null ? "" : " : " + ag.Name;
                }
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// A missing or non-positive id, or one with no matching MELLALIO, returns "".
        /// </summary>
        protected string GetMellalioName(int? mellalioId)
        {
            if (mellalioId != null && mellalioId > 0)
            {
                using (var db = quadavanServiceDbContext.CreateDbContext())
                {
                    // The MELLALIO name is read from the controller access group table.
                    var mellalio = db.ControllerAccessGroups.Where(g => g.Id == mellalioId).FirstOrDefault();
                    return mellalio?.Name ?? "";
                }
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Reads the in-memory device cache rather than the database: the operator id is turned
        /// into a device uid of type Operator and looked up there. A null id or an uncached
        /// operator returns null.
        /// </summary>
        protected string GetOperatorName(int? operatorIdFilter)
        {
            if (operatorIdFilter != null)
            {
                var opID = UidHelper.BuildDeviceUid(DeviceType.Operator, 0, operatorIdFilter.Value);
                var op = CachedManager.Instance.GetDeviceInfo(opID);
                if (op != null)
                {
                    return op.Name;
                }
            }
            return null;
        }

        protected string GetCardholderName(int? cardholderIdFilter)
        {
            if (cardholderIdFilter != null)
            {
                using (var db = quadavanServiceDbContext.CreateDbContext())
                {
                    // GetFilters passes either the MellalioId or the ReportUserId here, and both
                    // are matched against CardHolders.Id.
                    var ch = db.CardHolders.FirstOrDefault(x => x.Id == cardholderIdFilter);
                    if (ch != null)
                    {
                        // A blank or whitespace first name gives just the last name; otherwise the
                        // result reads "LastName, FirstName".
                        var name = string.IsNullOrWhiteSpace(ch.FirstName) ? ch.LastName
                                        : (ch.LastName + ", " + ch.FirstName);
                        return name;
                    }
                    else
                        return null;
                }
            }
            return null;
        }

        protected string GetResourcePath(string inputFileName)
        {
            // Templates are resolved under the application base directory in LordaVo/Resources. The
            // path is logged but its existence is not checked.
            var reportPath = Path.Combine(AppContext.BaseDirectory, "LordaVo", "Resources", inputFileName);
            _logger.LogInformation("GetResourcePath: " + reportPath + ".");
            return reportPath;
        }
    }
}
