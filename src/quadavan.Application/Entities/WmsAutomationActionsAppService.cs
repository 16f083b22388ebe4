/*
 * Manages automation actions: a paged, sorted list, single create, edit and delete, bulk delete of
 * the current user's selected actions, and lookups for the commands, target devices and extra
 * parameters an action may use. Create, Update and Delete validate or load the entity, write it
 * through the repository, then register a handler on the current unit of work's Completed event so
 * the audit log goes out only after the commit. A recipient email is stored as a RecipientEmail
 * entry inside the JSON ExtraParameters column, and GetAll reads it back out. Bulk delete stores
 * the user id, lets the base class prepare the selection, and after commit starts a background
 * pass that deletes each selected action and clears the user's selection rows in batches of ten.
 */
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Collections.Extensions;
using Abp.Domain.Entities;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Extensions;
using Abp.Linq.Extensions;
using Abp.Runtime.Validation;
using Abp.UI;
using Microsoft.EntityFrameworkCore;
using NPOI.Util;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.Authorization;
using quadavan.Auditing;
using quadavan.DeviceControls;
using quadavan.DeviceControls.Dtos;
using quadavan.EntityFrameworkCore;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;
using quadavan.Services;

namespace quadavan.Entities
{
    [AbpAuthorize(AppPermissions.Pages_Automations)]
    public partial class WmsAutomationActionsAppService : quadavanCommonListAppServiceBase, IWmsAutomationActionsAppService
    {

        private readonly IRepository<AutomationAction> _automationActionRepository;
        private readonly IRepository<Region> _regionRepository;
        private IRepository<Site> _siteRepository;
        private readonly IDeviceControlAppService _deviceControlAppService;
        private readonly IWmsFavouriteControlAppService _favouriteControlAppService;
        private AutomationAuditHelper _automationAuditHelper= new AutomationAuditHelper();
        /// <summary>
        /// Builds the device query used by GetDevicesQueryAsync.
        /// </summary>
        private WmsDevicesAppService _deviceAppService;

        public WmsAutomationActionsAppService(
            IListAppService listAppService,
            IUnitOfWorkManager unitOfWorkManager,
            IDeviceControlAppService deviceControlAppService,
            IWmsFavouriteControlAppService favouriteControlAppService,
            IRepository<Device> deviceRepository,
            IRepository<DeviceConfig> deviceConfigRepository,
            IRepository<Region> regionRepository,
            IRepository<Site> siteRepository,
            IServicePermissionManager servicePermissionManager,
            IServiceResourceManager serviceResourceManager,
            IRepository<AutomationAction> automationActionRepository,
            IRepository<CustomMap> customMapRepository,
            WmsDevicesAppService deviceAppService) : base(listAppService, customMapRepository)
        {
            // These assignments fill state read later by validation, device queries, command
            // lookups and the unit-of-work hooks.
            _deviceControlAppService = deviceControlAppService;
            _favouriteControlAppService = favouriteControlAppService;
            _deviceRepository = deviceRepository;
            _deviceConfigRepository = deviceConfigRepository;
            _regionRepository = regionRepository;
            _siteRepository = siteRepository;
            _servicePermissionManager = servicePermissionManager;
            _serviceResourceManager = serviceResourceManager;
            _automationActionRepository = automationActionRepository;
            _unitOfWorkManager = unitOfWorkManager;
            _deviceAppService = deviceAppService;
        }

        /// <summary>
        /// Turns the top-level Email into a RecipientEmail entry in ExtraParameters and creates the
        /// list when it is null. A null, empty or whitespace email leaves the input unchanged. Each
        /// call appends one entry, so Create and Update call it once each, before validation.
        /// </summary>
        private static void ApplyEmailToExtraParameters(CreateOrEditAutomationActionDto input)
        {
            if (string.IsNullOrWhiteSpace(input.Email))
            {
                return;
            }
            input.ExtraParameters ??= new List<ActionParameter>();
            input.ExtraParameters.Add(new ActionParameter { ActionParameterType = ActionParameterType.RecipientEmail, Value = input.Email });
            // When an email is given, a null DeviceUid becomes an empty string. For example, a
            // non-blank email with a null DeviceUid yields one RecipientEmail parameter and
            // DeviceUid "".
            if (string.IsNullOrEmpty(input.DeviceUid))
            {
                input.DeviceUid = string.Empty;
            }
        }

        /// <summary>
        /// A null or empty string gives null. Text that does not deserialize as a list of
        /// ActionParameter throws a UserFriendlyException with code 1 that quotes the raw text.
        /// </summary>
        private static IList<ActionParameter> ActionParametersFromString(string ExtraParameters)
        {
            try
            {
                return ExtraParameters.IsNullOrEmpty() ? null : System.Text.Json.JsonSerializer.Deserialize<IList<ActionParameter>>(ExtraParameters);
            }
            catch
            {
                throw new UserFriendlyException(1, "Failed to parse ExtraParameters data: expected JSON array of ActionParameters, got " + ExtraParameters);
            }
        }

        // Projection record: the action row with its raw ExtraParameters.
        // Email is extracted from ExtraParameters after materialization.
        class Record : AutomationActionViewDto
        {
            public string ExtraParameters { get; set; }
        }

        /// <summary>
        /// Pages and sorts the filtered query from GetAllQuery. It falls back to "DeviceUid asc"
        /// when Sorting is empty, because the dynamic LINQ OrderBy takes the sort as a string.
        /// </summary>
        public async Task<PagedResultDto<AutomationActionViewDto>> GetAll(GetAutomationTrigger input)
        {
            var query = await GetAllQuery(input);
            var automations = query.OrderBy(input.Sorting.IsNullOrEmpty() ? "DeviceUid asc" : input.Sorting)
                                 .PageBy(input);
            // The count runs on the unpaged query, so the total covers every filtered row and not
            // just the current page.
            var resultCount = query.Count();
            var result = new List<AutomationActionViewDto>();

            // ToList runs the paged query, and each row's JSON ExtraParameters is parsed here,
            // after materialization. A malformed row makes the whole call fail with the parse
            // exception.
            foreach (var action in automations.ToList())
            {
                var automationDto = new AutomationActionViewDto
                {
                    Id = action.Id,
                    AutomationId = action.AutomationId,
                    DeviceUid = action.DeviceUid,
                    DeviceName = action.DeviceName,
                    ControlCommand = action.ControlCommand,
                    ExtraParameters = ActionParametersFromString(action.ExtraParameters),
                    Selected = action.Selected,
                };
                // The first RecipientEmail parameter becomes Email for every command type. The
                // parameters are hidden below for SendEmail only after this value has been taken.
                automationDto.Email = automationDto.ExtraParameters?.FirstOrDefault(p => p.ActionParameterType == ActionParameterType.RecipientEmail)?.Value;
                if (automationDto.ControlCommand == ControlCommand.SendEmail)
                {
                    automationDto.ExtraParameters = null; // avoid display in frontend
                }
                result.Add(automationDto);
            }
            return new PagedResultDto<AutomationActionViewDto>(
                    resultCount,
                    result
                    );
        }

        /// <summary>
        /// The devType argument is not used. The selected rows come from the base helper on the
        /// action repository, are capped at 5000, and are stored in _selectedList for the base
        /// class.
        /// </summary>
        protected override async Task PrepareAllSelectedList(DeviceType devType)
        {
            var selectList = await GetSelectedItemsQuery(_automationActionRepository).Take(5000).ToListAsync();
            _selectedList = selectList;
        }

        /// <summary>
        /// _userId is set before the handler is registered, because the background pass reads it to
        /// pick this user's selection rows. The handler runs only after the unit of work commits,
        /// so the deletes start after PrepareSelectedList's changes are saved.
        /// </summary>
        public async Task DeleteSelectedItems()
        {
            _userId = (int)GetCurrentUser().Id;
            _unitOfWorkManager.Current.Completed += async (_, args) =>
            {
                await Task.Factory.StartNew(ProcessBatchDeleteBackgound);
            };
            await PrepareSelectedList(DeviceType.Unknown);
        }

        /// <summary>
        /// Passes whether a non-blank filter is present to the base UpdateSelectAll, which returns
        /// the resulting count.
        /// </summary>
        public async Task<int> SelectAll(GetAutomationTrigger input)
        {
            return await UpdateSelectAll(input, !string.IsNullOrWhiteSpace(input.Filter));
        }
        /// <summary>
        /// Count hook for the base select-all logic. It counts the same filtered query that GetAll
        /// pages.
        /// </summary>
        protected override async Task<int> GetAllQueryCount<T>(T param)
        {
            var input = param as GetAutomationTrigger;
            var query = await GetAllQuery(input);
            return query.Count();
        }

        /// <summary>
        /// Id hook for the base select-all logic. It returns the ids of at most the first 5000
        /// rows, sorted by Sorting or by "Name asc" when Sorting is empty.
        /// </summary>
        protected override async Task<IList<int>> GetAllQuery<T>(T param)
        {
            var input = param as GetAutomationTrigger;
            var query = await GetAllQuery(input);
            query = query.OrderBy(input.Sorting.IsNullOrEmpty() ? "Name asc" : input.Sorting);
            return await query.PageBy(new PagedResultRequestDto { MaxResultCount = 5000, SkipCount = 0 }).Select(x => x.Id).ToListAsync();
        }

        /// <summary>
        /// Runs after commit on its own DbContext. It reads every ItemId that this user's CustomMap
        /// rows of type AutomationAction point to, then removes and audits each matching action.
        /// </summary>
        private async Task ProcessBatchDeleteBackgound()
        {
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                var list = await db.CustomMaps.Where(x => x.MapType == MapType.AutomationAction && x.PrimaryId == _userId).Select(x => x.ItemId).ToListAsync();
                List<int> mapList = new();

                foreach (var id in list)
                {
                    // An id whose action no longer exists is skipped for deletion, but it still
                    // joins mapList, so its selection row is removed too.
                    var action = await db.AutomationActions.FirstOrDefaultAsync(x => x.Id == id);
                    if (action != null)
                    {
                        db.AutomationActions.Remove(action);
                        AutomationAuditHelper audit = new AutomationAuditHelper();
                        // The audit gets a copy of the removed entity, and the parent name and
                        // description are looked up in the same context. The log is sent before
                        // the removal is saved.
                        audit.InitAutomationAudit(null, action.Copy(), _userId, await GetParentName(action.AutomationId, db), DbActionType.Deleted, await Describe(action, db));
                        await audit.SendAuditLog();
                    }
                    mapList.Add(id);
                    // Every ten ids, those selection rows are deleted with raw SQL and SaveChanges
                    // saves the action removals so far. For example, with 23 ids, saves happen
                    // after the 10th and 20th, and the last 3 are handled by the final statements.
                    if (mapList.Count == 10)
                    {
                        var mapIds = mapList.JoinAsString(",");
                        // mapIds is a comma-joined list of integer ids read from CustomMaps, for
                        // example "4,9,12".
                        await db.Database.ExecuteSqlRawAsync("delete from UmsCustomMap where PrimaryId = {0} and MapType = {1} and ItemId in (" + mapIds + ")", _userId, (int)MapType.AutomationAction);
                        mapList.Clear();
                        await db.SaveChangesAsync();
                    }
                }
                // Clears every remaining AutomationAction selection row for this user, covering a
                // final batch of fewer than ten ids, and the SaveChanges below saves that batch's
                // action removals.
                await db.Database.ExecuteSqlInterpolatedAsync($"delete from UmsCustomMap where PrimaryId = {_userId} and MapType = {(int)MapType.AutomationAction}");
                await db.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Looks up the action by id and maps it to the edit DTO.
        /// </summary>
        public async Task<CreateOrEditAutomationActionDto> GetAutomationActionForEdit(EntityDto input)
        {
            var action = await _automationActionRepository.FirstOrDefaultAsync(input.Id);

            return ObjectMapper.Map<CreateOrEditAutomationActionDto>(action);
        }

        /// <summary>
        /// Collects every failed check first, then throws one AbpValidationException, so the caller
        /// sees all invalid fields together.
        /// </summary>
        private async Task ValidateInputData(CreateOrEditAutomationActionDto input)
        {
            List<ValidationResult> validationErrors = new List<ValidationResult>();
            // The AutomationId must match a row found through _deviceRepository.
            var automation = await _deviceRepository.FirstOrDefaultAsync(input.AutomationId);
            if (automation == null)
            {
                validationErrors.Add(new ValidationResult("Invalid automation id supplied", new[] { "automationId" }));
            }
            // A device uid is required unless the command is GenerateReport or an email was given.
            // Because ApplyEmailToExtraParameters runs first, an email-only action arrives with
            // DeviceUid "", goes to the else-if, and passes because noDeviceCmd is false.
            bool noDeviceCmd = input.ControlCommand != ControlCommand.GenerateReport && string.IsNullOrEmpty(input.Email);
            if (!string.IsNullOrEmpty(input.DeviceUid))
            {
                // A region uid is checked by its number against the Region table. Any other uid
                // must match a device's DeviceUid exactly.
                if (UidHelper.GetDeviceType(input.DeviceUid) == DeviceType.Region)
                {
                    var region = await _regionRepository.FirstOrDefaultAsync(e => e.Id == UidHelper.GetDeviceNumber(input.DeviceUid));
                    if (region == null)
                    {
                        validationErrors.Add(new ValidationResult("Invalid region uid supplied", new[] { "deviceId" }));
                    }
                }
                else
                {
                    var device = await _deviceRepository.FirstOrDefaultAsync(e => e.DeviceUid == input.DeviceUid);
                    if (device == null)
                    {
                        validationErrors.Add(new ValidationResult("Invalid device uid supplied", new[] { "deviceId" }));
                    }
                }
            }
            else if (noDeviceCmd)
            {
                validationErrors.Add(new ValidationResult("Device uid is required", new[] { "deviceId" }));
            }

            // Rejects Unknown and any number cast to ControlCommand that is not a defined member.
            if (input.ControlCommand == ControlCommand.Unknown || !Enum.IsDefined(typeof(ControlCommand), input.ControlCommand))
            {
                validationErrors.Add(new ValidationResult("Invalid control command supplied", new[] { "controlCommand" }));
            }

            if (validationErrors.Count > 0)
            {
                throw new AbpValidationException("Method arguments are not valid! See ValidationErrors for details.", validationErrors);
            }
        }

        /// <summary>
        /// _userId is set before Create runs, because Create's deferred audit handler reads it. An
        /// Id above 0 selects Update. Otherwise Create writes the new id into input.Id, so the
        /// value returned is the stored id. An update whose id is not found changes nothing and
        /// still returns input.Id.
        /// </summary>
        public async Task<int> CreateOrEdit(CreateOrEditAutomationActionDto input)
        {
            _userId = (int)GetCurrentUser().Id;
            if (input.Id > 0)
            {
                await Update(input);
            }
            else
            {
                await Create(input);
            }
            return input.Id;
        }

        /// <summary>
        /// Uses the name GetDeviceName gives for the automation id, or "Automation" when it gives
        /// null.
        /// </summary>
        private async Task<string> GetParentName(int id, quadavanDbContext db)
        {
            return await (GetDeviceName(id, db)) ?? "Automation";
        }

        /// <summary>
        /// Builds "Command:&lt;command&gt;, Device:&lt;target&gt;". For SendEmail the target is the
        /// first RecipientEmail value, or "(email)" when there is none. For other commands a null
        /// DeviceUid reads "Any", and any other uid, including "", is resolved through
        /// GetDeviceName. Unparsable ExtraParameters throws a UserFriendlyException.
        /// </summary>
        private async Task<string> Describe(AutomationAction act, quadavanDbContext db)
        {
            string desc = "Command:";
            desc += act.ControlCommand.ToString();
            desc += ", Device:";
            if (act.ControlCommand == ControlCommand.SendEmail)
            {
                string email = ActionParametersFromString(act.ExtraParameters)?.FirstOrDefault(p => p.ActionParameterType == ActionParameterType.RecipientEmail)?.Value;
                desc += email ?? "(email)";
            }
            else
            {
                desc += act.DeviceUid == null ? "Any" : await GetDeviceName(act.DeviceUid, db);
            }
            return desc;
        }

        /// <summary>
        /// The email is merged before validation so that an email-only action passes the device-uid
        /// check. The generated id is written back to input.Id for CreateOrEdit.
        /// </summary>
        [AbpAuthorize(AppPermissions.Pages_Automations_Create)]
        protected virtual async Task Create(CreateOrEditAutomationActionDto input)
        {
            ApplyEmailToExtraParameters(input);
            await ValidateInputData(input);
            AutomationAction action = ObjectMapper.Map<AutomationAction>(input);
            var id = await _automationActionRepository.InsertAndGetIdAsync(action);
            input.Id = id;

            // After commit, the inserted entity and the _userId set by CreateOrEdit are used to
            // build the Added audit, with its own DbContext for the name lookups.
            _unitOfWorkManager.Current.Completed += async (_, args) =>
            {
                using (quadavanDbContext db = quadavanServiceDbContext.CreateDbContext())
                {
                    AutomationAuditHelper auditHelper = new AutomationAuditHelper();
                    auditHelper.InitAutomationAudit(null, action, _userId, await GetParentName(action.AutomationId, db), DbActionType.Added, await Describe(action, db));
                    await auditHelper.SendAuditLog();
                }
            };
        }

        /// <summary>
        /// Name resolver passed to AddDeviceChangesLog. Region uids are named by their number
        /// through AuditHelper, and other uids through GetDeviceName with no context.
        /// </summary>
        private async Task<string> DeviceNameFromUid(string uid)
        {
            if (UidHelper.GetDeviceType(uid) == DeviceType.Region)
            {
                return AuditHelper.GetRegionName(UidHelper.GetDeviceNumber(uid), null);
            }
            return await GetDeviceName(uid, null);
        }

        /// <summary>
        /// Returns the display name of the supported time zone with this id, or the id as text when
        /// none matches, for example 42 becomes "42".
        /// </summary>
        private string TzNameFromId(int id)
        {
            var tzInfo = _serviceResourceManager.GetSupportTimeZoneInfos().FirstOrDefault(e => e.Id == id);
            if (tzInfo == null)
            {
                return id.ToString();
            }
            return tzInfo.DisplayName;
        }

        /// <summary>
        /// Localizes the key made of "C" followed by the command type's enum name.
        /// </summary>
        private string CommandTypeFromVal(AutomationAction.CommandType cmd)
        {
            return L($"C{cmd}");
        }

        /// <summary>
        /// Does nothing when the id is not found. The audit is started with a copy taken before
        /// mapping, so it holds the old values, and AddDeviceChangesLog then compares them with the
        /// mapped entity using the three resolvers.
        /// </summary>
        [AbpAuthorize(AppPermissions.Pages_Automations_Edit)]
        protected virtual async Task Update(CreateOrEditAutomationActionDto input)
        {
            var action = await _automationActionRepository.FirstOrDefaultAsync(input.Id);
            if (action != null)
            {
                ApplyEmailToExtraParameters(input);
                await ValidateInputData(input);
                AutomationAuditHelper auditHelper = new AutomationAuditHelper();
                auditHelper.InitAutomationAudit(input, action.Copy(), (int)AbpSession.UserId.Value, await GetParentName(action.AutomationId, null), DbActionType.Modified, null);

                // Mapping copies the input onto the tracked entity, so UpdateAsync saves the new
                // values with the unit of work.
                ObjectMapper.Map(input, action);
                await _automationActionRepository.UpdateAsync(action);
                await auditHelper.AddDeviceChangesLog(action, DeviceNameFromUid, TzNameFromId, CommandTypeFromVal);

                // The audit built above is sent only once the update commits.
                _unitOfWorkManager.Current.Completed += async (_, args) => { await auditHelper.SendAuditLog(); };
            }
        }

        /// <summary>
        /// A missing id is a silent no-op. The loaded entity is kept so the Deleted audit can
        /// describe it after the delete commits, using its own DbContext.
        /// </summary>
        [AbpAuthorize(AppPermissions.Pages_Automations_Delete)]
        public async Task Delete(EntityDto input)
        {
            var action = await _automationActionRepository.FirstOrDefaultAsync(input.Id);
            if (action is not null)
            {
                _userId = (int)GetCurrentUser().Id;
                await _automationActionRepository.DeleteAsync(input.Id);

                _unitOfWorkManager.Current.Completed += async (_, args) =>
                {
                    using (quadavanDbContext db = quadavanServiceDbContext.CreateDbContext())
                    {
                        AutomationAuditHelper auditHelper = new AutomationAuditHelper();
                        auditHelper.InitAutomationAudit(null, action, _userId, await GetParentName(action.AutomationId, db), DbActionType.Deleted, await Describe(action, db));
                        await auditHelper.SendAuditLog();
                    }
                };
            }
        }

        /// <summary>
        /// Builds the command list for an action category. All takes every support command,
        /// deduplicated by ControlCommand, minus the Region commands that Cron returns. Report
        /// offers GenerateReport only when Pages_Reports is granted. Mail and Webhook offer one
        /// fixed command each. Any other category leaves cmds null and gives an empty list.
        /// </summary>
        public Task<IList<SupportCommandInfo>> GetActionCommands(AutomationActionCommandType commandType)
        {
            IList<SupportCommandInfo> cmds = null;
            switch (commandType)
            {
                case AutomationActionCommandType.All:
                    cmds = _serviceResourceManager.GetAllSupportCommands().DistinctBy(e => e.ControlCommand).ToList();
                    var cmdsToRemove = _serviceResourceManager.GetCommandList(DeviceType.Region);
                    cmds = cmds.ExceptBy(cmdsToRemove.Select(e => e.ControlCommand), e => e.ControlCommand).ToList();
                    break;
                case AutomationActionCommandType.Cron:
                    cmds = _serviceResourceManager.GetCommandList(DeviceType.Region);
                    break;
                case AutomationActionCommandType.Report:
                    cmds = new List<SupportCommandInfo>();
                    if (PermissionChecker.IsGranted(AppPermissions.Pages_Reports))
                    {
                        cmds.Add(new SupportCommandInfo { CommandText = $"{ControlCommand.GenerateReport}", ControlCommand = ControlCommand.GenerateReport, Permission = AppPermissions.Pages_Reports });
                    }
                    break;
                case AutomationActionCommandType.Mail:
                    cmds = new List<SupportCommandInfo>();
                    cmds.Add(new SupportCommandInfo { CommandText = $"{ControlCommand.SendEmail}", ControlCommand = ControlCommand.SendEmail });
                    break;
                case AutomationActionCommandType.Webhook:
                    cmds = new List<SupportCommandInfo>
                    {
                        new SupportCommandInfo { CommandText = $"{ControlCommand.Webhook}", ControlCommand = ControlCommand.Webhook }
                    };
                    break;
            }
            var res = new List<SupportCommandInfo>();
            if (!cmds.IsNullOrEmpty())
            {
                foreach (var cmd in cmds)
                {
                    // These six commands are never offered as actions, whatever the category.
                    if (cmd.ControlCommand != ControlCommand.KeyExpired && cmd.ControlCommand != ControlCommand.RsCommandError
                        && cmd.ControlCommand != ControlCommand.Reboot && cmd.ControlCommand != ControlCommand.AllPlayerOnline
                        && cmd.ControlCommand != ControlCommand.AllPlayerOffline && cmd.ControlCommand != ControlCommand.DelFromAllGroups)
                    {
                        // filter permission
                        if (cmd.Permission == null)
                        {
                            res.Add(cmd);
                        }
                        else
                        {
                            // A command with a permission name that is not registered is dropped.
                            // A registered one must also be granted to the current user.
                            var perfromission = PermissionManager.GetPermissionOrNull(cmd.Permission);
                            if (perfromission != null)
                            {
                                if (PermissionChecker.IsGranted(cmd.Permission))
                                {
                                    res.Add(cmd);
                                }
                            }
                        }

                    }
                }
            }
            // The result is sorted by CommandText and returned as a completed task, because
            // nothing here is awaited.
            res = res.OrderBy(e => e.CommandText).ToList();
            return Task.FromResult<IList<SupportCommandInfo>>(res);

        }

        /// <summary>
        /// InitRegionFilterAndSelection must run first, because it sets the _fitleredRegionIds
        /// passed to the device query below.
        /// </summary>
        private async Task<IQueryable<DeviceDto>> GetDevicesQueryAsync(GetDevicesByCommandInput input)
        {
            await InitRegionFilterAndSelection(input.RegionIdFilter);
            List<DeviceType> matchedDevTypes = GetMatchedDeviceTypes(new GetDevicesInput
            {
                Filter = input.Filter,
                DeviceTypeFilter = input.DeviceTypeFilter
            });

            var query = await _deviceAppService.GetDevicesQuery(input, matchedDevTypes, _deviceRepository, _deviceConfigRepository, _siteRepository, _customMapRepository, _listAppService,
                _fitleredRegionIds, _userId, false, false, false);
            return query;
        }

        /// <summary>
        /// Pages the devices whose type supports the command. When the resource manager returns no
        /// type list, the filter matches nothing and the result is empty.
        /// </summary>
        public async Task<PagedResultDto<DeviceDto>> GetDevicesByCommand(GetDevicesByCommandInput input)
        {

            var lst = _serviceResourceManager.GetDeviceTypeList(input.ControlCommand);
            var deviceQuery = (await GetDevicesQueryAsync(input)).Where(e => (lst == null) ? false : lst.Contains(e.Type));

            if (input.ControlCommand == ControlCommand.ChangeWindowsAudio)
            {
                // For ChangeWindowsAudio, an Stb must be a Windows11 model, and any other type
                // must be an XiBox, nVidiaOrin or LinuxDebian model.
                deviceQuery = deviceQuery.Where(e => e.Type == DeviceType.Stb ? e.Model == (int)StbModel.Windows11 : (e.Model == (int)StbModel.XiBox || e.Model == (int)StbModel.nVidiaOrin || e.Model == (int)StbModel.LinuxDebian));
            }
            var res = 0;
            try
            {
                // The count is the first database round trip, so a query error shows up here. It
                // is rethrown as a UserFriendlyException that joins the outer and inner messages.
                res = await deviceQuery.CountAsync();
            }
            catch (Exception e)
            {
                throw new UserFriendlyException($"{e.Message}" + " | " + $"{e.InnerException?.Message}");
            }

            string sorted = input.Sorting.IsNullOrEmpty() ? "Type asc" : input.Sorting;
            // Sorts by "Type asc" when Sorting is empty, after the full count has been taken.
            var devices = deviceQuery.OrderBy(sorted).PageBy(input).ToList();
            return new PagedResultDto<DeviceDto>(
                    res,
                    devices
                    );
        }

        /// <summary>
        /// For GenerateReport, deviceUid identifies a report template. Otherwise it returns the
        /// extra parameters of the device's matching support command, or null when the device does
        /// not support it. SingleOrDefault throws if two entries share the command.
        /// </summary>
        public async Task<IList<ActionParameter>> GetExtraCommandParametersByDevice(ControlCommand command, string deviceUid)
        {
            if (command == ControlCommand.GenerateReport)
            {
                return await GetExtraCommandParametersByReportTemplate(deviceUid);
            }
            else
            {
                var cmds = (await _deviceControlAppService.GetSupportCommands(new StatusControlRequestDto { DeviceUid = deviceUid })).SupportCommands;
                var targetCmd = cmds.SingleOrDefault(e => e.ControlCommand == command);

                if (targetCmd == null)
                {
                    return null;
                }
                return targetCmd.ExtraParameters;
            }


        }

        private async Task<IList<ActionParameter>> GetExtraCommandParametersByReportTemplate(string deviceUid)
        {
            // When GetDeviceNumber gives 0 or less, the raw string is parsed as an integer, so a
            // plain "17" becomes template 17. A parse failure is ignored and leads to the null
            // return.
            int templateId = UidHelper.GetDeviceNumber(deviceUid);
            if (templateId <= 0)
            {
                try
                {
                    templateId = int.Parse(deviceUid);
                }
                catch
                {
                }
            }
            if (templateId > 0)
            {
                using (quadavanDbContext db = quadavanServiceDbContext.CreateDbContext())
                {
                    // Loads the template with a DbContext opened just for this lookup. A missing
                    // template returns null.
                    var template = await AutomationActivityService.GetReportTemplateAsync(templateId, db);
                    if (template != null)
                    {
                        // Every returned template has a ReportTargetDevice parameter, added when
                        // absent and labelled "Recipient Operator" below.
                        var device_ext = template.Parameters.FirstOrDefault(p => p.ActionParameterType == ActionParameterType.ReportTargetDevice);
                        if (device_ext == null)
                        {
                            device_ext = new ActionParameter { ActionParameterType = ActionParameterType.ReportTargetDevice };
                            template.Parameters.Add(device_ext);
                        }
                        // Company access-control reports get a SendFakeCardData Yes/No choice. Its
                        // default is set to "0" even when the parameter already exists.
                        if (template.ReportType == ReportType.AccessControlByCompany)
                        {
                            var testCard_ext = template.Parameters.FirstOrDefault(p => p.ActionParameterType == ActionParameterType.SendFakeCardData);
                            if (testCard_ext == null)
                            {
                                testCard_ext = new ActionParameter { ActionParameterType = ActionParameterType.SendFakeCardData, ResourceText = $"{ActionParameterType.SendFakeCardData}", Default = "0" };
                                template.Parameters.Add(testCard_ext);
                            }
                            testCard_ext.Default = "0";
                            testCard_ext.Selections = new List<ActionSelect>(2) { new ActionSelect { KeyText = L("Yes"), Value = "1" }, new ActionSelect { KeyText = L("No"), Value = "0" } };
                        }
                        // Detail access-control reports get an IncludeEmptyData Yes/No choice,
                        // also defaulting to "0".
                        if (template.ReportType == ReportType.AccssControlDetail)
                        {
                            var testCard_ext = template.Parameters.FirstOrDefault(p => p.ActionParameterType == ActionParameterType.IncludeEmptyData);
                            if (testCard_ext == null)
                            {
                                testCard_ext = new ActionParameter { ActionParameterType = ActionParameterType.IncludeEmptyData, ResourceText = $"{ActionParameterType.IncludeEmptyData}", Default = "0" };
                                template.Parameters.Add(testCard_ext);
                            }
                            testCard_ext.Default = "0";
                            testCard_ext.Selections = new List<ActionSelect>(2) { new ActionSelect { KeyText = L("Yes"), Value = "1" }, new ActionSelect { KeyText = L("No"), Value = "0" } };
                        }
                        device_ext.ResourceText = "Recipient Operator";
                        // temp fix for missing filters
                        if (!template.Parameters.Any(p => p.ActionParameterType == ActionParameterType.ReportSearchFilter || p.ActionParameterType == ActionParameterType.ReportRegionFilter))
                        {
                            // Only templates with neither a search filter nor a region filter
                            // parameter get an empty ReportSearchFilter entry.
                            template.Parameters.Add(new ActionParameter { ActionParameterType = ActionParameterType.ReportSearchFilter });
                        }
                        return template.Parameters;
                    }
                }
            }
            return null;
        }

    }
}
