/*
 * Assigns and unassigns regions for a cardholder, pages region selections, and applies bulk edits
 * to department, user access group (UAG) and regions across many cardholders. State is kept in
 * instance fields (_cardholderId, _selectedList, _assignSelectedItems, _bulkEditInput, _userId,
 * _tenantId) that the request-time methods set and the later background methods read. The heavy
 * work is queued on the current unit of work's Completed event, so it starts only after the
 * request's unit of work finishes and runs on its own DbContext. For a bulk edit, the request
 * records the chosen ids with the list service, and the background pass reads the user's
 * ListInProgress map rows. It then edits each cardholder, sends its audit log, clears the
 * in-progress rows in batches and finally notifies the user. UAG changes also send delete and add
 * user messages to controllers.
 */
using Abp;
using Abp.Application.Services.Dto;
using Abp.Auditing;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.Extensions;
using Abp.Linq.Extensions;
using Abp.Notifications;
using Abp.UI;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using quadavan.Auditing;
using quadavan.Entities.Common;
using quadavan.Entities.Dtos;
using quadavan.EntityFrameworkCore;
using quadavan.Notifications;
using quadavan.Services;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using quadavan.Authorization;
using UserPacket = quadavan.ServiceCore.Shared.UserPacket;

namespace quadavan.Entities
{

    public partial class WmsCardHoldersAppService : quadavanMELLALIOAppServiceBase<DeviceDto>, IWmsCardHoldersAppService
    {

        protected async Task PrepareSelectedListAndAudit(int cardholderId)
        {
            // The handler reads the _cardHolderAuditHelper field when the unit of work completes,
            // not now, so it sends the helper created further down in this method.
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                if (_cardHolderAuditHelper != null)
                {
                    await _cardHolderAuditHelper.SendAuditLog();
                }
            };

            _cardholderId = cardholderId;
            await PrepareSelectedList(DeviceType.CardHolderRegion);
            // The repository lookup can return null, and the mapping and audit setup below use the
            // result as it stands.
            var cardholder = await _cardHolderRepository.FirstOrDefaultAsync(_cardholderId);

            
            var cardholderDto = new ModifyCardHolderDto() { CardHolderDto = new() };
            ObjectMapper.Map(cardholder, cardholderDto.CardHolderDto);
            // A fresh helper is made on each call, replacing any earlier one; its change log
            // starts from the cardholder's current stored state.
            _cardHolderAuditHelper = new CardHolderAuditHelper(_localizationManager);
            _cardHolderAuditHelper.InitCardHolderAudit(cardholderDto, cardholder, _userId);
            _cardHolderAuditHelper.BeginChangeLog(cardholderDto.CardHolderDto, cardholder);
        }

        private async Task<bool> AssignSelectedRegions(int cardholderId)
        {
            // StartNew with an async delegate gives a task that completes once the delegate hands
            // back its inner task, so this handler does not wait for the region assignment to
            // finish.
            _unitOfWorkManager.Current.Completed += async (sender, args) => {
                await Task.Factory.StartNew(AssignSelectedRegionsBackground, CancellationToken.None);
            };

            // GetSelectedRegionItemsQuery reads this flag, so in select-all mode assigning draws
            // its candidates from the regions not yet assigned.
            _assignSelectedItems = true;
            await PrepareSelectedListAndAudit(cardholderId);
            foreach (var id in _selectedList)
            {
                // Ids with no matching region are skipped and get no change-log entry, but they
                // stay in _selectedList and are still passed to the background assignment.
                var item = await _regionRepository.FirstOrDefaultAsync(id);
                if (item != null)
                {
                    // Each assignment is logged as a change from "None" to the region name; these
                    // entries go out with the audit sent on unit of work completion.
                    _cardHolderAuditHelper.GetUmsAuditInfo().ChangeLogs.Add( new ChangeLog { Field="Region", Old = "None", New= item.Name});
                }
            }

            return true;
        }

        private async Task AssignSelectedRegionsBackground()
        {
            var assignRegions = new AssignRegionsDto()
            {
                RegionIds = _selectedList,
                Id = _cardholderId
            };

            // The user id passed here comes from the _userId field, which is set outside this
            // method.
            await _regionsAppService.AddCardholderAssignedRegionsBackground(assignRegions, _userId);
            // Permissions are refreshed only for the regions in this selection, after the
            // background call has been awaited.
            _servicePermissionManager.RefreshRegionsPermission(_selectedList);
        }

        private async Task<bool> UnassignSelectedRegions(int cardholderId)
        {
            _unitOfWorkManager.Current.Completed += async (sender, args) => {
                await Task.Factory.StartNew(UnassignSelectedRegionsBackground, CancellationToken.None);
            };

            // With false, select-all mode resolves to the regions already assigned, which are the
            // only ones that can be removed.
            _assignSelectedItems = false;
            await PrepareSelectedListAndAudit(cardholderId);

            foreach (var id in _selectedList)
            {
                var item = await _regionRepository.FirstOrDefaultAsync(id);
                if (item != null)
                {
                    // This mirrors the assign path with Old and New swapped, so the audit shows
                    // each removed region name going to "None".
                    _cardHolderAuditHelper.GetUmsAuditInfo().ChangeLogs.Add(new ChangeLog { Field = "Region", Old = item.Name, New= "None" });
                }
            }

            return true;
        }

        private async Task UnassignSelectedRegionsBackground()
        {
            var assignRegions = new AssignRegionsDto()
            {
                RegionIds = _selectedList,
                Id = _cardholderId
            };
            
            await _regionsAppService.RemoveCardholderAssignedRegionsBackground(assignRegions, _userId);
            _servicePermissionManager.RefreshRegionsPermission(_selectedList);
        }

        private IQueryable<int> GetSelectedRegionItemsQuery()
        {

            // In select-all mode the ids come from a query rather than from stored picks.
            // Assigning uses the unassigned query and unassigning the assigned one, both limited
            // to _cardholderId with OnlySelected set.
            if(_allSelected)
            {
                var input = new ListCommonInput()
                {
                    Id = _cardholderId,
                    OnlySelected = true
                };

                Task<IQueryable<DeviceDto>> result = null;
                if (_assignSelectedItems)
                {
                    result = GetAllRegionsUnassignedQuery(input);
                }
                else
                {
                    result = GetAllRegionsAssignedQuery(input);
                }

                // .Result blocks the calling thread until the query task finishes before the ids
                // are projected.
                return result.Result.Select(x => x.Id);
            }
            else
            {
                // Outside select-all mode the ids come from the shared helper over the region
                // repository.
                return GetSelectedItemsQuery(_regionRepository);
            }
        }

        public async Task<int> SelectAllAssignedRegions(ListCommonInput input)
        {
            // The id-list function and the query function are both handed to the shared select-all
            // helper.
            return await SelectAllAssignedHelper(input, GetAllAssignedRegionsQuery<ListCommonInput>, GetAllRegionsAssignedQuery);
        }

        private async Task<IList<int>> GetAllAssignedRegionsQuery<T>(T param)
        {
            // The generic parameter is cast back to ListCommonInput; the sorting and paging below
            // rely on its fields.
            var input = param as ListCommonInput;
            var query = (await GetAllRegionsAssignedQuery(input)).
                OrderBy(string.IsNullOrEmpty(input.Sorting) ? $"name asc" : input.Sorting);
            // Only the first 5000 ids are returned, so a select-all over more assigned regions
            // stops at that cap.
            var paginatedQuery = query.PageBy(new PagedResultRequestDto() { MaxResultCount = 5000, SkipCount = 0 });
            return await paginatedQuery.Select(x => x.Id).ToListAsync();
        }

        protected override async Task<int> SelectAllUnassigned(ListCommonInput input)
        {
            var result = await UpdateSelectAll(input, GetAllUnassignedRegionsQuery<ListCommonInput>, true);
            if(result.SelectedAll)
            {
                //calculate other possible outcomes for allmode, by getting unassigned records count.
                var unassignedQueryRequest = await GetAllRegionsUnassignedQuery(new ListCommonInput());
                // Example: with 120 unassigned records in total and a result count of 20, the
                // method returns 100. The total comes from an empty ListCommonInput, so no filter
                // from the caller's input is applied to it.
                result.Count = await unassignedQueryRequest.CountAsync() - result.Count;
            }
            
            return result.Count;
        }

        private async Task<IList<int>> GetAllUnassignedRegionsQuery<T>(T param)
        {
            var input = param as ListCommonInput;
            var query = (await GetAllRegionsUnassignedQuery(input)).
                OrderBy(string.IsNullOrEmpty(input.Sorting) ? $"name asc" : input.Sorting);
            var paginatedQuery = query.PageBy(new PagedResultRequestDto() { MaxResultCount = 5000, SkipCount = 0 });
            return await paginatedQuery.Select(x => x.Id).ToListAsync();
        }

        [HttpPost]
        [AbpAuthorize(AppPermissions.Pages_CardHolders_Edit)]
        public async Task BulkEdit(BulkEditCardHoldersDto input)
        {
            // The handler is registered first but fires only if the unit of work completes. A call
            // refused by the in-progress check below throws first and starts no background edit.
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                Logger.Info($"[BulkEdit] UoW Completed fired, starting background task userId={_userId}");
                await Task.Factory.StartNew(ProcessBulkEditBackground, CancellationToken.None);
            };

            // Only one bulk edit may run at a time: any in-progress entries make the call fail
            // with a localized message.
            if (await _listAppService.GetInProgressCount() > 0)
            {
                throw new UserFriendlyException(L("BulkEditInProgress"));
            }

            // These fields carry the input, user and tenant to ProcessBulkEditBackground, which
            // runs after the request and reads them instead of the session.
            _bulkEditInput = input;
            _userId = (int)GetCurrentUser().Id;
            _tenantId = AbpSession.TenantId;

            var visibleIds = await _listAppService.GetSelectedList();
            List<int> selectedIds;
            // A 0 in the selection marks select-all mode, where the positive ids are exclusions.
            // Example: [0, 7, 9] selects every cardholder except 7 and 9, and [3, 5] selects just
            // 3 and 5.
            if (visibleIds.Contains(0))
            {
                var excludedIds = visibleIds.Where(id => id > 0).ToHashSet();
                // The all-mode query has no ordering, so when more than 5000 cardholders match,
                // which 5000 are taken is up to the database.
                selectedIds = await _cardHolderRepository.GetAll()
                    .Where(ch => !excludedIds.Contains(ch.Id))
                    .Select(ch => ch.Id)
                    .Take(5000)
                    .ToListAsync();
            }
            else
            {
                selectedIds = visibleIds.Where(id => id > 0).Take(5000).ToList();
            }

            Logger.Info($"[BulkEdit] BulkEdit called: userId={_userId} input={JsonSerializer.Serialize(input)} selectedIds=[{string.Join(",", selectedIds)}]");
            // The background pass does not reuse these ids; it reads the ListInProgress map rows
            // for the user instead.
            await _listAppService.StartExecute(selectedIds);
            // The selection is rewritten so that every id that will be processed shows as checked.
            await _listAppService.UpdateSelection(new ListSelectionDto { ListItems = selectedIds.Select(id => new ListItem { Id = id, Checked = true }).ToList() });
        }

        private async Task ProcessBulkEditBackground()
        {
            Logger.Info($"[BulkEdit] ProcessBulkEditBackground started: userId={_userId} input={JsonSerializer.Serialize(_bulkEditInput)}");

            try
            {
                // The background work runs after the request, so it creates its own context rather
                // than using the request's repositories.
                using var db = quadavanServiceDbContext.CreateDbContext();

                var selectedIds = await db.CustomMaps
                    .Where(x => x.MapType == CustomMapType.ListInProgress && x.PrimaryId == _userId)
                    .Select(x => x.ItemId)
                    .ToListAsync();

                Logger.Info($"[BulkEdit] ListInProgress count={selectedIds.Count} ids=[{string.Join(",", selectedIds)}]");

                var input = _bulkEditInput;
                List<int> newDeptCustomFields = null;
                var mapList = new List<int>();

                foreach (var id in selectedIds)
                {
                    var cardholder = await db.CardHolders.FirstOrDefaultAsync(x => x.Id == id);
                    // Missing cardholders still go into mapList, so their in-progress rows are
                    // cleared with the rest of the batch.
                    if (cardholder == null) { Logger.Warn($"[BulkEdit] Cardholder id={id} not found, skipping"); mapList.Add(id); continue; }

                    Logger.Info($"[BulkEdit] Processing cardholder id={id} currentDept={cardholder.DepartmentId}");

                    var auditHelper = new CardHolderAuditHelper(_localizationManager);
                    // The DTO is set to the target department and UAG before the audit starts, so
                    // the change log compares stored values with the new ones.
                    var cardholderDto = CardHolderAuditHelper.Convert(cardholder);

                    if (input.DepartmentId is > 0)
                        cardholderDto.DepartmentId = input.DepartmentId.Value;
                    if (!input.InheritUagFromDepartment && input.UAGId is > 0)
                    {
                        cardholderDto.UAGId = input.UAGId.Value;
                        cardholderDto.UAGLinked = true;
                    }

                    auditHelper.InitCardHolderAudit(new CreateOrEditCardHolderDto { CardHolderDto = cardholderDto }, cardholder, _userId, DbActionType.Modified);
                    auditHelper.BeginChangeLog(cardholderDto, cardholder);

                    if (input.DepartmentId is > 0)
                    {
                        // The new department's custom field ids are loaded once and reused for
                        // every cardholder, since the target department is the same for all.
                        newDeptCustomFields ??= await db.CustomMaps
                            .Where(m => m.MapType == CustomMapType.Department && m.PrimaryId == input.DepartmentId)
                            .Select(m => m.ItemId)
                            .ToListAsync();

                        Logger.Info($"[BulkEdit] Updating dept: cardholder={id} newDept={input.DepartmentId.Value}");
                        await BulkUpdateDepartmentAsync(db, cardholder, input.DepartmentId.Value, newDeptCustomFields);
                    }

                    if (input.InheritUagFromDepartment)
                    {
                        // This reads the department after any change above, so inheriting uses the
                        // new department's UAG. Cardholders with no department are left unchanged.
                        int deptId = cardholder.DepartmentId ?? 0;
                        if (deptId > 0)
                        {
                            var deptUagId = await db.Departments
                                .Where(d => d.Id == deptId)
                                .Select(d => (int?)d.UAGId)
                                .FirstOrDefaultAsync();

                            // A null result (department not found) or a UAG of 0 fails this test,
                            // and the cardholder is unlinked from any UAG.
                            if (deptUagId > 0)
                                await BulkUpdateUagAsync(db, cardholder, deptUagId.Value);
                            else
                            {
                                cardholder.UAGId = null;
                                cardholder.UAGLinked = false;
                            }
                        }
                    }
                    else if (input.UAGId is > 0)
                    {
                        // BulkUpdateUagAsync saves the context itself, so pending department and
                        // custom field changes for this cardholder are written at that point too.
                        await BulkUpdateUagAsync(db, cardholder, input.UAGId.Value);
                    }

                    if (input.AssignRegionId is > 0 || input.UnassignRegionId is > 0)
                    {
                        var regionsBefore = await GetAssignedRegionNamesAsync(db, cardholder.Id);

                        if (input.AssignRegionId is > 0)
                            await BulkAssignRegionAsync(db, cardholder, input.AssignRegionId.Value);

                        if (input.UnassignRegionId is > 0)
                            await BulkUnassignRegionAsync(db, cardholder, input.UnassignRegionId.Value);

                        // The region changes are saved before the second name lookup so that it
                        // reads the updated assignments. Example: assigning a region that was
                        // already there leaves the names equal, and no change log is added.
                        await db.SaveChangesAsync();

                        var regionsAfter = await GetAssignedRegionNamesAsync(db, cardholder.Id);
                        if (regionsBefore != regionsAfter)
                            auditHelper.GetUmsAuditInfo().ChangeLogs.Add(new ChangeLog { Field = "Region", Old = regionsBefore, New = regionsAfter });
                    }

                    db.CardHolders.Update(cardholder);
                    await auditHelper.SendAuditLog();
                    mapList.Add(id);

                    // Every 10 cardholders, their in-progress rows are cleared, the changes are
                    // saved and tracking is reset, so tracked entities do not pile up. Example:
                    // with 25 cardholders, batches close at 10 and 20, and the final save and
                    // delete handle the last 5.
                    if (mapList.Count == 10)
                    {
                        await ClearInProgessList(db, mapList);
                        mapList.Clear();
                        await db.SaveChangesAsync();
                        db.ChangeTracker.Clear();
                    }
                }

                Logger.Info("[BulkEdit] Saving final changes");
                await db.SaveChangesAsync();
                // This delete removes all of the user's remaining in-progress rows, including the
                // last partial batch of fewer than 10.
                await db.Database.ExecuteSqlInterpolatedAsync($"delete from UmsCustomMap where PrimaryId = {_userId} and MapType = {CustomMapType.ListInProgress}");
                Logger.Info($"[BulkEdit] ProcessBulkEditBackground completed: userId={_userId}");
                await _appNotifier.SendNotificationAsync(
                    new UserIdentifier(_tenantId, _userId),
                    "App.BulkEditCardholdersCompleteMessage", string.Empty, NotificationSeverity.Info);

                // Region permissions are refreshed once, only for the assigned and unassigned
                // region ids, after every cardholder has been processed.
                if (input.AssignRegionId is > 0 || input.UnassignRegionId is > 0)
                {
                    var changedRegionIds = new List<int>();
                    if (input.AssignRegionId is > 0) changedRegionIds.Add(input.AssignRegionId.Value);
                    if (input.UnassignRegionId is > 0) changedRegionIds.Add(input.UnassignRegionId.Value);
                    _servicePermissionManager.RefreshRegionsPermission(changedRegionIds);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and the in-progress entries are cleared, so a later bulk edit
                // is not refused.
                Logger.Error($"[BulkEdit] ProcessBulkEditBackground failed: userId={_userId} error={ex.Message}", ex);
                // The first context was declared with using inside the try block, so it is already
                // disposed here and a new one is needed for the cleanup.
                try
                {
                    using var cleanupDb = quadavanServiceDbContext.CreateDbContext();
                    await cleanupDb.Database.ExecuteSqlInterpolatedAsync($"delete from UmsCustomMap where PrimaryId = {_userId} and MapType = {CustomMapType.ListInProgress}");
                }
                catch (Exception cleanupEx)
                {
                    // A cleanup failure is only logged; nothing awaits this background task, so
                    // there is no caller to pass the error to.
                    Logger.Error($"[BulkEdit] Cleanup after failure failed: userId={_userId} error={cleanupEx.Message}", cleanupEx);
                }
            }
        }

        public async Task BulkEditForDepartmentAsync(int departmentId, int newUagId, int? tenantId, int userId)
        {
            // These fields are set so that the later steps in this pass run with the given tenant
            // and user instead of session values.
            _tenantId = tenantId;
            _userId = userId;
            try
            {
                using var db = quadavanServiceDbContext.CreateDbContext();
                // All cardholders in the department are loaded with no 5000 cap, and their ids are
                // fixed before any UAG changes.
                var cardholderIds = await db.CardHolders
                    .Where(c => c.DepartmentId == departmentId)
                    .Select(c => c.Id)
                    .ToListAsync();

                foreach (var id in cardholderIds)
                {
                    var cardholder = await db.CardHolders.FirstOrDefaultAsync(x => x.Id == id);
                    if (cardholder == null) continue;

                    var auditHelper = new CardHolderAuditHelper(_localizationManager);
                    var cardholderDto = CardHolderAuditHelper.Convert(cardholder);
                    cardholderDto.UAGId = newUagId;
                    cardholderDto.UAGLinked = true;

                    auditHelper.InitCardHolderAudit(new CreateOrEditCardHolderDto { CardHolderDto = cardholderDto }, cardholder, userId, DbActionType.Modified);
                    auditHelper.BeginChangeLog(cardholderDto, cardholder);

                    // Each cardholder is audited, saved and detached on its own, so if one fails,
                    // the cardholders before it keep their changes.
                    await BulkUpdateUagAsync(db, cardholder, newUagId);
                    await auditHelper.SendAuditLog();
                    await db.SaveChangesAsync();
                    db.ChangeTracker.Clear();
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so the remaining cardholders in the
                // department are not processed.
                Logger.Error($"[BulkEditForDepartment] dept={departmentId} uag={newUagId} error={ex.Message}", ex);
            }
        }

        private async Task BulkUpdateDepartmentAsync(quadavanDbContext db, CardHolder cardholder, int newDeptId, List<int> newDeptCustomFields)
        {
            // An unchanged department returns at once, which leaves the cardholder's custom fields
            // untouched.
            if (cardholder.DepartmentId == newDeptId)
                return;

            var cardholderCustomFields = await db.CustomMaps
                .Where(m => m.PrimaryId == cardholder.Id && m.MapType == CustomMapType.Cardholder)
                .ToListAsync();

            // Custom fields the new department does not define are removed. Example: cardholder
            // fields {4, 6} and department fields {4, 5} remove 6 and keep 4. The list must not be
            // null; the caller loads it first.
            var fieldsToRemove = cardholderCustomFields.Where(x => !newDeptCustomFields.Contains(x.ItemId));
            foreach (var field in fieldsToRemove)
                db.CustomMaps.Remove(field);

            // The removals and the new department are only tracked here and are written by the
            // caller's next SaveChanges.
            cardholder.DepartmentId = newDeptId;
        }

        private async Task BulkUpdateUagAsync(quadavanDbContext db, CardHolder cardholder, int newUagId)
        {
            // A cardholder already linked to the target UAG needs no change and no controller
            // messages.
            if (cardholder.UAGLinked == true && cardholder.UAGId == newUagId)
                return;

            // Capture OLD controller IDs and new delete packets BEFORE changing UAGId
            var oldControllerIds = await GetControllerIdsForCardholderCurrentUagAsync(db, cardholder);
            // The delete packets are built from the current state for the move to newUagId, before
            // the UAG is changed below.
            var deletePackets = await BuildBulkDeletePacketsForUagChangedAsync(db, cardholder.Id, newUagId);

            // Remove old UAG map entries if unlinked
            if (cardholder.UAGLinked != true)
            {
                // The raw SQL runs immediately, outside SaveChanges, and removes the cardholder's
                // own MELLALIO map rows.
                await db.Database.ExecuteSqlInterpolatedAsync(
                    $"delete from UmsMELLALIOMap where PrimaryId = {cardholder.Id} and MapType = {(int)MELLALIOMapType.Cardholder}");
            }

            // The UAG is set and saved before any controller messages go out, so the stored record
            // already holds the new UAG.
            cardholder.UAGId = newUagId;
            cardholder.UAGLinked = true;

            db.CardHolders.Update(cardholder);
            await db.SaveChangesAsync();

            // User numbers for the new UAG are synchronized after the save and before any delete
            // or add packets are sent.
            await SyncUserNumbersForUagChangeAsync(db, cardholder.Id, newUagId);

            foreach (var packet in deletePackets)
            {
                // Only packets with a positive user number are sent. Each targets an AdvancedDoor
                // device id built from its controller id and user number, with the whole packet
                // sent as JSON.
                if (packet.UserNo is > 0)
                {
                    await PanelCommsServiceClient.SendConfigRequestAsync(new SendConfigMsg
                    {
                        DeviceUid = UidHelper.BuildDeviceUid(DeviceType.AdvancedDoor, packet.ControllerId, packet.UserNo.Value),
                        ConfigCommand = ConfigCommand.DeleteUser,
                        ConfigData = JsonSerializer.Serialize(packet)
                    });
                }
            }

            // Adds are sent last and are passed the controller ids captured before the change.
            await SendAddPacketsForNewControllersAsync(db, cardholder.Id, newUagId, oldControllerIds);
        }
    }
}
