/*
 * Turns a report's result rows into a file and delivers it, either by email or by notifying the
 * user who asked for it. The generic Run builds a filter summary. For the pdf format it renders a
 * PDF and stores the bytes in the temp file cache under a fresh token. It then picks the automatic
 * email path or the manual notify-and-log path from _reportGeneratorName. Excel output goes
 * through GenerateExcelReport or the history-log conversion, then through an ExportToFile
 * overload, which flattens records into rows keyed by localized column headers.
 * CreateExcelPackageAsync then writes those rows as XLSX into the same cache. The tool methods at
 * the end turn filter ids into display names for the summary text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Abp.Collections.Extensions;
using Abp.Events.Bus;
using Abp.Localization;
using Abp.Localization.Sources;
using Microsoft.Extensions.Logging;
using MiniExcelLibs;
using quadavan.Authorization.Users;
using quadavan.Dto;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.Reports.Dtos;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Shared;
using quadavan.Storage;
using quadavan.Zones;

namespace quadavan.Services;

abstract partial class ReportWorkerBase : IReportHandler
{
    /// <summary>
    /// Looks up localized text for report names, column headers, event names and durations. Every
    /// ExportToFile overload and GetFilters depends on it.
    /// </summary>
    protected ILocalizationSource _localizationSource;
    protected readonly IReportService _reportService;
    protected readonly ILordavoUserEmailer _userEmailer;
    /// <summary>
    /// Shared byte store for generated files. Run and SaveExcelFile both write into it under a
    /// token, and that token is what the notification or email carries.
    /// </summary>
    protected ITempFileCacheManager _tempFileCacheManager;
    protected ILogger _logger;

    /// <summary>
    /// Subclasses set this field. Its value both labels the PDF and, when it equals "LordaVo
    /// System", sends the report down the automatic email path in Run.
    /// </summary>
    protected string _reportGeneratorName = "LordaVo";
    /// <summary>
    /// Day/month/year with a 12-hour clock and AM/PM designator. Every use pairs it with the en-AU
    /// culture, so the designator text comes from that culture.
    /// </summary>
    protected const string AuDateTimeFormat = "dd/MM/yyyy h:mm:ss tt";

    /// <summary>
    /// Stores the injected collaborators for the subclass; nothing is validated here.
    /// </summary>
    public ReportWorkerBase(
        ILogger logger,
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
    /// Entry point each concrete worker implements. The generic overload below holds the shared
    /// output and delivery steps, which a subclass can call with its fetched results and PDF
    /// template path.
    /// </summary>
    public abstract Task Run(IList<ActionParameter> parameters, ReportType reportType, string extaInfo = null);

    public virtual async Task Run<T>(IList<ActionParameter> parameters, ReportType reportType, string pdfTemplatePath,
        List<T> results, string extraInfo)
    {
        // Multi-line text describing the active filters; it is printed on the PDF through the
        // Filters property.
        var filters = GetFilters(parameters);
        // Falls back to 1000 rows whenever the limit parameter yields null. The same default
        // appears in GetFilters and GetCommonReportFilters, so the printed limit matches the one
        // passed to the PDF.
        var outputLimit = ControlHelper.ParseParameterNumber(parameters, ActionParameterType.ReportOutputLimit) ?? 1000;
        // Only the label printed on the PDF uses this fallback; the email-or-notify decision below
        // reads the raw field.
        var generatorName = string.IsNullOrEmpty(_reportGeneratorName) ? "LordaVo" : _reportGeneratorName;
        // The localized report type name becomes both the PDF file name stem and the ReportName in
        // the notification.
        var reportName = _localizationSource.GetString(reportType.DeclaredName());

        // Both stay null unless a PDF is actually produced below.
        string fileToken = null;
        string fileName = null;
        // A missing or empty format means pdf. The later comparisons are exact and case-sensitive,
        // so a value such as "PDF" would not match "pdf".
        var fileFormat = ControlHelper.ParseParameter(parameters, ActionParameterType.ReportFileFormat);
        if (string.IsNullOrEmpty(fileFormat))
            fileFormat = "pdf";

        if (fileFormat == "pdf")
        {
            // Renders the results through the template at pdfTemplatePath. OutputLimit is handed
            // to the renderer rather than applied to results here.
            var fileBytes = DynamicPdfReport.DoPdfReport(new ReportOutputDto<T>
            {
                ReportData = results,
                GeneratorName = generatorName,
                GenerationTime = ConvertToLocalTime(DateTime.UtcNow, parameters, AuDateTimeFormat),
                Filters = filters,
                TemplatePath = pdfTemplatePath,
                OutputLimit = outputLimit,
            });

            // A null result ends the run early, so no email, notification or operator event
            // follows a failed render.
            if (fileBytes == null)
            {
                _logger.LogError("PDF generation failed - returned null. Template: " + pdfTemplatePath);
                return;
            }

            // The "N" format gives 32 hex digits with no hyphens, so each run gets its own cache
            // key.
            fileToken = Guid.NewGuid().ToString("N");
            _tempFileCacheManager.SetFile(fileToken, fileBytes);
            // Example: if the localized report name is "Asset List", the file name becomes "Asset
            // List.pdf".
            fileName = reportName + ".pdf";
        }

        // Only the exact value "LordaVo System" selects the automatic path that emails the file.
        // The field defaults to "LordaVo", so any subclass that leaves it unchanged takes the
        // manual path. The fallback on generatorName only changes the PDF label and never this
        // choice.
        if (_reportGeneratorName == "LordaVo System")
        {
            //Automatic report. Email the report file to users.
            await DoAutoReport(parameters, reportType, results, fileToken, fileName, extraInfo);
        }
        else
        {
            // The requesting user's id and the tenant come from the parameters; the tenant may be
            // null and is passed through as is.
            var userId = ControlHelper.ParseParameterNumber(parameters, ActionParameterType.ReportUserCode);
            var tenantId = ControlHelper.ParseParameterNumber(parameters, ActionParameterType.TenantId);
            // Without a user id the manual path sends nothing, and the cached PDF stays reachable
            // only by its token.
            if (userId != null)
            {
                //Manual report. Return a short message including token to run-report client. 
                await NotificationServiceClient.NotifyReportCompleteAsync(new ReportNotificationMsg
                {
                    UserId = userId.Value,
                    TenantId = tenantId,
                    ReportName = reportName,
                    FileName = fileName,
                    FileType = "application/pdf",
                    FileToken = fileToken,
                });
                // Raised after the notification, with the report name and file name joined by a
                // space as the event text.
                await EventServiceClient.RaiseOperatorEventAsync(EventCode.ReportCompleted, userId.Value,
                    $"{reportName} {fileName}", null);
            }
        }
    }

    /// <summary>
    /// Delivers the automatic report. For pdf it reuses the token Run cached. For excel it builds a
    /// new file, ignoring Run's PDF, and then emails it either to operators or to listed addresses.
    /// </summary>
    async Task DoAutoReport<T>(IList<ActionParameter> parameters, ReportType reportType, List<T> results,
        string fileToken, string fileName, string extraInfo)
    {
        // Reads the format again with the same empty-means-pdf rule as Run, so both methods agree
        // on which branch applies.
        var fileFormat = ControlHelper.ParseParameter(parameters, ActionParameterType.ReportFileFormat);
        if (string.IsNullOrEmpty(fileFormat))
            fileFormat = "pdf";

        var outputFile = new FileDto();
        // Only the exact value "excel" leads to a spreadsheet; any other value falls to the else
        // branch and reuses Run's token and name.
        if (fileFormat == "excel")
        {
            // History logs are exported from the rows already passed in. Every other type is
            // queried again from the report service using the parameters, so results goes unused
            // there.
            if (reportType == ReportType.HistoryLogs)
            {
                // Every item in results must be a HistoryLogDto; ConvertHistoryRecord depends on
                // that cast.
                var record = ConvertHistoryRecord(results);
                outputFile = await ExportToFile(record);
            }
            else
            {
                var input = new ReportDto
                {
                    ReportType = reportType,
                    Parameters = parameters
                };

                outputFile = await GenerateExcelReport(input);
            }
        }
        else
        {
            // Points the outgoing file at the PDF bytes Run stored; the emailer gets the token,
            // not the bytes.
            outputFile.FileType = "application/pdf";
            outputFile.FileToken = fileToken;
            outputFile.FileName = fileName;
        }

        // When this parameter holds text, it overrides delivery to operators entirely.
        var emailAddressesString =
            ControlHelper.ParseParameter(parameters, ActionParameterType.EmailReportToAdditionalEmailAddress);
        // Empty or whitespace-only input counts as absent and selects the operator list.
        if (string.IsNullOrWhiteSpace(emailAddressesString))
        {
            //Email to related operators
            var operatorIdList = GetOperatorIds(parameters);
            // Operator ids come from the parameters, and an empty subject string is passed.
            await _userEmailer.SendReportByOperators(operatorIdList, "", outputFile, extraInfo);
        }
        else
        {
            //Send to email addresses
            await _userEmailer.SendReportByEmailAddresses(new List<string> { emailAddressesString }, "", outputFile,
                extraInfo);
        }
    }

    /// <summary>
    /// Queries the report service for the requested type and converts the records to an XLSX file.
    /// A null input or a type not listed in the switch returns the FileDto from the parameterless
    /// constructor, and no file is written to the cache.
    /// </summary>
    public async Task<FileDto> GenerateExcelReport(ReportDto input)
    {
        var fileDto = new FileDto();
        if (input != null)
        {
            var parameters = input.Parameters;
            // Each case pairs one service query with the ExportToFile overload chosen by the
            // record type it returns. HistoryLogs has no case here because DoAutoReport converts
            // those rows itself.
            switch (input.ReportType)
            {
                case ReportType.CardholderAccess:
                    var cardholderAccess = await _reportService.GetCardholderAccessRecords(parameters);
                    fileDto = await ExportToFile(cardholderAccess);
                    break;
                case ReportType.CardholderDeviceAccess:
                    var cardholderDeviceAccesses = await _reportService.GetCardholderDeviceAccessRecords(parameters);
                    fileDto = await ExportToFile(cardholderDeviceAccesses);
                    break;
                case ReportType.CardholdersInMellalio:
                    var CardholdersInMellalioRecords = await _reportService.GetCardholderInMellalioRecords(parameters);
                    fileDto = await ExportToFile(CardholdersInMellalioRecords);
                    break;
                case ReportType.AssignedCredential:
                    var assignedCredentialRecords = await _reportService.GetAssignedCredentialRecords(parameters);
                    fileDto = await ExportToFile(assignedCredentialRecords);
                    break;
                case ReportType.UagSummary:
                    var uagRecords = await _reportService.GetUagRecords(parameters);
                    fileDto = await ExportToFile(uagRecords);
                    break;
                case ReportType.MellalioSummary:
                    var mellalioRecords = await _reportService.GetMellalioRecords(parameters);
                    fileDto = await ExportToFile(mellalioRecords);
                    break;
                case ReportType.CardholdersInUag:
                    var cardholdersInUagRecords = await _reportService.GetCardholdersInUagRecords(parameters);
                    fileDto = await ExportToFile(cardholdersInUagRecords);
                    break;
                case ReportType.AssetList:
                    var assetListReport = await _reportService.GetAssetRecords(parameters);
                    fileDto = await ExportToFile(assetListReport);
                    break;
                case ReportType.InactiveCardholders:
                    var inactiveReport = await _reportService.GetInactiveCardholderRecords(parameters);
                    fileDto = await ExportToFile(inactiveReport);
                    break;
                case ReportType.RegionOccupancy:
                    var regionOccupancyReport = await _reportService.GetRegionOccupancyRecords(parameters);
                    fileDto = await ExportToFile(regionOccupancyReport);
                    break;
                case ReportType.AllCardholdersAccess:
                    var allCardholdersAccessReport = await _reportService.GetAllCardholdersAccessRecords(parameters);
                    fileDto = await ExportToFile(allCardholdersAccessReport);
                    break;
            }
        }

        return fileDto;
    }

    #region ExportToFile

    /// <summary>
    /// One row per asset, eleven columns in this order. Column keys are localized strings, so if
    /// two keys localized to the same text, the dictionary initializer would throw on the duplicate
    /// key.
    /// </summary>
    private async Task<FileDto> ExportToFile(List<AssetReportDto> records)
    {
        var reportNameKey = $"{ReportType.AssetList}";
        var reportName = _localizationSource.GetString(reportNameKey);

        var filename = "AssetReport" + ".xlsx";
        var items = new List<Dictionary<string, object>>();
        // An empty list gives an empty item list, which is still saved as a workbook.
        foreach (var record in records)
        {
            items.Add(new Dictionary<string, object>
            {
                { _localizationSource.GetString("DeviceNumber"), record.Address },
                { _localizationSource.GetString("DeviceName"), record.Name },
                { _localizationSource.GetString("DeviceType"), record.TypeText },
                { _localizationSource.GetString("ControllerName"), record.ControllerName },
                { _localizationSource.GetString("AssetType"), record.AssetType },
                { _localizationSource.GetString("LastServiced"), record.LastServicedDate },
                { _localizationSource.GetString("NextServiceDue"), record.NextServiceDueDate },
                { _localizationSource.GetString("Manufacturer"), record.Manufacturer },
                { _localizationSource.GetString("ModelPartNumber"), record.ModelPartNumber },
                { _localizationSource.GetString("Description"), record.Description },
                { _localizationSource.GetString("InstalledBy"), record.InstalledBy }
            });
        }

        return await CreateExcelPackageAsync(filename, items);
    }

    /// <summary>
    /// Writes one row per cardholder detail, repeating the cardholder and UAG names on each row. A
    /// record with an empty CardholderDetails list adds no rows.
    /// </summary>
    public async Task<FileDto> ExportToFile(List<CardholderAccess> records)
    {
        var reportNameKey = $"{ReportType.CardholderAccess}";
        var reportName = _localizationSource.GetString(reportNameKey);
        var filename = "CardholderAccessReport.xlsx";
        var items = new List<Dictionary<string, object>>();
        foreach (var record in records)
        {
            foreach (var detail in record.CardholderDetails)
            {
                items.Add(new Dictionary<string, object>
                {
                    { _localizationSource.GetString("CardHolder"), record.CardholderName },
                    { _localizationSource.GetString("UAG_Name"), record.UagName },
                    { _localizationSource.GetString("ControllerName"), detail.ControllerName },
                    { _localizationSource.GetString("MELLALIO_Name"), detail.MellalioName },
                    { _localizationSource.GetString("UserNumber"), detail.UserNumbers }
                });
            }
        }

        return await CreateExcelPackageAsync(filename, items);
    }

    /// <summary>
    /// Nests controller, then device, then cardholder, producing one row per cardholder per device.
    /// Example: one controller with two devices of three cardholders each gives six rows that share
    /// the controller name.
    /// </summary>
    public async Task<FileDto> ExportToFile(List<CardholderDeviceAccess> records)
    {
        var reportNameKey = nameof(ReportType.CardholderDeviceAccessReport);
        var reportName = _localizationSource.GetString(reportNameKey);
        var filename = "CardholderDeviceAccessReport.xlsx";
        var items = new List<Dictionary<string, object>>();
        foreach (var record in records)
        {
            foreach (var device in record.DeviceCardholders)
            {
                foreach (var cardholder in device.Cardholders)
                {
                    items.Add(new Dictionary<string, object>
                    {
                        { _localizationSource.GetString("Controller"), record.ControllerName },
                        { _localizationSource.GetString("Device"), device.DeviceName },
                        { _localizationSource.GetString("CardHolder"), cardholder.CardholderName },
                        { _localizationSource.GetString("MELLALIO_Name"), cardholder.MellalioName },
                        { _localizationSource.GetString("Timezone"), cardholder.TimezoneName }
                    });
                }
            }
        }

        return await CreateExcelPackageAsync(filename, items);
    }

    /// <summary>
    /// Produces one row per cardholder under each MELLALIO of each controller.
    /// </summary>
    public async Task<FileDto> ExportToFile(List<CardholdersInMellalio> records)
    {
        var reportNameKey = nameof(ReportType.CardholderInMellalioReport);
        var reportName = _localizationSource.GetString(reportNameKey);
        var filename = "CardholderInMellalioReport.xlsx";
        var items = new List<Dictionary<string, object>>();
        foreach (var record in records)
        {
            foreach (var mellalio in record.MellalioCardholders)
            {
                foreach (var cardholder in mellalio.Cardholders)
                {
                    items.Add(new Dictionary<string, object>
                    {
                        { _localizationSource.GetString("Controller"), record.ControllerName },
                        { _localizationSource.GetString("Mellalio"), mellalio.MellalioName },
                        { _localizationSource.GetString("CardHolder"), cardholder.CardholderName }
                    });
                }
            }
        }

        return await CreateExcelPackageAsync(filename, items);
    }
    
    /// <summary>
    /// The AssignedCardholder column is filled from the record's ExtraInfo property.
    /// </summary>
    public async Task<FileDto> ExportToFile(List<CredentialForViewDto> records)
    {
        var reportNameKey = nameof(ReportType.AssignedCredentialReport);
        var reportName = _localizationSource.GetString(reportNameKey);
        var filename = "AssignedCredentialReport" + ".xlsx";
        var items = new List<Dictionary<string, object>>();
        foreach (var record in records)
        {
            items.Add(new Dictionary<string, object>
            {
                { _localizationSource.GetString("CredentialName"), record.Name },
                { _localizationSource.GetString("CredentialFormat"), record.Technology },
                { _localizationSource.GetString("CrdentialSiteCode"), record.SiteCode },
                { _localizationSource.GetString("CredentialCardNumber"), record.CardNo },
                { _localizationSource.GetString("CredentialStatus"), record.Status },
                { _localizationSource.GetString("AssignedCardholder"), record.ExtraInfo },
            });
        }

        return await CreateExcelPackageAsync(filename, items);
    }

    /// <summary>
    /// One row per summary record, with the UAG, controller and assigned MELLALIO names.
    /// </summary>
    public async Task<FileDto> ExportToFile(List<UAGSummary> records)
    {
        var reportNameKey = $"{ReportType.UagSummary}";
        var reportName = _localizationSource.GetString(reportNameKey);
        var filename = "UagSummaryReport" + ".xlsx";
        var items = new List<Dictionary<string, object>>();
        foreach (var record in records)
        {
            items.Add(new Dictionary<string, object>
            {
                { _localizationSource.GetString("UAG_Name"), record.UagName },
                { _localizationSource.GetString("ControllerName"), record.ControllerName },
                { _localizationSource.GetString("AssignedMellalioName"), record.AssignedMellalioName }
            });
        }

        return await CreateExcelPackageAsync(filename, items);
    }

    /// <summary>
    /// One row per record, carrying its alarm, door and floor group names alongside the controller
    /// and MELLALIO names.
    /// </summary>
    public async Task<FileDto> ExportToFile(List<MELLALIOSummary> records)
    {
        var reportNameKey = $"{ReportType.MellalioSummary}";
        var reportName = _localizationSource.GetString(reportNameKey);
        var filename = "MellalioSummaryReport" + ".xlsx";
        var items = new List<Dictionary<string, object>>();
        foreach (var record in records)
        {
            items.Add(new Dictionary<string, object>
            {
                { _localizationSource.GetString("ControllerName"), record.ControllerName },
                { _localizationSource.GetString("MELLALIO_Name"), record.MellalioName },
                { _localizationSource.GetString("AlarmGroupName"), record.AlarmGroupName },
                { _localizationSource.GetString("DoorGroupName"), record.DoorGroupName },
                { _localizationSource.GetString("FloorGroupName"), record.FloorGroupName }
            });
        }

        return await CreateExcelPackageAsync(filename, items);
    }

    /// <summary>
    /// Expands each UAG into one row per cardholder name; a UAG with no cardholders adds no rows.
    /// </summary>
    public async Task<FileDto> ExportToFile(List<CardholdersInUag> records)
    {
        var reportNameKey = $"{ReportType.CardholdersInUag}";
        var reportName = _localizationSource.GetString(reportNameKey);
        var filename = "CardholdersInUagReport" + ".xlsx";
        var items = new List<Dictionary<string, object>>();
        foreach (var record in records)
        {
            foreach (var cardholder in record.CardholderNames)
            {
                items.Add(new Dictionary<string, object>
                {
                    { _localizationSource.GetString("UAG_Name"), record.UagName },
                    { _localizationSource.GetString("CardHolders"), cardholder.CardholderName }
                });
            }
        }

        return await CreateExcelPackageAsync(filename, items);
    }

    /// <summary>
    /// DaysInactive and Expired are written as raw values, and MiniExcel decides how each is shown
    /// in the cell.
    /// </summary>
    public async Task<FileDto> ExportToFile(List<InactiveCardholder> records)
    {
        var reportNameKey = nameof(ReportType.InactiveCardholderReport);
        var reportName = _localizationSource.GetString(reportNameKey);
        var filename = "InactiveCardholderReport" + ".xlsx";
        var items = new List<Dictionary<string, object>>();
        foreach (var record in records)
        {
            items.Add(new Dictionary<string, object>
            {
                { _localizationSource.GetString("CardholderName"), record.CardholderName },
                { _localizationSource.GetString("DaysInactive"), record.DaysInactive },
                { _localizationSource.GetString("Expired"), record.Expired }
            });
        }

        return await CreateExcelPackageAsync(filename, items);
    }

    /// <summary>
    /// Writes one row per cardholder activity, repeating the region's name, notes and occupancy
    /// count on each row. Every activity must carry a DateTimeEntered value, because .Value is read
    /// without a null check.
    /// </summary>
    public async Task<FileDto> ExportToFile(List<RegionOccupancyReportDto> regionOccupancies)
    {
        var reportNameKey = $"{ReportType.RegionOccupancy}";
        var reportName = _localizationSource.GetString(reportNameKey);
        var filename = "RegionOccupancy" + ".xlsx";
        var items = new List<Dictionary<string, object>>();
        foreach (var regionOccupancy in regionOccupancies)
        {
            foreach (var cardholder in regionOccupancy.CardholderActivities)
            {
                items.Add(new Dictionary<string, object>
                {
                    { _localizationSource.GetString("RegionName"), regionOccupancy.Name },
                    { _localizationSource.GetString("Notes"), regionOccupancy.Notes },
                    { _localizationSource.GetString("CardholdrsInRegion"), regionOccupancy.CardholdersInRegion },
                    { _localizationSource.GetString("FirstName"), cardholder.FirstName },
                    { _localizationSource.GetString("LastName"), cardholder.LastName },
                    {
                        _localizationSource.GetString("DateTimeEntered"), cardholder.DateTimeEntered.Value
                            .ToString(AuDateTimeFormat, new CultureInfo("en-AU"))
                    },
                    { _localizationSource.GetString("DoorName"), cardholder.DoorName }
                });
            }
        }

        return await CreateExcelPackageAsync(filename, items);
    }

    /// <summary>
    /// Flat variant with one row per occupancy entry. It takes the same columns and the same
    /// DateTimeEntered requirement as the nested overload above.
    /// </summary>
    public async Task<FileDto> ExportToFile(List<RegionOccupancyDto> regionOccupancies)
    {
        var reportNameKey = $"{ReportType.RegionOccupancy}";
        var reportName = _localizationSource.GetString(reportNameKey);
        var filename = "RegionOccupancy" + ".xlsx";
        var items = new List<Dictionary<string, object>>();
        foreach (var regionOccupancy in regionOccupancies)
        {
            items.Add(new Dictionary<string, object>
            {
                { _localizationSource.GetString("RegionName"), regionOccupancy.Name },
                { _localizationSource.GetString("Notes"), regionOccupancy.Notes },
                { _localizationSource.GetString("CardholdrsInRegion"), regionOccupancy.CardholdersInRegion },
                { _localizationSource.GetString("FirstName"), regionOccupancy.FirstName },
                { _localizationSource.GetString("LastName"), regionOccupancy.LastName },
                {
                    _localizationSource.GetString("DateTimeEntered"),
                    regionOccupancy.DateTimeEntered.Value.ToString(AuDateTimeFormat, new CultureInfo("en-AU"))
                },
                { _localizationSource.GetString("DoorName"), regionOccupancy.DoorName }
            });
        }

        return await CreateExcelPackageAsync(filename, items);
    }

    /// <summary>
    /// Dates are written as day/month/year only, with no time of day. CreationTime has already been
    /// shifted to local time by ConvertHistoryRecord.
    /// </summary>
    public async Task<FileDto> ExportToFile(List<GetHistoryLogForViewDto> historyLogs)
    {
        var reportNameKey = $"{ReportType.HistoryLogs}";
        var reportName = _localizationSource.GetString(reportNameKey);

        var filename = "HistoryLogs" + ".xlsx";
        var items = new List<Dictionary<string, object>>();
        foreach (var historyLog in historyLogs)
        {
            items.Add(new Dictionary<string, object>
            {
                {
                    _localizationSource.GetString("SystemTime"),
                    historyLog.HistoryLog.CreationTime.ToString("dd/MM/yyyy", new CultureInfo("en-AU"))
                },
                {
                    _localizationSource.GetString("DeviceTime"),
                    historyLog.HistoryLog.DeviceTime?.ToString("dd/MM/yyyy", new CultureInfo("en-AU"))
                },
                {
                    _localizationSource.GetString("DeviceType"),
                    _localizationSource.GetString(historyLog.HistoryLog.DeviceType.DeclaredName())
                },
                { _localizationSource.GetString("DeviceName"), historyLog.HistoryLog.DeviceName },
                { _localizationSource.GetString("DeviceNumber"), historyLog.HistoryLog.DeviceAddress },
                { _localizationSource.GetString("EventDescription"), historyLog.HistoryLog.EventDescription }
            });
        }

        return await CreateExcelPackageAsync(filename, items);
    }

    /// <summary>
    /// Builds a matrix with eight fixed columns followed by one column per device, named Dev0, Dev1
    /// and so on. Three descriptive rows sit above the data rows. Example: with two devices every
    /// row has ten keys, and a cardholder with access to device index 1 only gets "" under Dev0 and
    /// "x" under Dev1.
    /// </summary>
    public async Task<FileDto> ExportToFile(AllCardholdersAccessReport report)
    {
        var filename = "AllCardholdersAccessAuditReport.xlsx";
        var devices = report.DeviceColumns;
        var records = report.Records;

        var items = new List<Dictionary<string, object>>();

        // Row 1: DeviceType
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
        // Every row must receive the same Dev keys in the same order, so each loop runs over the
        // full devices count.
        for (var i = 0; i < devices.Count; i++)
            row0[$"Dev{i}"] = devices[i].DeviceType;
        items.Add(row0);

        // Row 2: ControllerName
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
        for (var i = 0; i < devices.Count; i++)
            row1[$"Dev{i}"] = devices[i].ControllerName;
        items.Add(row1);

        // Row 3: DeviceName (+ header labels)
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
        for (var i = 0; i < devices.Count; i++)
            row2[$"Dev{i}"] = devices[i].DeviceName;
        items.Add(row2);

        // Data rows
        foreach (var record in records)
        {
            // Null text fields become empty strings so every cell in a data row has a value.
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
            for (var i = 0; i < devices.Count; i++)
                row[$"Dev{i}"] = record.DeviceAccess != null && record.DeviceAccess.ContainsKey(i) ? "x" : "";
            items.Add(row);
        }

        return await CreateExcelPackageAsync(filename, items);
    }

    #endregion

    #region Save file

    /// <summary>
    /// Wraps synchronous work in a completed task. SaveExcelFile stores the bytes under
    /// file.FileToken, so the FileDto constructor has to supply that token for the file to be
    /// retrievable.
    /// </summary>
    Task<FileDto> CreateExcelPackageAsync(string fileName, List<Dictionary<string, object>> items)
    {
        // MIME type for XLSX workbooks, carried on the returned FileDto for downloads and emails.
        var t = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
        var file = new FileDto(fileName, t);
        SaveExcelFile(items, file);

        return Task.FromResult(file);
    }

    /// <summary>
    /// Writes the rows as a single sheet with MiniExcel, which takes the column layout from the
    /// dictionary keys. It then copies the whole buffer into the temp file cache.
    /// </summary>
    private void SaveExcelFile(List<Dictionary<string, object>> items, FileDto file)
    {
        const ExcelType excelType = ExcelType.XLSX;
        const string sheetName = "Sheet1";
        using (var stream = new MemoryStream())
        {
            // With printHeader set, the dictionary keys appear as the sheet's top line above the
            // first row of data.
            stream.SaveAs(items, printHeader: true, sheetName, excelType);
            stream.Seek(0, SeekOrigin.Begin);
            _tempFileCacheManager.SetFile(file.FileToken, stream.ToArray());
        }
    }

    #endregion

    #region Tool methods

    /// <summary>
    /// Converts a UTC time to the timezone named in the report parameters and formats it with the
    /// en-AU culture. Being static, it depends only on its arguments.
    /// </summary>
    public static string ConvertToLocalTime(DateTime utcDateTime, IList<ActionParameter> parameters,
        string dateTimeFormat = "dd/MM/yyyy h:mm:ss tt")
    {
        var timezoneName = ControlHelper.ParseParameter(parameters, ActionParameterType.ReportTimezoneName);
        return ControlHelper.ConvertToLocalTime(utcDateTime, timezoneName).ToString(dateTimeFormat,
            new CultureInfo("en-AU"));
    }

    /// <summary>
    /// Builds the text block printed on the PDF, one "Label: value" line per active filter, each
    /// ending in CRLF. Numeric filters equal to 0 or null are treated as unset and print no line,
    /// and the record limit line always appears.
    /// </summary>
    protected virtual string GetFilters(IList<ActionParameter> parameters)
    {
        var startTime = ControlHelper.ParseParameterDateTime(parameters, ActionParameterType.FilterStartTime, true);
        var endTime = ControlHelper.ParseParameterDateTime(parameters, ActionParameterType.FilterEndTime, true);
        var textFilter = ControlHelper.ParseParameter(parameters, ActionParameterType.FilterText);
        var regionIdFilter = ControlHelper.ParseParameterNumber(parameters, ActionParameterType.FilterRegion);
        var siteIdFilter = ControlHelper.ParseParameterNumber(parameters, ActionParameterType.FilterSite);

        var operatorIdFilter = ControlHelper.ParseParameterNumber(parameters, ActionParameterType.FilterAssocOperator);
        var cardholderIdFilter =
            ControlHelper.ParseParameterNumber(parameters, ActionParameterType.FilterAssocCardholder);
        var cardholderIdListFilter =
            ControlHelper.ParseParameterNumber(parameters, ActionParameterType.FilterAssocCardholderMultiple);
        var eventCodeFilter = ControlHelper.ParseParameterNumber(parameters, ActionParameterType.FilterEventType);
        var deviceEventCodeFilter =
            ControlHelper.ParseParameterNumber(parameters, ActionParameterType.FilterEventTypeOnDevice);
        var startDeviceTypeFilter =
            ControlHelper.ParseParameterNumber(parameters, ActionParameterType.FilterStartDeviceType);
        var outputLimit = ControlHelper.ParseParameterNumber(parameters, ActionParameterType.ReportOutputLimit) ?? 1000;
        // The flag is on only when the parameter parses to exactly 1; any other value, or none,
        // means system time.
        var useDeviceTimeFilter =
            ControlHelper.ParseParameterNumber(parameters, ActionParameterType.UseDeviceTimeFlag) == 1;
        var duration = ControlHelper.ParseParameter(parameters, ActionParameterType.Duration);
        // A Duration of None is dropped. Any other duration clears the explicit start and end
        // times, so only the relative span is printed. Example: with TimePickerCount 3, the line
        // reads "Duration: 3" followed by the localized text for "Duration" plus the parameter
        // value.
        if (!duration.IsNullOrEmpty())
        {
            if (duration == $"{DurationType.None}")
            {
                duration = null;
            }
            else
            {
                // A missing count defaults to 1.
                var count = ControlHelper.ParseParameterNumber(parameters, ActionParameterType.TimePickerCount) ?? 1;
                startTime = endTime = null;
                var durationName = _localizationSource.GetString("Duration" + duration);
                duration = $"{count} {durationName}";
            }
        }

        // The time filter type line appears only when an explicit start or end time survives the
        // duration step.
        var hasCustomFilter = startTime != null || endTime != null;
        var timeTypeName = useDeviceTimeFilter ? "Device" : "System";
        var timeTypeFilter = hasCustomFilter ? $"Time filter type: {timeTypeName}\r\n" : "";
        var deviceEventTypeName = "";
        if (deviceEventCodeFilter != null)
        {
            var eventCode = (EventCode)deviceEventCodeFilter.Value;
            // Event names are looked up under the key "E" followed by the enum member name.
            deviceEventTypeName = _localizationSource.GetString($"E{eventCode}");
        }

        var eventTypeName = "";
        if (eventCodeFilter != null)
        {
            var eventCode = (EventCode)eventCodeFilter.Value;
            eventTypeName = _localizationSource.GetString($"E{eventCode}");
        }

        var deviceTypeName = "";
        if (startDeviceTypeFilter != null)
        {
            var eventCode = (DeviceType)startDeviceTypeFilter.Value;
            // Device type names are looked up under the plain enum member name.
            deviceTypeName = _localizationSource.GetString($"{eventCode}");
        }

        var regionName = GetRegionName(regionIdFilter);
        var siteName = GetSiteName(siteIdFilter);
        var operatorName = GetOperatorName(operatorIdFilter);
        // When both cardholder filters are present, the multiple-cardholder value takes priority
        // for the name lookup.
        var cardHolderName = GetCardholderName(cardholderIdListFilter ?? cardholderIdFilter);
        // The output limit is discarded here because it was already read above with the same
        // default.
        GetCommonReportFilters(parameters, out var sendToRegionFilter, out var emailToOperatorIdFilter, out var _,
            out var sendToRegionName, out var emailToOperatorName);

        return new StringBuilder()
            .Append(timeTypeFilter)
            .Append(startTime != null
                ? $"Start time: {ConvertToLocalTime(startTime.Value, parameters, AuDateTimeFormat)}\r\n"
                : "")
            .Append(
                endTime != null ? $"End time: {ConvertToLocalTime(endTime.Value, parameters, AuDateTimeFormat)}\r\n" :
                "")
            .Append(string.IsNullOrEmpty(duration) ? "" : $"Duration: {duration}\r\n")
            .Append(string.IsNullOrEmpty(textFilter) ? "" : $"Text: {textFilter}\r\n")
            .Append(cardholderIdFilter is not (null or 0) && string.IsNullOrEmpty(cardHolderName) ? $"User: {cardholderIdFilter}\r\n" : "")
            .Append(cardholderIdListFilter is not (null or 0) || cardholderIdFilter is not (null or 0) ? $"Cardholder: {cardHolderName}\r\n" : "")
            .Append(operatorIdFilter is not (null or 0) ? "Operator: " + operatorName + "\r\n" : "")
            .Append(eventCodeFilter is not (null or 0) ? "Event type: " + eventTypeName + "\r\n" : "")
            .Append(deviceEventCodeFilter is not (null or 0) ? "Event type: " + deviceEventTypeName + "\r\n" : "")
            .Append(startDeviceTypeFilter is not (null or 0) ? "Device type: " + deviceTypeName + "\r\n" : "")
            .Append(regionIdFilter is not (null or 0) ? "Region: " + regionName + "\r\n" : "")
            .Append(siteIdFilter is not (null or 0) ? "Site: " + siteName + "\r\n" : "")
            .Append($"Record limit: {outputLimit}\r\n")
            .Append(sendToRegionFilter is not (null or 0) ? "Send to region: " + sendToRegionName + "\r\n" : "")
            .Append(emailToOperatorIdFilter is not (null or 0) ? "Email to operator: " + emailToOperatorName + "\r\n" : "")
            .ToString();
    }

    /// <summary>
    /// Reads the delivery-related filters shared across reports and resolves their ids to display
    /// names. Missing numbers stay null, and the output limit falls back to 1000.
    /// </summary>
    protected void GetCommonReportFilters(IList<ActionParameter> parameters,
        out int? sendToRegionFilter,
        out int? emailToOperatorIdFilter,
        out int outputLimit,
        out string sendToRegionName,
        out string emailToOperatorName)
    {
        sendToRegionFilter = ControlHelper.ParseParameterNumber(parameters, ActionParameterType.SendToRegion);
        emailToOperatorIdFilter =
            ControlHelper.ParseParameterNumber(parameters, ActionParameterType.EmailReportToOperator);
        outputLimit = ControlHelper.ParseParameterNumber(parameters, ActionParameterType.ReportOutputLimit) ?? 1000;
        sendToRegionName = GetRegionName(sendToRegionFilter);
        emailToOperatorName = GetOperatorName(emailToOperatorIdFilter);
    }

    /// <summary>
    /// Returns null for a null id, an unknown id, an internal region or the region named
    /// FullAccessRegion. Each lookup opens and disposes its own database context.
    /// </summary>
    protected string GetRegionName(int? regionIdFilter)
    {
        string regionName = null;
        if (regionIdFilter != null)
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                regionName = db.Regions
                    .Where(r => r.Internal == false && r.Name != "FullAccessRegion" && r.Id == regionIdFilter)
                    .Select(r => r.Name).FirstOrDefault();
            }

        return regionName;
    }

    /// <summary>
    /// Each call opens its own context, and a null or unknown id returns null.
    /// </summary>
    protected string GetSiteName(int? siteIdFilter)
    {
        string siteName = null;
        if (siteIdFilter != null)
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                siteName = db.Sites.Where(s => s.Id == siteIdFilter).Select(s => s.Name).FirstOrDefault();
            }

        return siteName;
    }

    /// <summary>
    /// Like GetSiteName but against the Devices table.
    /// </summary>
    protected string GetDeviceName(int? deviceIdFilter)
    {
        string deviceName = null;
        if (deviceIdFilter != null)
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                deviceName = db.Devices.Where(s => s.Id == deviceIdFilter).Select(s => s.Name).FirstOrDefault();
            }

        return deviceName;
    }

    /// <summary>
    /// Returns the device name prefixed with " : " so callers can append it to other text directly.
    /// A null, zero or negative id, or no match, gives an empty string, because a lifted comparison
    /// with null is false.
    /// </summary>
    protected string GetAccessGroupName(int? deviceIdFilter)
    {
        if (deviceIdFilter > 0)
        {
            using var db = quadavanServiceDbContext.CreateDbContext();
            var mellalio = db.Devices.Where(g => g.Id == deviceIdFilter).FirstOrDefault();
            return mellalio == null ? "" : $" : {mellalio.Name}";
        }

        return "";
    }

    /// <summary>
    /// Reads ControllerAccessGroups rather than Devices, and returns an empty string, never null,
    /// when the id is missing or unmatched.
    /// </summary>
    protected string GetMellalioName(int? mellalioId)
    {
        if (mellalioId > 0)
        {
            using var db = quadavanServiceDbContext.CreateDbContext();
            var mellalio = db.ControllerAccessGroups.Where(g => g.Id == mellalioId).FirstOrDefault();
            return mellalio?.Name ?? "";
        }

        return "";
    }

    /// <summary>
    /// Reads the operator name from the in-memory device cache through a uid built from the
    /// operator type, a zero second part and the id, with no database query. It returns null when
    /// the id is null or not cached.
    /// </summary>
    protected string GetOperatorName(int? operatorIdFilter)
    {
        if (operatorIdFilter != null)
        {
            var uid = UidHelper.BuildDeviceUid(DeviceType.Operator, 0, operatorIdFilter.Value);
            var info = CachedManager.Instance.GetDeviceInfo(uid);
            if (info != null)
                return info.Name;
        }

        return null;
    }

    /// <summary>
    /// Formats the name as "Last, First", or the last name alone when the first name is blank. A
    /// null or unknown id returns null, which GetFilters treats as an empty name.
    /// </summary>
    protected string GetCardholderName(int? cardholderIdFilter)
    {
        if (cardholderIdFilter != null)
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                var c = db.CardHolders.FirstOrDefault(x => x.Id == cardholderIdFilter);
                if (c != null)
                    return string.IsNullOrWhiteSpace(c.FirstName) ? c.LastName : $"{c.LastName}, {c.FirstName}";
            }

        return null;
    }

    protected string GetResourcePath(string inputFileName)
    {
        // Templates are resolved under LordaVo/Resources below the application base directory.
        var templateFolder = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LordaVo", "Resources");
        // Logs the resolved path so a missing template can be traced; the file's existence is not
        // checked.
        var pdfTemplatePath = Path.Combine(templateFolder, inputFileName);
        _logger.LogInformation("GetResourcePath: " + pdfTemplatePath + ".");
        return pdfTemplatePath;
    }

    /// <summary>
    /// Copies history log rows into view DTOs for the Excel export. Every item must be a
    /// HistoryLogDto, because the "as" cast yields null for anything else and the next line then
    /// throws. CreationTime is marked as UTC and converted to the server's local time, not to the
    /// report timezone parameter.
    /// </summary>
    private List<GetHistoryLogForViewDto> ConvertHistoryRecord<T>(List<T> historyLogs)
    {
        var returnRecords = new List<GetHistoryLogForViewDto>();
        foreach (var item in historyLogs)
        {
            var level = item as HistoryLogDto;
            var eventCode = (EventCode)level.EventCode;
            var record = new HistoryLogDto
            {
                Id = level.Id,
                DeviceType = level.DeviceType,
                DeviceAddress = level.DeviceAddress,
                DeviceName = level.DeviceName,
                EventDescription = level.EventDescription,
                EventCode = level.EventCode,
                CreationTime = CommonHelper.ApplyUtcDateTimeKind(level.CreationTime).Value,
                DeviceTime = level.DeviceTime,
                EventText = eventCode.ToString(),
                TypeText = level.DeviceType.ToString(),
            };
            // The UTC kind set above is what lets ToLocalTime shift the value, instead of treating
            // it as already local.
            record.CreationTime = record.CreationTime.ToLocalTime();
            returnRecords.Add(new GetHistoryLogForViewDto
            {
                HistoryLog = record
            });
        }

        return returnRecords;
    }

    #endregion
}
