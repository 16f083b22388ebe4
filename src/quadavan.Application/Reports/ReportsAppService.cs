/*
 * Serves report features for an ABP application: listing the report templates the caller may use,
 * running reports through the report client or into Excel files, e-mailing scheduled results to
 * operators, and storing report templates. Templates are kept as Device rows of type Report, whose
 * Address holds the report type and whose Identity holds the template serialized as JSON.
 * Scheduled runs first pass through PrepareParametersForAutoReport, which adds a fixed full name,
 * a default operator and a region filter. GetOperatorsToEmail then picks recipients by their
 * region permissions. Create and Update derive a template's UID from its database id, so the id
 * must exist before the UID and Identity are written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.Application.Services.Dto;
using Microsoft.Extensions.Logging;
using quadavan.Authorization.Users;
using quadavan.Dto;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.Entities.Exporting;
using quadavan.Reports.Dtos;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Shared;
using quadavan.Services;
using IListAppService = quadavan.Entities.IListAppService;
using IHistoryLogsAppService = quadavan.Entities.IHistoryLogsAppService;
using quadavan.EntityFrameworkCore;
using NUglify.Helpers;
using quadavan.Authorization;

namespace quadavan.Reports
{
    /// <summary>
    /// ABP admits a caller holding either permission; the three template-writing methods add their
    /// own Pages_Reports requirement.
    /// </summary>
    [AbpAuthorize(AppPermissions.Pages_Reports, AppPermissions.Pages_HistoryLogs)]
    public class ReportsAppService : LordavoAppServiceBase, IReportAppService
    {
        /// <summary>
        /// Source of the record lists for every Excel report type except history logs, which come
        /// from _historyLogsAppService.
        /// </summary>
        private readonly IReportService _reportService;
        /// <summary>
        /// One exporter per report type; GenerateExcelReport pairs each with the matching
        /// _reportService query.
        /// </summary>
        private readonly IMellalioSummaryReportExcelExporter _mellalioSummaryReportExcelExporter;
        private readonly IUagSummaryReportExcelExporter _uagSummaryReportExcelExporter;
        private readonly IAssignedCredentialReportExcelExporter _assignedCredentialReportExcelExporter;
        private readonly ICardholderInUagReportExcelExporter _cardholderInUagReportExcelExporter;
        private readonly ICardholderAccessReportExcelExporter _cardholderAccessReportExcelExporter;
        private readonly ICardholderDeviceAccessReportExcelExporter _cardholderDeviceAccessReportExcelExporter;
        private readonly ICardholderInMellalioReportExcelExporter _cardholderInMellalioReportExcelExporter;
        private readonly IAssetReportExcelExporter _assetReportExcelExporter;
        private readonly IInactiveCardholderReportExcelExporter _inactiveCardholderReportExcelExporter;
        private readonly IRegionOccupancyExcelExporter _regionOccupancyReportExcelExporter;
        private readonly IHistoryLogsAppService _historyLogsAppService;
        /// <summary>
        /// Report templates live here as Device rows with Type Report; Address carries the
        /// ReportType value and Identity the template JSON.
        /// </summary>
        private readonly IRepository<Device> _deviceRepository;
        private readonly IRepository<DeviceConfig> _deviceConfigRepository;
        private readonly IRepository<CustomMap> _customMapRepository;
        private readonly IListAppService _listAppService;
        private readonly quadavan.Authorization.Users.ILordavoUserEmailer _userEmailer;
        /// <summary>
        /// Taken from the shared service logger rather than injected; as a field initializer it is
        /// set before the constructor body runs.
        /// </summary>
        private readonly ILogger _logger = ServiceLogger.Instance.GetLogger();

        /// <summary>
        /// ReportsAppService constructor
        /// </summary>
        public ReportsAppService(
            IServiceResourceManager serviceResourceManager, 
            IServicePermissionManager servicePermissionManager, 
            IReportService reportService,
            IMellalioSummaryReportExcelExporter mellalioSummaryReportExcelExporter,
            IUagSummaryReportExcelExporter uagSummaryReportExcelExporter,
            IAssignedCredentialReportExcelExporter assignedCredentialReportExcelExporter,
            ICardholderInUagReportExcelExporter cardholderInUagReportExcelExporter,
            IAssetReportExcelExporter assetReportExcelExporter,
            IInactiveCardholderReportExcelExporter inactiveCardholderReportExcelExporter,
            IRegionOccupancyExcelExporter regionOccupancyReportExcelExporter,
            IHistoryLogsAppService historyLogsAppService,
            ICardholderAccessReportExcelExporter cardholderAccessReportExcelExporter,
            ICardholderDeviceAccessReportExcelExporter cardholderDeviceAccessReportExcelExporter,
            ICardholderInMellalioReportExcelExporter cardholderInMellalioReportExcelExporter,
            IRepository<Device> deviceRepository,
            IRepository<DeviceConfig> deviceConfigRepository,
            IRepository<CustomMap> customMapRepository,
            quadavan.Authorization.Users.ILordavoUserEmailer userEmailer,
            IListAppService listAppService)
        {
            _serviceResourceManager = serviceResourceManager;
            _servicePermissionManager = servicePermissionManager;
            _reportService = reportService;
            _mellalioSummaryReportExcelExporter = mellalioSummaryReportExcelExporter;
            _uagSummaryReportExcelExporter = uagSummaryReportExcelExporter;
            _assignedCredentialReportExcelExporter = assignedCredentialReportExcelExporter;
            _cardholderInUagReportExcelExporter = cardholderInUagReportExcelExporter;
            _cardholderAccessReportExcelExporter = cardholderAccessReportExcelExporter;
            _cardholderDeviceAccessReportExcelExporter = cardholderDeviceAccessReportExcelExporter;
            _cardholderInMellalioReportExcelExporter = cardholderInMellalioReportExcelExporter;
            _assetReportExcelExporter = assetReportExcelExporter;
            _inactiveCardholderReportExcelExporter = inactiveCardholderReportExcelExporter;
            _regionOccupancyReportExcelExporter = regionOccupancyReportExcelExporter;
            _historyLogsAppService = historyLogsAppService;
            _deviceRepository = deviceRepository;
            _deviceConfigRepository = deviceConfigRepository;
            _customMapRepository = customMapRepository;
            _listAppService = listAppService;
            _userEmailer = userEmailer;
        }

        /// <summary>
        /// Get all report templates
        /// </summary>
        /// <returns>List of <see cref="ReportTemplateInfo"/></returns>
        public Task<ReportTemplatesDto> GetAllReportTemplates()
        {
            // The manager returns every template; the loop below keeps only those whose Permission
            // the current user holds. A null list yields an empty result rather than an error.
            var lst = _serviceResourceManager.GetAllReportTemplates();

            // The work is synchronous, so the result is set on a TaskCompletionSource and an
            // already-completed task is returned.
            TaskCompletionSource<ReportTemplatesDto> task = new TaskCompletionSource<ReportTemplatesDto>();
            ReportTemplatesDto reportTemplates = new ReportTemplatesDto();

            List<ReportTemplateInfo> rptOutput = new List<ReportTemplateInfo>();

            if (lst != null)
            {
                lst.ForEach(rpt => 
                {
                    if (PermissionChecker.IsGranted(rpt.Permission))
                    {
                        rptOutput.Add(rpt);
                    }
                });
            }

            reportTemplates.ReportTemplates = rptOutput.OrderBy(x => x.ReportName).ToList();
            task.SetResult(reportTemplates);
            return task.Task;
        }

        /// <summary>
        /// Generate report
        /// </summary>
        /// <returns><c>true</c> if successful</returns>
        public async Task<bool> GenerateReport(ReportDto input)
        {
            // The caller's user id, tenant id and full name are appended to the parameter list so
            // the report service knows who asked for the run. input.Parameters must not be null.
            // Entries of these types that are already present stay alongside the new ones.
            input.Parameters.Add(new ActionParameter
            {
                ActionParameterType = ActionParameterType.UserId,
                Value = GetCurrentUser().Id.ToString()
            });

            input.Parameters.Add(new ActionParameter
            {
                ActionParameterType = ActionParameterType.TenantId,
                Value = GetCurrentUser().TenantId.ToString()
            });

            input.Parameters.Add(new ActionParameter
            {
                ActionParameterType = ActionParameterType.FullName,
                Value = GetCurrentUser().FullName
            });

            // Returns the boolean the report client gives for the request.
            return await ReportServiceClient.GenerateReportAsync(input);
        }

        /// <summary>
        /// Generate report
        /// </summary>
        /// <returns><c>true</c> if successful</returns>
        public async Task<bool> GenerateAndSendReport(ReportTemplateDto input)
        {
            // The ?. keeps this line from throwing when Parameters is null; that case is then
            // rejected on the next line.
            var pType = input.Parameters?.FirstOrDefault(p => p.ActionParameterType == ActionParameterType.OutputFormat);

            // Only PDF templates are handled here. An "excel" template goes through
            // GenerateAndSendExcelReport, and any other format returns false without running
            // anything.
            if (input.Parameters == null || pType?.Value != "pdf") return false;
            
            // Must run first, because it may fill the OperatorId and FilterRegionIds entries that
            // the parsing below reads.
            await PrepareParametersForAutoReport(input);

            // The single-region filter from FilterRegionId is expanded by GetRegionIdsFilterAsync
            // into the list used to choose recipients.
            int? regionIdFilter = ControlHelper.ParseParameterNumber(input.Parameters, ActionParameterType.FilterRegionId);
            List<int> regionIdsFilter = await this.GetRegionIdsFilterAsync(regionIdFilter);
            int? opId = ControlHelper.ParseParameterNumber(input.Parameters, ActionParameterType.OperatorId);
            List<User> opList = await GetOperatorsToEmail(regionIdsFilter, opId);
            // The list sent to the report service holds the region ids, then 0, then the user ids
            // of the chosen operators. Example: regions [3,5] and operator users 7 and 9 give
            // [3,5,0,7,9]. With a null region filter and no operators it is just [0]. User ids are
            // long and are narrowed to int.
            var rIds = new List<int>();
            if (regionIdsFilter != null) rIds.AddRange(regionIdsFilter);
            rIds.Add(0);
            if (opList != null) rIds.AddRange(opList.Select(o => (int)o.Id).ToList());
            var pFilter = input.Parameters.Where(p => p.ActionParameterType == ActionParameterType.FilterRegionIds).FirstOrDefault();

            // The JSON array replaces any FilterRegionIds value, including the comma-joined form
            // that PrepareParametersForAutoReport just wrote. For example, "3,5" becomes
            // "[3,5,0,7,9]".
            if (pFilter == null)
                input.Parameters.Add(new ActionParameter
                {
                    ActionParameterType = ActionParameterType.FilterRegionIds,
                    Value = JsonSerializer.Serialize(rIds)
                });
            else
                pFilter.Value = JsonSerializer.Serialize(rIds);

            return await ReportServiceClient.GenerateReportAsync(input);
        }

        /// <summary>
        /// Generate report
        /// </summary>
        /// <returns>Excel file of the report</returns>
        public async Task<FileDto> GenerateExcelReport(ReportDto input)
        {
            // A null input or a report type with no case below returns this empty FileDto rather
            // than throwing.
            FileDto excelReport = new FileDto();

            if (input != null)
            {
                // Only the user id is added here. When GenerateAndSendExcelReport is the caller,
                // this entry also lands in the template's own parameter list, because that list is
                // shared.
                input.Parameters.Add(new ActionParameter
                {
                    ActionParameterType = ActionParameterType.UserId,
                    Value = GetCurrentUser().Id.ToString()
                });

                // Each case fetches records from _reportService with the full parameter list and
                // hands them to the exporter for the same report type. The exporter's FileDto
                // becomes the result.
                switch (input.ReportType)
                {
                    case ReportType.CardholderAccess:
                        var cardholderAccessLogs = await _reportService.GetCardholderAccessRecords(input.Parameters);
                        excelReport = await _cardholderAccessReportExcelExporter.ExportToFile(cardholderAccessLogs);
                        break;
                    case ReportType.CardholderDeviceAccess:
                        var cardholderDeviceAccessLogs = await _reportService.GetCardholderDeviceAccessRecords(input.Parameters);
                        excelReport = await _cardholderDeviceAccessReportExcelExporter.ExportToFile(cardholderDeviceAccessLogs);
                        break;
                    case ReportType.CardholderInMellalio:
                        var cardholderInMellalioLogs = await _reportService.GetCardholderInMellalioRecords(input.Parameters);
                        excelReport = await _cardholderInMellalioReportExcelExporter.ExportToFile(cardholderInMellalioLogs);
                        break;
                    case ReportType.AssignedCredentials:
                        var assignedCredentials = await _reportService.GetAssignedCredentialRecords(input.Parameters);
                        excelReport = await _assignedCredentialReportExcelExporter.ExportToFile(assignedCredentials);
                        break;
                    case ReportType.UagSummary:
                        var uag = await _reportService.GetUagRecords(input.Parameters);
                        excelReport = await _uagSummaryReportExcelExporter.ExportToFile(uag);
                        break;
                    case ReportType.MellalioSummary:
                        var mellalio = await _reportService.GetMellalioRecords(input.Parameters);
                        excelReport = await _mellalioSummaryReportExcelExporter.ExportToFile(mellalio);
                        break;
                    case ReportType.CardholdersInUag:
                        var ciu = await _reportService.GetCardholdersInUagRecords(input.Parameters);
                        excelReport = await _cardholderInUagReportExcelExporter.ExportToFile(ciu);
                        break;
                    // History logs differ: the parameters become the filters of the history-log
                    // service, which builds the Excel file itself.
                    case ReportType.HistoryLogs:
                        var historyLogInput = new GetAllHistoryLogsForExcelInput();
                        historyLogInput.Filters = input.Parameters;
                        excelReport = await _historyLogsAppService.GetHistoryLogsToExcel(historyLogInput);
                        break;
                    case ReportType.Asset:
                        var assets = await _reportService.GetAssetRecords(input.Parameters);
                        excelReport = await _assetReportExcelExporter.ExportToFile(assets);
                        break;
                    case ReportType.InactiveCardholder:
                        var InactiveCardholderOutput = await _reportService.GetInactiveCardholderRecords(input.Parameters);
                        excelReport = await _inactiveCardholderReportExcelExporter.ExportToFile(InactiveCardholderOutput);
                        break;
                    case ReportType.RegionOccupancy:
                        var regionOccupancyReportDto = await _reportService.GetRegionOccupancyRecords(input.Parameters);
                        excelReport = await _regionOccupancyReportExcelExporter.ExportToFile(regionOccupancyReportDto);
                        break;
                }
            }

            return excelReport;
        }
        /// <summary>
        /// Generate report
        /// </summary>
        /// <returns><c>true</c> if successful</returns>
        public async Task<bool> GenerateAndSendExcelReport(ReportTemplateDto input)
        {
            // Same guard as GenerateAndSendReport, but it requires the "excel" format.
            var pType = input.Parameters?.FirstOrDefault(p => p.ActionParameterType == ActionParameterType.OutputFormat);

            if (input.Parameters == null || pType?.Value != "excel") return false;

            await PrepareParametersForAutoReport(input);
            int? regionIdFilter = ControlHelper.ParseParameterNumber(input.Parameters, ActionParameterType.FilterRegionId);
            List<int> regionIdsFilter = await this.GetRegionIdsFilterAsync(regionIdFilter);
            // The ReportDto shares the template's Parameters list, so entries that
            // GenerateExcelReport adds also appear in input.Parameters.
            var parameters = new ReportDto() 
            { 
                ReportType = input.ReportType, 
                Parameters = input.Parameters 
            };
            
            var excelReport = await GenerateExcelReport(parameters);
            // The operator id is read after the report has run, from the list that
            // PrepareParametersForAutoReport may have filled with the current user's id.
            int? opId = ControlHelper.ParseParameterNumber(input.Parameters, ActionParameterType.OperatorId);
            List<User> opList = await GetOperatorsToEmail(regionIdsFilter, opId);
            // GetOperatorsToEmail always returns a list, possibly empty. With no recipients the
            // file is built but not sent, and the method still returns true.
            if (opList.Any())
            {
                _logger.LogInformation($"Auto report debug --- Prepare automation Excel report email, {input.ReportType}, {input.TemplateName}, {input.TemplateUid}.");
                await _userEmailer.SendReportByEmail(opList, "", excelReport, "");
            }
            
            return true;
        }

        /// <summary>
        /// Collects the users behind operators flagged EmailOnEvent who may see the report's
        /// regions. A flagged operator whose record id equals operatorIdFilter is also included.
        /// </summary>
        private async Task<List<User>> GetOperatorsToEmail(List<int> regionIdsFilter, int? operatorIdFilter)
        {
            List<User> opList = new List<User>();

            // A separate DbContext is created and disposed here instead of going through the
            // injected repositories.
            using(var db = quadavanServiceDbContext.CreateDbContext())
            {
                var ops = db.Operators.Where(x => x.EmailOnEvent == true);
                foreach (var o in ops)
                {
                    // Each operator's user and login permissions are loaded one at a time, so the
                    // cost grows with the number of flagged operators.
                    var u = await UserManager.GetUserByIdAsync(o.UserId);
                    var opUserPermissions = await _servicePermissionManager.GetUserLoginPermissionAsync(u.Id);

                    // An operator qualifies when its permission record exists and any of these
                    // hold: full access, a null region filter, a filter containing 1, or at least
                    // one shared region. Example: with filter [3,5], an operator with regions
                    // [5,8] qualifies and one with [2] does not. A null permission record fails
                    // regardless of regions.
                    if (opUserPermissions == null
                        || !(opUserPermissions.FullAccess
                             || regionIdsFilter == null
                             || regionIdsFilter.Contains(1)
                             || opUserPermissions.RegionIds.Intersect(regionIdsFilter).Any()))
                    {
                        // A failing operator is still kept when its operator record id, not its
                        // user id, equals operatorIdFilter. A null filter is mapped to
                        // int.MinValue so the comparison needs no null check.
                        if (o.Id != (operatorIdFilter ?? int.MinValue))
                        {
                            continue;
                        }
                    }

                    opList.Add(u);
                }
            }

            return opList;
        }

        private async Task PrepareParametersForAutoReport(ReportTemplateDto input)
        {
            // This FullName entry marks scheduled output as produced by the system rather than by
            // a signed-in user.
            input.Parameters.Add(new ActionParameter
            {
                ActionParameterType = ActionParameterType.FullName,
                Value = "LordaVo System"
            });

            int? operatorId = ControlHelper.ParseParameterNumber(input.Parameters, ActionParameterType.OperatorId);
            string regionIds = ControlHelper.ParseParameter(input.Parameters, ActionParameterType.FilterRegionIds);
            int? regionId = ControlHelper.ParseParameterNumber(input.Parameters, ActionParameterType.FilterRegionId);

            // With no operator and no region filter set, the template falls back to the current
            // user as operator. This relies on an OperatorId entry already being in the list, as
            // Create adds one. If that entry is absent, opId is null and the assignment throws.
            if (operatorId == null && string.IsNullOrEmpty(regionIds) && regionId == null)
            {
                var opId = input.Parameters.Where(p => p.ActionParameterType == ActionParameterType.OperatorId).FirstOrDefault();
                opId.Value = GetCurrentUser().Id.ToString();
            }

            // The single FilterRegionId, if any, is expanded the same way the calling methods
            // expand it.
            List<int> regionIdsFilter = await this.GetRegionIdsFilterAsync(regionId);

            // A null result leaves FilterRegionIds as it is. Otherwise regions [3,5] are stored as
            // "3,5". A template without a FilterRegionIds entry gets one.
            if (regionIdsFilter != null)
            {
                var pFRid = input.Parameters.Where(p => p.ActionParameterType == ActionParameterType.FilterRegionIds).FirstOrDefault();
                if (pFRid == null)
                {
                    pFRid = new ActionParameter { ActionParameterType = ActionParameterType.FilterRegionIds };
                    input.Parameters.Add(pFRid);
                }
                pFRid.Value = string.Join(",", regionIdsFilter);
            }
        }

        /// <summary>
        /// Get all report templates records
        /// </summary>
        /// <returns>List of <see cref="ReportTemplateDto"/></returns>
        public Task<PagedResultDto<ReportTemplateDto>> GetAll(GetReportTemplateInput input)
        {
            // Templates are Report-type Device rows whose Address equals the requested report
            // type. A blank Filter matches every name; otherwise names must contain it. Rows are
            // ordered by name.
            var query = _deviceRepository.GetAll()
                .Where(dev => dev.Type == DeviceType.Report && dev.Address == (int)input.TemplateReportType)
                .Where(dev => string.IsNullOrWhiteSpace(input.Filter) || dev.Name.Contains(input.Filter))
                .OrderBy(dev => dev.Name);

            List<ReportTemplateDto> result = new List<ReportTemplateDto>();

            foreach (var dev in query)
            {
                ReportTemplateDto reportTemplateDto = new ReportTemplateDto
                {
                    Id = dev.Id,
                    TemplateUid = dev.DeviceUid,
                    ReportType = (ReportType)dev.Address,
                    TemplateName = dev.Name,
                };
                if (dev.Identity != null)
                {
                    // The stored JSON is a serialized ReportTemplateDto, read here as a ReportDto,
                    // so only its Parameters are kept. A row with null Identity keeps the DTO's
                    // default Parameters.
                    var identityObj = JsonSerializer.Deserialize<ReportDto>(dev.Identity);

                    if (identityObj != null)
                    {
                        reportTemplateDto.Parameters = identityObj.Parameters;
                    }
                }

                result.Add(reportTemplateDto);
            }

            // No paging is applied: the total count equals the number of rows returned.
            return Task.FromResult(new PagedResultDto<ReportTemplateDto>(result.Count(), result));
        }

        [AbpAuthorize(AppPermissions.Pages_Reports)]
        public async Task<int> CreateOrUpdateReportTemplate(ReportTemplateDto input)
        {
            // A positive Id updates an existing template; a null, zero or negative Id creates a
            // new one.
            if (input.Id > 0)
            {
                await Update(input);
            }
            else
            {
                await Create(input);
            }

            // Create sets input.Id, so Value is non-null after it. After Update it is the id that
            // was passed in, even when no Report row with that id was found.
            return input.Id.Value;
        }

        /// <summary>
        /// Delete report template record
        /// </summary>
        [AbpAuthorize(AppPermissions.Pages_Reports)]
        public async Task DeleteReportTemplate(EntityDto input)
        {
            // The type check keeps this method from deleting a non-report device that shares the
            // id.
            var reportTemplate = await _deviceRepository.FirstOrDefaultAsync(t => t.Id == input.Id && t.Type == DeviceType.Report);

            if (reportTemplate != null)
            {
                await _deviceRepository.DeleteAsync(t => t.Id == input.Id && t.Type == DeviceType.Report);
                // The change event records the deleted template's id and a "type: name"
                // description.
                await RaiseDbActionEventAsync(DeviceType.Report, DbActionType.Deleted, reportTemplate.Id,
                                 $"{reportTemplate.Type}: {reportTemplate.Name}");
            }
        }

        /// <summary>
        /// Get report template record
        /// </summary>
        public async Task<ReportTemplateDto> GetReportTemplateInfo(EntityDto input)
        {
            // An id that does not exist, or that points at a non-report device, yields this empty
            // DTO. ReportType is not filled in by this method.
            ReportTemplateDto reportTemplateDto = new ReportTemplateDto();
           
            var dev = await _deviceRepository.FirstOrDefaultAsync(input.Id);

            if (dev != null && dev.Type == DeviceType.Report)
            {
                reportTemplateDto.Id = dev.Id;
                reportTemplateDto.TemplateUid = dev.DeviceUid;
                reportTemplateDto.TemplateName = dev.Name;
                if (dev.Identity != null)
                {
                    // Only the stored Parameters are copied from the template JSON.
                    var identity = JsonSerializer.Deserialize<ReportDto>(dev.Identity);
                    reportTemplateDto.Parameters = identity.Parameters;
                }
            }

            return reportTemplateDto;
        }

        /// <summary>
        /// Update report template
        /// </summary>
        [AbpAuthorize(AppPermissions.Pages_Reports)]
        private async Task Update(ReportTemplateDto input)
        {
            // Only an existing Report row is changed; any other id leaves the database untouched
            // without an error.
            var reportTemplateDev = await _deviceRepository.FirstOrDefaultAsync((int)input.Id);

            if (reportTemplateDev != null && reportTemplateDev.Type == DeviceType.Report)
            {
                reportTemplateDev.Type = DeviceType.Report;
                reportTemplateDev.Name = input.TemplateName;
                reportTemplateDev.Address = (int)input.ReportType;
                // Identity is serialized once here and again below after TemplateUid is set; the
                // second value is the one that is saved.
                reportTemplateDev.Identity = JsonSerializer.Serialize(input);
                // The UID is built from the Report type, 0 and the template id, so it stays the
                // same for a given id across updates.
                reportTemplateDev.DeviceUid = UidHelper.BuildDeviceUid(DeviceType.Report, 0, (int)input.Id);
                input.TemplateUid = reportTemplateDev.DeviceUid;
                reportTemplateDev.Identity = JsonSerializer.Serialize(input);
                await _deviceRepository.InsertOrUpdateAsync(reportTemplateDev);
                // The session user id is cast to int for the event; a null UserId makes that cast
                // throw.
                await RaiseDbActionEventAsync(reportTemplateDev.Type, DbActionType.Modified, (int)AbpSession.UserId, input.TemplateName);
            }
        }

        /// <summary>
        /// Create report template
        /// </summary>
        [AbpAuthorize(AppPermissions.Pages_Reports)]
        private async Task Create(ReportTemplateDto input)
        {
            // The row is inserted before its UID can be built, because the UID needs the generated
            // id.
            var reportTemplateDev = new Device();

            // The tenant id is copied only when the session has one; otherwise the entity keeps
            // its default.
            if (AbpSession.TenantId != null)
            {
                reportTemplateDev.TenantId = AbpSession.TenantId;
            }

            reportTemplateDev.Name = input.TemplateName;
            reportTemplateDev.Type = DeviceType.Report;
            reportTemplateDev.Address = (int)input.ReportType;

            // Adds an empty FilterRegionIds entry when the template has no region filter of either
            // form, so later runs find an entry to fill.
            if (!input.Parameters.Any(p => p.ActionParameterType == ActionParameterType.FilterRegionIds 
                                        || p.ActionParameterType == ActionParameterType.FilterRegionId))
            {
                input.Parameters.Add(new ActionParameter()
                { 
                    ActionParameterType = ActionParameterType.FilterRegionIds 
                });
            }

            // An empty OperatorId entry is added for the same reason;
            // PrepareParametersForAutoReport writes into it when the template has no other filter.
            if (!input.Parameters.Any(p => p.ActionParameterType == ActionParameterType.OperatorId))
            {
                input.Parameters.Add(new ActionParameter()
                {
                    ActionParameterType = ActionParameterType.OperatorId
                });
            }

            // The first save only obtains the database id; Identity and DeviceUid are still unset
            // at this point.
            int insertedReportTemplateId = await _deviceRepository.InsertAndGetIdAsync(reportTemplateDev);
            input.Id = insertedReportTemplateId;
            reportTemplateDev.Id = insertedReportTemplateId;
            // Once the id is known, the UID and TemplateUid are built from it. The whole input,
            // including the added entries, the id and the UID, is then serialized as Identity, and
            // the row is saved a second time.
            reportTemplateDev.DeviceUid = UidHelper.BuildDeviceUid(DeviceType.Report, 0, insertedReportTemplateId);
            input.TemplateUid = reportTemplateDev.DeviceUid;
            reportTemplateDev.Identity = JsonSerializer.Serialize(input);
            await _deviceRepository.InsertOrUpdateAsync(reportTemplateDev);
            // The Added event is given the session user id, which is cast the same way as in
            // Update.
            await RaiseDbActionEventAsync(reportTemplateDev.Type, DbActionType.Added, (int)AbpSession.UserId, input.TemplateName);
        }
    }
}
