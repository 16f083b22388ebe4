/*
 * Lists, creates, edits and deletes automation actions, which pair a control command with a target
 * device or region, and offers the commands and devices an action may use. Listing builds one
 * filtered query whose per-row Selected flag and row set depend on the select-all state and the
 * selected and deselected id lists held in the base class, and the paging, counting and selection
 * overrides all reuse that query. Create, edit and single delete write through the repository,
 * then send an audit entry from a Completed handler on the current unit of work, so auditing
 * happens only after the change commits. Bulk delete follows the same pattern but runs the whole
 * deletion in a background task with its own DbContext, driven by the per-user selection rows in
 * the custom map table.
 */
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Collections.Extensions;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Linq.Extensions;
using Abp.Runtime.Caching;
using Abp.Runtime.Validation;
using Abp.UI;
using Abp.Zero.Configuration;
using Microsoft.EntityFrameworkCore;
using Microsoft.Web.Administration;
using NPOI.Util;
using NUglify.Html;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Runtime;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Transactions;
using quadavan.Auditing;
using quadavan.DeviceControls;
using quadavan.DeviceControls.Dtos;
using quadavan.EntityFrameworkCore;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.Organizations;
using quadavan.Services;
using quadavan.ServiceCore.Shared;
using quadavan.Authorization;

namespace quadavan.Entities
{
    /// <summary>
    /// Every member needs the automations page permission, and Create, Update and Delete also need
    /// their own create, edit or delete permission.
    /// </summary>
    [AbpAuthorize(AppPermissions.Pages_Automations)]
    public class WmsAutomationActionsAppService : quadavanCommonListAppServiceBase, IWmsAutomationActionsAppService
    {
        private readonly IRepository<AutomationAction> _automationActionRepository;

        private readonly IRepository<Entities.Region> _regionRepository;
        private IRepository<Entities.Site> _siteRepository;
        private readonly IDeviceControlAppService _deviceControlAppService;
        private readonly IWmsFavouriteControlAppService _favouriteControlAppService;
        /// <summary>
        /// Created in the constructor, but each audited operation below builds its own
        /// AutomationAuditHelper instance.
        /// </summary>
        private AutomationAuditHelper _automationAuditHelper;
        private WmsDevicesAppService _deviceAppService;

        /// <summary>
        /// Some of these assignments fill fields declared in the base class, such as
        /// _deviceRepository, _servicePermissionManager, _serviceResourceManager and
        /// _unitOfWorkManager, which the base selection and list logic also reads.
        /// </summary>
        public WmsAutomationActionsAppService(IListAppService listAppService
            , IUnitOfWorkManager unitOfWorkManager
            , IDeviceControlAppService deviceControlAppService
            , IWmsFavouriteControlAppService favouriteControlAppService
            , IRepository<Entities.Device> deviceRepository
            , IRepository<Entities.Region> regionRepository
            , IRepository<Entities.Site> siteRepository
            , IServicePermissionManager servicePermissionManager
            , IServiceResourceManager serviceResourceManager
            , IRepository<AutomationAction> automationActionRepository
            , IRepository<CustomMap> customMapRepository
            , WmsDevicesAppService deviceAppService
            ) : base(listAppService, customMapRepository)
        {

            _deviceControlAppService = deviceControlAppService;
            _favouriteControlAppService = favouriteControlAppService;
            _deviceRepository = deviceRepository;
            _regionRepository = regionRepository;
            _siteRepository = siteRepository;
            _servicePermissionManager = servicePermissionManager;
            _serviceResourceManager = serviceResourceManager;

            _automationActionRepository = automationActionRepository;
            _unitOfWorkManager = unitOfWorkManager;
            _automationAuditHelper = new AutomationAuditHelper();
            _deviceAppService = deviceAppService;
        }

        /// <summary>
        /// Turns the stored JSON text of an action's extra parameters into a list; null or empty
        /// text gives null rather than an empty list.
        /// </summary>
        private static IList<ActionParameter> ActionParametersFromString(string ExtraParameters)
        {
            try
            {
                // Default options, so JSON property names must match ActionParameter's property
                // names exactly, including case.
                var options = new JsonSerializerOptions
                {
                };
                return ExtraParameters.IsNullOrEmpty() ? null : JsonSerializer.Deserialize<IList<ActionParameter>>(ExtraParameters, options);
            }
            catch
            {
                // Any parse failure becomes a user-facing error with code 1 that quotes the raw
                // stored text, so one malformed row makes the whole GetAll call fail.
                throw new UserFriendlyException(1,
                        $"Failed to parse ExtraParameters data: expected JSON array of ActionParameters, got {ExtraParameters}");
            }
        }

            /// <summary>
            /// Query row that keeps ExtraParameters as the raw database string, so the JSON is
            /// deserialised in memory after the query runs rather than inside the query.
            /// </summary>
            private class Record : AutomationActionViewDto
        {
            public string ExtraParameters { get; set; }
        }

        /// <summary>
        /// Builds the shared unpaged query of action rows for GetAll, the count override and the
        /// id-list override. It first loads the region filter and then reads the base-class
        /// selection lists, so InitRegionFilterAndSelection must run before those lists are used.
        /// </summary>
        private async Task<IQueryable<Record>> GetAllQuery(GetAutomationTrigger input)
        {

            var fitleredRegionIds = new List<int>();
            await InitRegionFilterAndSelection(input.RegionIdFilter);
            fitleredRegionIds = _fitleredRegionIds;
            int userId = (int)GetCurrentUser().Id;

            bool allSelected = false;
            // SelectAll always sets allSelected true, whether or not SelectReverse is set.
            // UnSelectAll sets it true only with SelectReverse and false otherwise. Any other
            // option keeps the all-selected state already stored for the current filter.
            if (input.SelectOption == SelectOption.SelectAll || (input.SelectOption == SelectOption.UnSelectAll && input.SelectReverse == true))
            {
                allSelected = true;
            }
            else if (input.SelectOption == SelectOption.UnSelectAll || (input.SelectOption == SelectOption.SelectAll && input.SelectReverse == true))
            {
                allSelected = false;
            }
            else
            {
                allSelected = _CurrentFilteredAllSelected;
            }
            // Command list used to narrow the select-all and reverse cases to commands that match
            // the input.
            var matchedControlCommand = GetMatchedControlCommands(input);

            // Each WhereIf adds its predicate only when its condition holds, so several can stack.
            // For example, SelectAll with SelectReverse applies both SelectAll clauses: the
            // device-or-favourite test and the clause that excludes deselected ids.
            var query = from trig in _automationActionRepository.GetAll()
                            .WhereIf(input.ControlCommandFilter != ControlCommand.None, e => e.ControlCommand == (ControlCommand)input.ControlCommandFilter)
                            
                            .WhereIf(input.AutomationId != null, e => e.AutomationId == input.AutomationId || input.AutomationId == 0)
                            .WhereIf(input.SelectOption == SelectOption.SelectAll, a => (!a.DeviceUid.IsNullOrEmpty() || _favouriteControlAppService.IsFavouritControl(a.ControlCommand)) && matchedControlCommand.Contains(a.ControlCommand))
                            .WhereIf(input.SelectOption == SelectOption.None, a => !_selectedList.Contains(a.Id))
                            .WhereIf(input.SelectOption == SelectOption.SelectAll && input.SelectReverse == true, a => matchedControlCommand.Contains(a.ControlCommand) && !_deSelectedList.Contains(a.Id))
                            .WhereIf(input.SelectOption == SelectOption.UnSelectAll, a => !_deSelectedList.Contains(a.Id))
                            .WhereIf(input.SelectOption == SelectOption.UnSelectAll && input.SelectReverse == true, a => matchedControlCommand.Contains(a.ControlCommand) && _selectedList.Contains(a.Id))
                        select new Record
                        {
                            // DeviceName comes from the uid: a null uid gives a fixed placeholder
                            // text, and uids starting with "2", "3" or "4" give the device's group
                            // name. The chain also holds a region-name lookup, and anything left
                            // gives the device's own name.
                            Id = trig.Id,
                            AutomationId = trig.AutomationId,
                            DeviceUid = trig.DeviceUid,
                            DeviceName = trig.DeviceUid == null ? "निश्चित डिवाइस" :
                                    trig.DeviceUid.StartsWith("2") == true ? _deviceRepository.FirstOrDefault(e => e.DeviceUid == trig.DeviceUid).DeviceGroup.Name : 
                                    trig.DeviceUid.StartsWith("3") == true ? _deviceRepository.FirstOrDefault(e => e.DeviceUid == trig.DeviceUid).DeviceGroup.Name :
                                    trig.DeviceUid.StartsWith("4") == true ? _deviceRepository.FirstOrDefault(e => e.DeviceUid == trig.DeviceUid).DeviceGroup.Name :
                                    trig.DeviceUid.StartsWith("207") == true ? _regionRepository.FirstOrDefault(e => e.Id == UidHelper.GetDeviceNumber(trig.DeviceUid)).Name :
                                    _deviceRepository.FirstOrDefault(e => e.DeviceUid == trig.DeviceUid).Name,
                            ControlCommand = trig.ControlCommand,
                            ExtraParameters = trig.ExtraParameters,
                            Selected = allSelected == true ? !_deSelectedList.Contains(trig.Id) : _selectedList.Contains(trig.Id)
                        };

            // A text filter matches the resolved DeviceName, or, for a region-type uid, the name
            // of the region whose id is the uid's device number.
            if (!string.IsNullOrWhiteSpace(input.Filter))
            {
                query = query.Where(trig => trig.DeviceName.Contains(input.Filter) ||
                ((UidHelper.GetDeviceType(trig.DeviceUid) == DeviceType.Region) && _regionRepository.FirstOrDefault(e => e.Id == UidHelper.GetDeviceNumber(trig.DeviceUid)) != null && _regionRepository.FirstOrDefault(e => e.Id == UidHelper.GetDeviceNumber(trig.DeviceUid)).Name.Contains(input.Filter)));
            }

            return query;
        }

        /// <summary>
        /// Returns one page of actions. totalCount comes from the unsorted, unpaged query, so it
        /// reports every matching row, not just the rows on this page.
        /// </summary>
        public async Task<PagedResultDto<AutomationActionViewDto>> GetAll(GetAutomationTrigger input)
        {

            var sortQuery = await GetAllQuery(input);
            // Sorting is a dynamic LINQ string from the client, such as "ControlCommand desc". It
            // defaults to ascending DeviceUid.
            var query = sortQuery.OrderBy(string.IsNullOrEmpty(input.Sorting) ? "DeviceUid asc" : input.Sorting).PageBy(input);

            var totalCount = sortQuery.Count();
            var entities = new List<AutomationActionViewDto>();
            // Each row's ExtraParameters JSON is parsed here, after paging, so only rows on the
            // current page are parsed.
            foreach (var trig in query.ToList())
            {
                var trigDto = new AutomationActionViewDto
                {
                    Id = trig.Id,
                    AutomationId = trig.AutomationId,
                    DeviceUid = trig.DeviceUid,
                    DeviceName = trig.DeviceName,
                    ControlCommand = trig.ControlCommand,
                    ExtraParameters = ActionParametersFromString(trig.ExtraParameters),
                    Selected = trig.Selected
                };
                entities.Add(trigDto);
            }

            return new PagedResultDto<AutomationActionViewDto>(totalCount, entities);
        }

        /// <summary>
        /// Loads at most 5000 selected ids into the base-class selected list. The device type
        /// argument is not used here.
        /// </summary>
        protected override async Task PrepareAllSelectedList(DeviceType devType)
        {
            var selectedList = await GetSelectedItemsQuery().Take(5000).ToListAsync();

            _selectedList = selectedList;

        }

        /// <summary>
        /// Queues a bulk delete of everything the current user has selected. The user id goes into
        /// a field because the background task reads it after this request ends.
        /// </summary>
        public async Task DeleteSelectedItems()
        {
            _userId = (int)GetCurrentUser().Id;

            // The handler runs only when the current unit of work completes. It starts
            // ProcessBatchDeleteBackgound on a separate task and does not wait for it to finish.
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                await Task.Factory.StartNew(ProcessBatchDeleteBackgound);
                return;
            };

            // Fills the user's selection rows (map type SelectAutomation) before the unit of work
            // commits, so the background delete can read them.
            await PrepareSelectedList(DeviceType.Automation);
        }

        /// <summary>
        /// The second argument tells the base selection logic whether a text filter is active.
        /// </summary>
        public async Task<int> SelectAll(GetAutomationTrigger input)
        {
            return await UpdateSelectAll(input, !string.IsNullOrWhiteSpace(input.Filter));
        }

        /// <summary>
        /// The base class calls this with a GetAutomationTrigger. Any other type turns into a null
        /// input and fails when the query is built.
        /// </summary>
        protected override async Task<int> GetAllQueryCount<T>(T param)
        {
            var input = param as GetAutomationTrigger;
            var query = await GetAllQuery(input);
            return query.Count();
        }

        /// <summary>
        /// Returns the ids of the first 5000 matching rows, sorted by input.Sorting or "Name asc"
        /// by default, for the base class to store as a selection.
        /// </summary>
        protected override async Task<IList<int>> GetAllQuery<T>(T param)
        {
            var input = param as GetAutomationTrigger;
            var sortQuery = await GetAllQuery(input);
            var query = sortQuery.OrderBy(string.IsNullOrEmpty(input.Sorting) ? "Name asc" : input.Sorting).PageBy(new PagedResultRequestDto { MaxResultCount = 5000, SkipCount = 0 });

            var items = await query.ToListAsync();
            return items.Select(x => x.Id).ToList();
        }

        /// <summary>
        /// Runs after the request's unit of work has ended, so it opens its own DbContext and uses
        /// the user id saved in _userId.
        /// </summary>
        private async Task ProcessBatchDeleteBackgound()
        {
            using var db = quadavanServiceDbContext.CreateDbContext();
            List<int> entities;
            entities = await db.CustomMaps.Where(x => x.MapType == (int)CustomMapType.SelectAutomation && x.PrimaryId == _userId).Select(x => x.ItemId).ToListAsync();

            var mapList = new List<int>();

            // Each selected id's action is removed and audited as a delete. Ids whose action no
            // longer exists are still added to the batch so their map rows get cleared.
            foreach (var id in entities)
            {
                var action = await db.AutomationActions.FirstOrDefaultAsync(x => x.Id == id);
                if (action != null)
                {
                    db.AutomationActions.Remove(action);
                    
                    var audit = new AutomationAuditHelper();
                    audit.InitAutomationAudit(null, action.Copy(), _userId, await GetParentName(action.AutomationId, db),
                        DbActionType.Delete, await Describe(action, db));
                    await audit.SendAuditLog();
                }

                mapList.Add(id);
                // Map rows are deleted, and pending removals saved, in batches of ten. With 23
                // ids, the saves happen after ids 10 and 20, and the last 3 are handled by the
                // final statements below.
                if (mapList.Count == 10)
                {
                    var userIdsToRemove = mapList.JoinAsString(",");
                    await db.Database.ExecuteSqlRawAsync($"delete from UmsCustomMap where PrimaryId = {_userId} and MapType = {(int)CustomMapType.SelectAutomation} and ItemId in ({userIdsToRemove})");
                    mapList.Clear();
                    await db.SaveChangesAsync();
                }
            }
            // Clears all of this user's remaining automation selection rows and saves any action
            // removals still pending.
            await db.Database.ExecuteSqlRawAsync($"delete from UmsCustomMap where PrimaryId = {_userId} and MapType = {(int)CustomMapType.SelectAutomation}");
            await db.SaveChangesAsync();
        }


        /// <summary>
        /// Looks up the action by primary key and maps it to the edit DTO.
        /// </summary>
        public async Task<CreateOrEditAutomationActionDto> GetAutomationActionForEdit(EntityDto input)
        {
            var automationAction = await _automationActionRepository.FirstOrDefaultAsync(input.Id);

            return ObjectMapper.Map<CreateOrEditAutomationActionDto>(automationAction);
        }

        /// <summary>
        /// Collects every problem first, then throws one AbpValidationException, so the caller sees
        /// all invalid fields at once.
        /// </summary>
        private async Task ValidateInputData(CreateOrEditAutomationActionDto input)
        {
            var validationErrors = new List<ValidationResult>();

            // AutomationId must match a primary key found through the device repository.
            if ((await _deviceRepository.FirstOrDefaultAsync(input.AutomationId)) == null)
            {
                validationErrors.Add(new ValidationResult("Invalid automation id supplied", new[] { "automationId" }));
            }

            // A region-type uid must name an existing region by its device number. Any other uid
            // must match an existing device's DeviceUid.
            if (UidHelper.GetDeviceType(input.DeviceUid) == DeviceType.Region &&
            await _regionRepository.FirstOrDefaultAsync(e => e.Id == UidHelper.GetDeviceNumber(input.DeviceUid)) == null)
            {
                validationErrors.Add(new ValidationResult("Invalid region uid supplied", new[] { "deviceId" }));
            }
            else if (UidHelper.GetDeviceType(input.DeviceUid) != DeviceType.Region &&
            await _deviceRepository.FirstOrDefaultAsync(e => e.DeviceUid == input.DeviceUid) == null)
            {
                validationErrors.Add(new ValidationResult("Invalid device uid supplied", new[] { "deviceId" }));
            }

            if (input.ControlCommand == ControlCommand.None)
            {
                validationErrors.Add(new ValidationResult("Invalid control command supplied", new[] { "controlCommand" }));
            }

            if (validationErrors.Any())
            {
                throw new AbpValidationException("Method arguments are not valid! See ValidationErrors for details.", validationErrors);
            }
        }
        /// <summary>
        /// An Id greater than zero edits, and anything else creates. Create writes the new key back
        /// into input.Id, so a new action with Id 0 returns its new key. An edit whose Id no longer
        /// exists changes nothing but still returns the given Id.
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
        /// Name recorded as the audit parent. It falls back to "Automation" when no device name is
        /// found for the id.
        /// </summary>
        private async Task<string> GetParentName(int id, quadavanDbContext db)
        {
            return  await GetDeviceName(id, db) ?? "Automation";
        }

        /// <summary>
        /// Builds the audit description. For example, a null DeviceUid gives "Command:" plus the
        /// command name plus ", Device:Any". Otherwise the device's name comes after "Device:".
        /// </summary>
        private async Task<string> Describe(AutomationAction act, quadavanDbContext db)
        {
            string ret = null;
            ret = string.Join("", "Command:");
            ret += act.ControlCommand.ToString();

            ret += ", Device:";
            if (act.DeviceUid == null)
            {
              ret = string.Join("", ret, "Any");
            }
            else
            {
              var deviceName = await GetDeviceName(act.DeviceUid, db);
              ret +=deviceName;
            }
            return ret;
        }

        [AbpAuthorize(AppPermissions.Pages_Automations_Create)]
        protected virtual async Task Create(CreateOrEditAutomationActionDto input)
        {
            // Validation runs before mapping, so invalid input never reaches the insert.
            await ValidateInputData(input);
            var action = ObjectMapper.Map<AutomationAction>(input);

            // Fetching the generated key here lets CreateOrEdit return it and lets the audit
            // record hold the saved entity.
            var newId = await _automationActionRepository.InsertAndGetIdAsync(action);
            input.Id = newId;


            // The audit is sent only after the unit of work completes. It uses a fresh DbContext
            // because the request's context may already be disposed by then.
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                using var db = quadavanServiceDbContext.CreateDbContext();
                
                var audit = new AutomationAuditHelper();
                audit.InitAutomationAudit(null, action, _userId, await GetParentName(action.AutomationId, db), DbActionType.Create,
                     await Describe(action, db));
                await audit.SendAuditLog();
                return;
            };
            
        }
        /// <summary>
        /// Callback used by the change audit to show uids as names: region uids give the region
        /// name, and other uids give the device name.
        /// </summary>
        private async Task<string> DeviceNameFromUid(string uid)
        {
            if (UidHelper.GetDeviceType(uid) == DeviceType.Region)
            {
                return AuditHelper.GetRegionName(UidHelper.GetDeviceNumber(uid));
            }
            else
            {
                return await GetDeviceName(uid);
            }
        }

        /// <summary>
        /// Callback that shows a time-zone id as its display name, or as the plain number when no
        /// supported time zone has that id.
        /// </summary>
        private string TzNameFromId(int id)
        {
            var tz = _serviceResourceManager.GetSupportTimeZoneInfos().FirstOrDefault(e => e.Id == id);
            if (tz == null)
            {
                return id.ToString();
            }
            else
            {
                return tz.DisplayName;
            }
        }

        /// <summary>
        /// Callback that localises a command type using the key "C" followed by the enum member
        /// name.
        /// </summary>
        private string CommandTypeFromVal(AutomationAction.CommandType cmd)
        {
            return L("C" + cmd);
        }

        [AbpAuthorize(AppPermissions.Pages_Automations_Edit)]
        protected virtual async Task Update(CreateOrEditAutomationActionDto input)
        {
            // If no action has this id, the method returns without an error and changes nothing.
            var action = await _automationActionRepository.FirstOrDefaultAsync(input.Id);
            if (action != null)
            {
                await ValidateInputData(input);

                // The audit gets a copy taken before the mapping below, so it can compare old
                // values with new ones. UserId.Value throws if the session has no user.
                var audit = new AutomationAuditHelper();
                audit.InitAutomationAudit(input, action.Copy(), (int)(AbpSession.UserId.Value), await GetParentName(action.AutomationId, null));

                ObjectMapper.Map(input, action);

                await _automationActionRepository.UpdateAsync(action);

                // Records the changed fields, using the three callbacks to show uids, time zones
                // and command types as readable text. Sending waits for the unit of work to
                // commit.
                await audit.AddDeviceChangesLog(action, DeviceNameFromUid, TzNameFromId, CommandTypeFromVal);
                _unitOfWorkManager.Current.Completed += async (sender, args) =>
                {
                    await audit.SendAuditLog();
                    return;
                };
            }
        }

        [AbpAuthorize(AppPermissions.Pages_Automations_Delete)]
        public async Task Delete(EntityDto input)
        {
            // The entity is kept before deletion so the audit handler can still describe it after
            // the row is gone.
            var deleteAction = await _automationActionRepository.FirstOrDefaultAsync(input.Id);
            var action = deleteAction;
            if (deleteAction != null)
            {
                _userId = (int)GetCurrentUser().Id;

                await _automationActionRepository.DeleteAsync(input.Id);


                // Same post-commit pattern as Create, recording a Delete with a copy of the
                // removed action.
                _unitOfWorkManager.Current.Completed += async (sender, args) =>
                {
                    using var db = quadavanServiceDbContext.CreateDbContext();

                    var audit = new AutomationAuditHelper();
                    audit.InitAutomationAudit(null, action.Copy(), _userId, await GetParentName(action.AutomationId, db),
                        DbActionType.Delete, await Describe(action, db));
                    await audit.SendAuditLog();
                    return;
                };

            }
        }


        /// <summary>
        /// Gives the commands a user may choose, by category. Region commands are removed from the
        /// all-devices list, and Report offers SendReport only with the reports permission. Any
        /// category not handled leaves the list null, which ends up as an empty result.
        /// </summary>
        public Task<IList<SupportCommandInfo>> GetActionCommands(AutomationActionCommandType commandType)
        {
            IList<SupportCommandInfo> cmds = null;

            switch (commandType)
            {
                case AutomationActionCommandType.AllDevices:
                    // Keeps one entry per ControlCommand, then drops any command also offered for
                    // regions.
                    cmds = _serviceResourceManager.GetAllSupportCommands().DistinctBy(e => e.ControlCommand).ToList();
                    var automationCommands = _serviceResourceManager.GetCommandList(DeviceType.Region);
                    cmds = cmds.ExceptBy(automationCommands.Select(e => e.ControlCommand), e => e.ControlCommand).ToList();

                    break;
                case AutomationActionCommandType.None:
                    cmds = _serviceResourceManager.GetCommandList(DeviceType.Region);
                    break;
                case AutomationActionCommandType.Report:
                    cmds = new List<SupportCommandInfo>();
                    if (PermissionChecker.IsGranted(AppPermissions.Pages_Reports))
                    {
                        cmds.Add(new SupportCommandInfo
                        {
                            CommandText = $"{ControlCommand.SendReport}",
                            ControlCommand = ControlCommand.SendReport,
                            Permission = AppPermissions.Pages_Reports,
                        });
                    }
                    break;
                case AutomationActionCommandType.GetDevice:
                    cmds = new List<SupportCommandInfo>();
                    cmds.Add(new SupportCommandInfo
                    {
                        CommandText = $"{ControlCommand.ClearAlarms}",
                        ControlCommand = ControlCommand.ClearAlarms
                    });
                    break;
            }

            IList<SupportCommandInfo> permitCmds = new List<SupportCommandInfo>();
            if (!cmds.IsNullOrEmpty())
            {
                foreach (var cmd in cmds)
                {
                    // These six commands are never offered as automation actions, whatever
                    // permissions the user holds.
                    if (cmd.ControlCommand == ControlCommand.MultipleControl || cmd.ControlCommand == ControlCommand.ForceDownload
                        || cmd.ControlCommand == ControlCommand.GetParameters || cmd.ControlCommand == ControlCommand.FullDownload
                        || cmd.ControlCommand == ControlCommand.UpdateFirmware || cmd.ControlCommand == ControlCommand.SendSms)
                        continue;
                    // A command with no permission is always allowed. One with a permission is
                    // allowed only if that permission is defined and granted, so unknown
                    // permission names are dropped.
                    if (cmd.Permission == null)
                    {
                        permitCmds.Add(cmd);
                        continue;
                    }
                    var perm = PermissionManager.GetPermissionOrNull(cmd.Permission);
                    if (perm == null) continue;
                    if (PermissionChecker.IsGranted(cmd.Permission))
                        permitCmds.Add(cmd);
                }
            }
            // Sorted by display text. No work here is awaited, so the result is returned as a
            // completed task.
            permitCmds = permitCmds.OrderBy(e => e.CommandText).ToList();
            return Task.FromResult(permitCmds);
        }

        /// <summary>
        /// Loads the region filter and works out the device types matching the text and type
        /// filters, then hands the query building to the device app service along with this
        /// service's repositories and filter state.
        /// </summary>
        private async Task<IQueryable<DeviceDto>> GetDevicesQueryAsync(GetDevicesByCommandInput input)
        {
            await InitRegionFilterAndSelection(input.RegionIdFilter);


            var deviceTypes = GetMatchedDeviceTypes(new GetDevicesInput() { Filter = input.Filter, DeviceTypeFilter = input.DeviceTypeFilter });

            return await _deviceAppService.GetDevicesQuery(input, deviceTypes,
                _deviceRepository, _deviceConfigRepository, _siteRepository, _customMapRepository, _listAppService, _fitleredRegionIds, _userId);

        }

        /// <summary>
        /// Lists the devices that can run the given command. If the resource manager has no device
        /// types for the command, nothing matches.
        /// </summary>
        public async Task<PagedResultDto<DeviceDto>> GetDevicesByCommand(GetDevicesByCommandInput input)
        {
            var lst = _serviceResourceManager.GetDeviceTypeList(input.ControlCommand);

            var query = await GetDevicesQueryAsync(input);
            IQueryable<DeviceDto> devices = query
                .Where(e => lst == null ? false : lst.Contains(e.Type));
            // SetModel is limited further: sensor-type devices must be the KWH model, and all
            // other devices must be one of the three flow or volume models.
            if (input.ControlCommand == ControlCommand.SetModel)
            {
                // special exception for emon310/312
                devices = devices.Where(e => e.Type == DeviceType.Sensor ? e.Model == (int)Emon310Model.KWH :
                    (e.Model == (int)Emon312ModelCommon.FlowVolume || e.Model == (int)Emon312ModelCommon.Flow || e.Model == (int)Emon312ModelCommon.Volume));
            }

            // Counted before paging, so the total covers all matching devices. The default sort is
            // ascending Type.
            var devicesCount = await devices.CountAsync();

            string sortString = string.IsNullOrEmpty(input.Sorting) ? "Type asc" : input.Sorting;
            var entities = devices.OrderBy(sortString).PageBy(input).ToList();


            return new PagedResultDto<DeviceDto>(devicesCount, entities);
        }

        /// <summary>
        /// The uid identifies a report template. Its id is the uid's device number, or, when that
        /// is zero or less, the whole uid read as an integer, with parse failures ignored. For
        /// example, a plain "12" gives template 12 if GetDeviceNumber returns zero or less. No
        /// positive id, or no template found, gives null.
        /// </summary>
        async Task<IList<ActionParameter>> GetExtraCommandParametersByReportTemplate(string deviceUid)
        {
            int repId = UidHelper.GetDeviceNumber(deviceUid);
            if (repId <= 0)
            {
                try
                {
                    repId = int.Parse(deviceUid);
                }
                catch 
                {}
            }
            if (repId > 0)
            {
                using var db = quadavanServiceDbContext.CreateDbContext();
                var rep = await AutomationActivityService.GetReportTemplateAsync(repId, db);
                if (rep != null)
                {
                    // Adds a recipient phone number parameter to the template's list if it has
                    // none.
                    var recparm = rep.Parameters.FirstOrDefault(p => p.ActionParameterType == ActionParameterType.RecipientPhoneNumber);
                    if (recparm == null)
                    {
                        recparm = new ActionParameter { ActionParameterType = ActionParameterType.RecipientPhoneNumber };
                        rep.Parameters.Add(recparm);
                    }

                    // Control reports also get a client-reply check with Yes=1 and No=0 choices.
                    // Its default is forced to "0" even when the template already had the
                    // parameter.
                    if (rep.ReportType == ReportType.ControlReport)
                    {
                        var tochk = rep.Parameters.FirstOrDefault(p => p.ActionParameterType == ActionParameterType.CheckClientReply);
                        if (tochk == null)
                        {
                            tochk = new ActionParameter { ActionParameterType = ActionParameterType.CheckClientReply
                                , ResourceText = $"{ActionParameterType.CheckClientReply}"
                                , Default = "0" };
                            rep.Parameters.Add(tochk);
                        }
                        tochk.Default = "0";
                        tochk.Selections = new List<ActionSelect>(2) { new ActionSelect { KeyText = L("Yes"), Value = "1" }, new ActionSelect { KeyText = L("No"), Value = "0" }, };

                    }

                    recparm.ResourceText = "Recipient Operator";
                    // A recipient user name parameter is added unless the template already has a
                    // user name or an email address parameter.
                    if (!rep.Parameters.Any(p => p.ActionParameterType == ActionParameterType.RecipientUserName
                    || p.ActionParameterType == ActionParameterType.EmailAddress))
                    {
                        rep.Parameters.Add(new ActionParameter { ActionParameterType = ActionParameterType.RecipientUserName });
                    }
                    return rep.Parameters;
                }
            }
            return null;
        }

        /// <summary>
        /// For SendReport, deviceUid refers to a report template, not a device. For other commands,
        /// the parameters come from the command list supported by that device.
        /// </summary>
        public async Task<IList<ActionParameter>> GetExtraCommandParametersByDevice(ControlCommand command, string deviceUid)
        {
            if (command == ControlCommand.SendReport)
            {
                return await GetExtraCommandParametersByReportTemplate(deviceUid);
            }

            var cmdsInfo = await _deviceControlAppService.GetSupportCommands(new StatusControlRequestDto { DeviceUid = deviceUid });
            // SingleOrDefault throws if the device lists the same command more than once. A
            // command the device doesn't support gives null.
            SupportCommandInfo cmdInfo = cmdsInfo.SupportCommands.SingleOrDefault(e => e.ControlCommand == command);

            if (cmdInfo == null) { return null; };
            return cmdInfo.ExtraParameters;

        }

    }
}
