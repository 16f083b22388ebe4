/*
 * Serves the alarm response list and its edits. GetAllQuery builds a filtered, region-restricted
 * query of responses shaped as view DTOs. GetAll pages and counts that query, and the base list
 * service reuses it through the GetAllQuery<T> and GetAllQueryCount<T> overrides for select-all
 * and counting. CreateOrEdit routes to Create or Update, and Delete removes one record; Update and
 * Delete send an audit log, and Create raises a db action event. Bulk delete hooks the current
 * unit of work's Completed event and then calls PrepareSelectedList, so a background task later
 * removes the user's selected items in its own DbContext.
 */
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Linq.Extensions;
using Abp.Extensions;
using Abp.Domain.Repositories;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.Services;

using quadavan.ServiceCore.Shared;
using Abp.Domain.Uow;
using quadavan.EntityFrameworkCore;
using quadavan.Auditing;

namespace quadavan.Entities
{
    [AbpAuthorize("Pages.Administration.AlarmResponses", "Pages.Alarms")]
    public partial class WmsAlarmResponsesAppService : quadavanCommonListAppServiceBase, IWmsAlarmResponsesAppService
    {
        private readonly IRepository<AlarmResponse> _alarmResponseRepository;
        private readonly IRepository<Region> _regionRepository;

        /// <summary>
        /// Created once in the constructor and reused by every Update call on this instance,
        /// whereas Delete and the background delete create a new helper for each response.
        /// </summary>
        private AlarmResponseAuditHelper _alarmResponseAuditHelper;

        public WmsAlarmResponsesAppService(IListAppService listAppService, IUnitOfWorkManager unitOfWorkManager, IServicePermissionManager servicePermissionManager, IRepository<AlarmResponse> alarmResponseRepository, IRepository<Region> regionRepository, IRepository<CustomMap> customMapRepository)
        : base(listAppService, customMapRepository)
        {
            _alarmResponseRepository = alarmResponseRepository;
            _regionRepository = regionRepository;
            _unitOfWorkManager = unitOfWorkManager;
            _servicePermissionManager = servicePermissionManager;
            _alarmResponseAuditHelper = new AlarmResponseAuditHelper();
        }

        /// <summary>
        /// Only the selected-items lookup runs here; the rest stays a deferred query. Filter
        /// matches a substring of ResponseId or Text, ResponseIdFilter and TextFilter need exact
        /// equality, RegionId narrows to one region, and the region permission predicate is always
        /// applied.
        /// </summary>
        async Task<IQueryable<AlarmResponseForViewDto>> GetAllQuery(GetAllWmsCommonsInput input)
        {
            var fitleredRegionIds = new List<int>();
            
            // GetSelectedItemsQuery is overridden below to ignore both arguments, so null and
            // ResponseText change nothing. AllSelected is true when at least one item is selected,
            // and every row carries that same value.
            var userId = this._userId; var allSelected = (await GetSelectedItemsQuery(null, DeviceType.ResponseText).ToListAsync()).Count > 0;
            var filteredAlarmResponse = _alarmResponseRepository.GetAll()
                        .Select(o => new AlarmResponseForViewDto() {
                AlarmResponse = new AlarmResponseDto
                {
                    ResponseId = o.ResponseId,
                    Text = o.Text,
                    RegionId = o.RegionId,
                    Id = o.Id
                },
                ResponseId = o.ResponseId,
                Text = o.Text,
                RegionName = o.Region.Name,
                AllSelected = allSelected
            })
                        .WhereIf(!input.Filter.IsNullOrEmpty(), e => false || e.AlarmResponse.ResponseId.Contains(input.Filter) || e.AlarmResponse.Text.Contains(input.Filter))
                        .WhereIf(!string.IsNullOrWhiteSpace(input.ResponseIdFilter),  e => e.AlarmResponse.ResponseId == input.ResponseIdFilter)
                        .WhereIf(!string.IsNullOrWhiteSpace(input.TextFilter),  e => e.AlarmResponse.Text == input.TextFilter)
                        .WhereIf(input.RegionId.HasValue, e => e.AlarmResponse.RegionId == input.RegionId)
                        .Where(await GetRegionPermission())
;

            return filteredAlarmResponse;
        }

        public async Task<PagedResultDto<AlarmResponseForViewDto>> GetAll(GetAllWmsCommonsInput input)
        {
            
            var filteredAlarmResponse = await GetAllQuery(input);

            // Sorting is a dynamic LINQ string, and "text asc" is used when it is empty.
            var pagedAndFilteredAlarmResponse = filteredAlarmResponse
                .OrderBy(string.IsNullOrEmpty(input.Sorting) ? "text asc" : input.Sorting)
                .PageBy(input);
            
            // Counted on the unpaged query, so totalCount is the full filtered count; for example,
            // 57 matches with a page size of 10 gives totalCount 57 and 10 rows.
            var totalCount = await filteredAlarmResponse.CountAsync();

            var alarmResponses = await pagedAndFilteredAlarmResponse.ToListAsync();

            return new PagedResultDto<AlarmResponseForViewDto>(
                totalCount,
                alarmResponses
            );
        }

        /// <summary>
        /// Both parameters are ignored, and the base query always runs against the alarm response
        /// repository.
        /// </summary>
        protected override IQueryable<int> GetSelectedItemsQuery(IRepository<Device> repo, DeviceType checkDeviceType)
        {
            return base.GetSelectedItemsQuery(_alarmResponseRepository);
        }

        public async Task DeleteSelectedItems()
        {
            // The handler runs only once the current unit of work completes, so the delete starts
            // after this request's work has finished, on a separate task with no cancellation. It
            // needs a current unit of work to exist.
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                await Task.Factory.StartNew(ProcessBatchDeleteBackgound, CancellationToken.None);
            };
            
            await PrepareSelectedList(DeviceType.ResponseText);
        }

        public async Task<int> SelectAll(GetAllWmsCommonsInput input)
        {
            // The second argument is true whenever a non-blank text filter is present.
            return await UpdateSelectAll(input, String.IsNullOrWhiteSpace(input.Filter) == false);
        }

        /// <summary>
        /// Uses a fresh input with no filters, so the count covers every response the region
        /// permission allows, whatever filter the caller has set.
        /// </summary>
        protected async override Task<int> GetAllQueryCount<T>(T param)
        {
            var input = new GetAllWmsCommonsInput();
                
            var filteredCustomMap = await GetAllQuery(input);

            return await filteredCustomMap.CountAsync();

        }
        /// <summary>
        /// Returns at most the first 5000 Ids of the filtered query; with 6200 matches, only 5000
        /// Ids come back. The default sort here is "name asc", unlike GetAll.
        /// </summary>
        protected async override Task<IList<int>> GetAllQuery<T>(T filterParam)
        {
            var input = filterParam as GetAllWmsCommonsInput;

            var filteredAlarmResponse = await GetAllQuery(input);

            var page = new PagedResultRequestDto();
            page.SkipCount = 0;
            page.MaxResultCount = 5000;

            var pagedAndFilteredAlarmResponse = filteredAlarmResponse
                .OrderBy(string.IsNullOrEmpty(input.Sorting) ? "name asc" : input.Sorting)
                .PageBy(page);

            return await pagedAndFilteredAlarmResponse.Select(x => x.AlarmResponse.Id).ToListAsync();
        }

        /// <summary>
        /// Opens its own DbContext because it runs outside the request. The ids come from the
        /// CustomMaps rows of type DeviceMap whose PrimaryId is _userId. Audit logs are sent before
        /// SaveChangesAsync, so they go out before the removals are committed.
        /// </summary>
        private async Task ProcessBatchDeleteBackgound()
        {
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                var selectedIds = await db.CustomMaps.Where(x => x.MapType == MapType.DeviceMap && x.PrimaryId == _userId).Select(x => x.ItemId).ToListAsync();

                var mapList = new List<int>();

                var alarmResponses = new List<AlarmResponse>();

                foreach (var id in selectedIds)
                {
                    var alarmResponse = await db.AlarmResponses.FirstOrDefaultAsync(x => x.Id == id);
                    if (alarmResponse != null)
                    {
                        db.AlarmResponses.Remove(alarmResponse);
                        alarmResponses.Add(alarmResponse);
                    }
                    
                    // Every id joins the batch, including ids with no matching response.
                    mapList.Add(id);
                    
                    // Batches are flushed every 10 ids. For example, 23 ids give flushes after 10
                    // and 20, and the last 3 are never passed in a batch; the final call with null
                    // follows the loop.
                    if (mapList.Count == 10)
                    {
                        await ClearInProgessList(db, mapList);
                        mapList.Clear();
                    }
                    
                }

                await ClearInProgessList(db, null);
                
                foreach (var alarmResponse in alarmResponses)
                {
                    var auditHelper = new AlarmResponseAuditHelper();
                    auditHelper.InitAlarmResponseAudit(null, alarmResponse, _userId, DbActionType.Deleted);
                    await auditHelper.SendAuditLog();
                }
                
                await db.SaveChangesAsync();
            }
        }

        [AbpAuthorize("Pages.Administration.AlarmResponses")]
        public async Task<AlarmResponseEditDto> GetAlarmResponseForEdit(EntityDto input)
        {
            var alarmResponse = await _alarmResponseRepository.FirstOrDefaultAsync(input.Id);

            return ObjectMapper.Map<AlarmResponseEditDto>(alarmResponse);
        }

        public async Task<int> CreateOrEdit(AlarmResponseEditDto input)
        {
            // A null or zero Id means create, since a lifted comparison with null is false. Create
            // writes the new Id back, so input.Id.Value below is set in both branches.
            if (input.Id > 0)
            {
                await Update(input);
            }
            else
            {
                await Create(input);
            }

            return input.Id.Value;
        }

        [AbpAuthorize("Pages.Administration.AlarmResponses.Create")]
        protected virtual async Task Create(AlarmResponseEditDto input)
        {
            var alarmResponse = ObjectMapper.Map<AlarmResponse>(input);
            if (AbpSession.TenantId != null)
            {
                // The tenant is set only when the session has one; otherwise it keeps whatever the
                // mapper produced.
                alarmResponse.TenantId = (int?)AbpSession.TenantId;
            }
            int entityId = await _alarmResponseRepository.InsertAndGetIdAsync(alarmResponse);
            input.Id = entityId;

            // Builds a description such as "ResponseId: A1, ResponseText: Door open", with
            // localized labels.
            var keyValues = new List<string>() { L("ResponseId") + ": " + input.ResponseId, L("ResponseText") + ": " + input.Text };
            await  RaiseDbActionEventAsync(DeviceType.ResponseText, DbActionType.Added, input.Id.Value, string.Join(", ", keyValues));
        }

        [AbpAuthorize("Pages.Administration.AlarmResponses.Edit")]
        protected virtual async Task Update(AlarmResponseEditDto input)
        {
            // A missing record makes Update do nothing, and CreateOrEdit still returns the input
            // Id.
            var alarmResponse = await _alarmResponseRepository.FirstOrDefaultAsync((int)input.Id);
            if (alarmResponse != null)
            {
                // The audit is initialised and the text and region changes are logged before
                // ObjectMapper.Map overwrites the entity, so the old values are still there to
                // compare.
                _alarmResponseAuditHelper.InitAlarmResponseAudit(input, alarmResponse, (int)AbpSession.UserId.Value, DbActionType.Modified);

                _alarmResponseAuditHelper.AddAlarmResponseTextChangeLog(input, alarmResponse);
                
                // A name stays empty when there is no region id, and becomes null when an id is
                // set but no region is found.
                string oldRegionName = string.Empty;
                string newRegionName = string.Empty;
                if (alarmResponse.RegionId != null)
                {
                    var region = await _regionRepository.FirstOrDefaultAsync(alarmResponse.RegionId.Value);
                    oldRegionName = (region == null ? null : region.Name);
                }

                if (input.RegionId != null)
                {
                    var region = await _regionRepository.FirstOrDefaultAsync(input.RegionId.Value);
                    newRegionName = (region == null ? null : region.Name);
                }

                _alarmResponseAuditHelper.AddFieldAuditLog("Region", oldRegionName, newRegionName);

                ObjectMapper.Map(input, alarmResponse);

                await _alarmResponseAuditHelper.SendAuditLog();
            }
        }

        [AbpAuthorize("Pages.Administration.AlarmResponses.Delete")]
        public async Task Delete(EntityDto input)
        {
            // Loaded first so the audit log can record the deleted values; an unknown Id does
            // nothing.
            var alarmResponse = await _alarmResponseRepository.FirstOrDefaultAsync(input.Id);
            if (alarmResponse != null)
            {
                await _alarmResponseRepository.DeleteAsync(input.Id);

                var auditHelper = new AlarmResponseAuditHelper();
                auditHelper.InitAlarmResponseAudit(null, alarmResponse, (int)AbpSession.UserId.Value, DbActionType.Deleted);
                await auditHelper.SendAuditLog();
            }
        }
    }
}
