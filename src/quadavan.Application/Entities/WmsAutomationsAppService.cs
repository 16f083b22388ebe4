/*
 * Serves the automation list screen: paged, filtered listing, selection-driven bulk delete, single
 * delete, and create-or-edit of automations, which are stored as Device rows of type Automation
 * with child trigger and action rows. GetAllQuery builds the shared query, applying the region
 * filter, the user's saved selection and the text filter, and both the paged listing and the
 * base-class selection overrides reuse it. Change events and audit logs are attached to the
 * current unit of work's Completed event, so they fire only after the database commit succeeds.
 * Bulk delete runs on a separate DbContext in a background task once the selection has been
 * persisted.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Microsoft.EntityFrameworkCore;
using Abp.UI;
using System;
using Abp.Domain.Repositories;
using quadavan.Auditing;
using quadavan.ServiceCore.Shared;
using quadavan.EntityFrameworkCore;
using System.Linq.Expressions;
using Abp.Domain.Uow;
using Abp.Linq.Extensions;
using NPOI.Util;
using quadavan.Entities.Dtos;
using quadavan.Services;
using quadavan.Authorization;


namespace quadavan.Entities
{
    [AbpAuthorize(AppPermissions.Pages_Automations)]
    public partial class WmsAutomationsAppService : quadavanCommonListAppServiceBase, IWmsAutomationsAppService
    {
        /// <summary>
        /// Trigger and action rows are keyed to the automation through AutomationId, which holds
        /// the Device id.
        /// </summary>
        private readonly IRepository<AutomationTrigger> _automationTriggerRepository;
        private readonly IRepository<AutomationAction> _automationActionRepository;
        private AutomationAuditHelper _automationAuditHelper;

        /// <summary>
        /// Device, permission and unit-of-work dependencies are assigned to fields declared outside
        /// this class, while the base constructor receives the list service and custom-map
        /// repository.
        /// </summary>
        public WmsAutomationsAppService(IListAppService listAppService, IUnitOfWorkManager unitOfWorkManager, IRepository<Device> deviceRepository,
            IServicePermissionManager servicePermissionManager, IRepository<AutomationTrigger> automationTriggerRepository,
            IRepository<AutomationAction> automationActionRepository, IRepository<CustomMap> customMapRepository) :
            base(listAppService, customMapRepository)
        {
            _deviceRepository = deviceRepository;
            _servicePermissionManager = servicePermissionManager;
            _automationTriggerRepository = automationTriggerRepository;
            _automationActionRepository = automationActionRepository;
            _unitOfWorkManager = unitOfWorkManager;
            _automationAuditHelper = new AutomationAuditHelper();
        }

        /// <summary>
        /// Left-joins triggers, so an automation with no trigger still appears once with a null
        /// TriggerType; one with several triggers appears once per trigger. The selection clause
        /// works three ways: an empty list passes every device; with all selected, the list holds
        /// exclusions; otherwise it holds the only ids to keep.
        /// </summary>
        private async Task<IQueryable<AutomationViewDto>> GetAllQuery(GetAllWmsCommonsInput input)
        {
            var fitleredRegionIds = await GetFilterRegionIds();
            var unSelecteditems = await GetAllSelectedAndUnselected(input.OnlySelected);
            int userId = (int)AbpSession.UserId;
            bool allSelected = await IsAllItemsSelected();
            return from device in _deviceRepository.GetAll().Where(device => device.Type == DeviceType.Automation)
                   join tran in _automationTriggerRepository.GetAll() on device.Id equals tran.AutomationId into triggerJoined
                   from trantJoined in triggerJoined.DefaultIfEmpty()
                   where (fitleredRegionIds != null && fitleredRegionIds.Count == 0 || (fitleredRegionIds.Contains(device.RegionId) || device.RegionId == null)) && (
                         unSelecteditems.Count == 0 || (allSelected && !unSelecteditems.Contains(device.Id)) ||
                         (!allSelected && unSelecteditems.Contains(device.Id))) &&
                       (string.IsNullOrWhiteSpace(input.Filter)
                           || device.Name.Contains(input.Filter)
                           || (device.Description != null && device.Description.Contains(input.Filter)))
                   select new AutomationViewDto
                   {
                       Id = device.Id,
                       Name = device.Name,
                       TriggerType = trantJoined.TriggerType,
                       Enable = device.Enabled,
                   };
        }
        /// <summary>
        /// Region filter and selection state are initialised before the query is built. The total
        /// is counted before paging, so it covers every matching row. Sorting is a dynamic LINQ
        /// string that falls back to "Name asc".
        /// </summary>
        public async Task<PagedResultDto<AutomationViewDto>> GetAll(GetAllWmsCommonsInput input)
        {
            await InitRegionFilterAndSelection();
            var filteredTriggers = await GetAllQuery(input);
            var totalCount = await filteredTriggers.CountAsync();
            var lstRet = await filteredTriggers.OrderBy(string.IsNullOrEmpty(input.Sorting) ? "Name asc" : input.Sorting).PageBy(input).ToListAsync();
            return new PagedResultDto<AutomationViewDto>(totalCount, lstRet);
        }

        /// <summary>
        /// The handler is subscribed before PrepareSelectedList, so the background delete starts
        /// only after the unit of work commits and the prepared selection is readable from the new
        /// context.
        /// </summary>
        public async Task DeleteSelectedItems()
        {
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                await Task.Factory.StartNew(ProcessBatchDeleteBackgound);
            };
            await PrepareSelectedList(DeviceType.Automation);
        }

        /// <summary>
        /// Whether a filter text is present is passed on, so a filtered select-all can be treated
        /// differently from an unfiltered one.
        /// </summary>
        public async Task<int> SelectAll(GetAllWmsCommonsInput input)
        {
            return await UpdateSelectAll(input, !string.IsNullOrWhiteSpace(input.Filter));
        }

        /// <summary>
        /// The parameter is ignored, and the count uses a default input with no text filter.
        /// </summary>
        protected override async Task<int> GetAllQueryCount<T>(T param)
        {
            return await (await GetAllQuery(new GetAllWmsCommonsInput())).CountAsync();
        }
        /// <summary>
        /// Expects a GetAllWmsCommonsInput and returns ids from at most the first 5000 sorted rows,
        /// applying the caller's filter and sort.
        /// </summary>
        protected override async Task<IList<int>> GetAllQuery<T>(T filterParam)
        {
            GetAllWmsCommonsInput input = filterParam as GetAllWmsCommonsInput;

            var filteredRecords = (await GetAllQuery(input)).OrderBy(string.IsNullOrEmpty(input.Sorting) ? "name asc" : input.Sorting);
            return (await filteredRecords.PageBy(new PagedResultRequestDto { MaxResultCount = 5000, SkipCount = 0 })
                .ToListAsync()).Select(x => x.Id).ToList();
        }

        /// <summary>
        /// Opens its own DbContext because it runs after the request's unit of work has completed.
        /// </summary>
        private async Task ProcessBatchDeleteBackgound()
        {
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                // Ids come from this user's selected-automation map rows.
                List<int> ids = await db.CustomMaps.Where(x => x.MapType == CustomMapType.WmsAutomationsSelected && x.PrimaryId == _userId).Select(x => x.ItemId).ToListAsync();
                List<int> mapList = new List<int>();
                foreach (int id in ids)
                {
                    // Triggers and actions are removed alongside each device, and an id whose
                    // device no longer exists is still counted toward the batch.
                    List<AutomationTrigger> triggers = await db.AutomationTriggers.Where(x => x.AutomationId == id).ToListAsync();
                    db.AutomationTriggers.RemoveRange(triggers);

                    List<AutomationAction> actions = await db.AutomationActions.Where(x => x.AutomationId == id).ToListAsync();
                    db.AutomationActions.RemoveRange(actions);

                    Device? device = await db.Devices.FirstOrDefaultAsync(x => x.Id == id);
                    if (device != null)
                    {
                        db.Devices.Remove(device);
                        // The deleted event is raised once the removal is tracked but before the
                        // batch's SaveChangesAsync.
                        await RaiseDbActionEventAsync(DeviceType.Automation, DbActionType.Deleted, device.Id, device.Name);
                    }
                    mapList.Add(id);
                    // Work is saved every 10 ids: with 25 ids, saves happen after the 10th and
                    // 20th, and the last 5 are committed by the final SaveChangesAsync.
                    if (mapList.Count == 10)
                    {
                        await ClearInProgessList(db, mapList);
                        mapList.Clear();
                        await db.SaveChangesAsync();
                    }
                }

                // Raw SQL runs immediately, outside change tracking, and removes all of this
                // user's selection rows at once.
                await db.Database.ExecuteSqlInterpolatedAsync($"delete from UmsCustomMap where PrimaryId = {_userId} and MapType = {CustomMapType.WmsAutomationsSelected}");

                await db.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Loads the device by id and maps it to the edit DTO.
        /// </summary>
        public async Task<CreateOrEditAutomationDto> GetAutomationForEdit(EntityDto input)
        {
            await InitRegionFilterAndSelection();
            var output = await _deviceRepository.FirstOrDefaultAsync(input.Id);

            return ObjectMapper.Map<CreateOrEditAutomationDto>(output);
        }

        /// <summary>
        /// Create writes the new id back into input.Id, so the returned id is the new one; for an
        /// update it is the id that was passed in.
        /// </summary>
        public async Task<int> CreateOrEdit(CreateOrEditAutomationDto input)
        {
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
        [AbpAuthorize(AppPermissions.Pages_Automations_Create)]
        protected virtual async Task Create(CreateOrEditAutomationDto input)
        {
            await PermissionChecker.AuthorizeAsync(AppPermissions.Pages_Automations_Create);
            var automation = ObjectMapper.Map<Device>(input);
            if (AbpSession.TenantId != null)
            {
                automation.TenantId = AbpSession.TenantId;
            }

            int insertedId = await _deviceRepository.InsertAndGetIdAsync(automation);
            input.Id = insertedId;
            // The uid is built from the generated id, so it can only be set after the insert; the
            // tracked entity's change is saved when the unit of work ends.
            automation.DeviceUid = UidHelper.BuildDeviceUid(DeviceType.Automation, 0, insertedId);
            if (input.CopyEntityId > 0 && insertedId > 0)
            {
                var triggerList = await _automationTriggerRepository.GetAll().Where(e => e.AutomationId == input.CopyEntityId).ToListAsync();
                foreach (AutomationTrigger trigger in triggerList)
                {
                    trigger.AutomationId = insertedId;
                    // Id 0 makes each inserted trigger a new row with a database-generated key;
                    // actions below follow the same rule.
                    trigger.Id = 0;
                    await _automationTriggerRepository.InsertAsync(trigger);
                }
                var actionList = await _automationActionRepository.GetAll().Where(e => e.AutomationId == input.CopyEntityId).ToListAsync();
                foreach (AutomationAction action in actionList)
                {
                    action.AutomationId = insertedId;
                    action.Id = 0;
                    await _automationActionRepository.InsertAsync(action);
                }
            }
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                await RaiseDbActionEventAsync(DeviceType.Automation, DbActionType.Added, input.Id, input.Name);
            };
        }

        [AbpAuthorize(AppPermissions.Pages_Automations_Edit)]
        protected virtual async Task Update(CreateOrEditAutomationDto input)
        {
            await PermissionChecker.AuthorizeAsync(AppPermissions.Pages_Automations_Edit);
            var automation = await _deviceRepository.FirstOrDefaultAsync(input.Id);
            if (automation != null)
            {
                AutomationAuditHelper audit = new AutomationAuditHelper();

                audit.InitAutomationAudit(input, automation.Copy(), (int)AbpSession.UserId, DbActionType.Modified);

                audit.AddDeviceChangesLog(ObjectMapper.Map(input, automation), false);
                // The audit log is sent only after a successful commit.
                _unitOfWorkManager.Current.Completed += async (sender, args) =>
                {
                    await audit.SendAuditLog();
                };
            }
        }

        [AbpAuthorize(AppPermissions.Pages_Automations_Delete)]
        public async Task Delete(EntityDto input)
        {
            var device = await _deviceRepository.FirstOrDefaultAsync(input.Id);
            var automation = device;
            if (automation != null)
            {
                await _automationTriggerRepository.DeleteAsync(e => e.AutomationId == automation.Id);
                await _automationActionRepository.DeleteAsync(e => e.AutomationId == automation.Id);
                await _deviceRepository.DeleteAsync(automation.Id);
                _unitOfWorkManager.Current.Completed += async (sender, args) =>
                {
                    await RaiseDbActionEventAsync(DeviceType.Automation, DbActionType.Deleted, automation.Id, automation.Name);
                };
            }
        }

    }
}
