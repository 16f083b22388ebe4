/*
 * Application service for listing, editing and deleting alarm responses, including bulk deletion
 * of a per-user selection. A shared query builder applies the text filter and the caller's region
 * restriction, then projects rows to view DTOs; the paged listing, the selection helpers of the
 * base class and the count override all build on it. Create, update and delete each send an audit
 * record; update computes its field diffs before mapping the input onto the stored entity. Bulk
 * deletion is deferred: a handler on the current unit of work starts a background pass that
 * deletes the selected rows through its own database context.
 */
using System.Linq;
using System.Linq.Dynamic.Core;
using Microsoft.EntityFrameworkCore;
using Abp.Linq.Extensions;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Extensions;
using Abp.Domain.Repositories;
using Abp.Collections.Extensions;
using Abp.Domain.Uow;
using System;
using System.Collections.Generic;
using quadavan.Auditing;
using quadavan.Entities.Dtos;
using quadavan.EntityFrameworkCore;
using quadavan.Services;
using quadavan.ServiceCore.Shared;
using quadavan.Authorization;

namespace quadavan.Entities
{
    [AbpAuthorize(
        AppPermissions.Pages_Administration_AlarmResponses,
        AppPermissions.Pages_Alarms)]
    public class WmsAlarmResponsesAppService : quadavanCommonListAppServiceBase, IWmsAlarmResponsesAppService
    {
        /// <summary>
        /// Repository for the alarm responses this service reads and writes.
        /// </summary>
        private readonly IRepository<AlarmResponse> _alarmResponseRepository;
        /// <summary>
        /// Used only by Update, to turn old and new region ids into names for the audit log.
        /// </summary>
        private readonly IRepository<Region> _regionRepository;
        /// <summary>
        /// Audit helper kept for the service's lifetime and reused by every Update call; Delete and
        /// the background delete create fresh helpers instead.
        /// </summary>
        private AlarmResponseAuditHelper _alarmResponseAuditHelper;

        public WmsAlarmResponsesAppService(IListAppService listAppService, IUnitOfWorkManager unitOfWorkManager,
            IServicePermissionManager servicePermissionManager,
            IRepository<AlarmResponse> alarmResponseRepository,
            IRepository<Region> regionRepository, 
            IRepository<CustomMap> customMapRepository) : base (listAppService, customMapRepository)
        {
            _alarmResponseRepository = alarmResponseRepository;
            _regionRepository = regionRepository;
            // These two fields are not declared here, so they are set on the base class.
            _unitOfWorkManager = unitOfWorkManager;
            _servicePermissionManager = servicePermissionManager;
            _alarmResponseAuditHelper = new AlarmResponseAuditHelper();
        }

        /// <summary>
        /// Builds an untracked query with the optional filter and region restriction, shaped as
        /// view DTOs; callers add their own sorting and paging.
        /// </summary>
        private async Task<IQueryable<AlarmResponseForViewDto>> GetAllQuery(GetAllWmsCommonsInput input)
        {
            // A null list means no region restriction, and the region WhereIf below is then
            // skipped.
            var fitleredRegionIds = await GetRegionIdsFilterAsync();
            // The filter matches case-insensitively on the response text or the region name; a
            // blank or whitespace filter adds no condition. Rows with no region always pass the
            // region restriction.
            var filteredAlarmResponses = _alarmResponseRepository.GetAll()
                        .Include(e => e.RegionFk)
                        .WhereIf(!string.IsNullOrWhiteSpace(input.Filter),
                            e => (e.Text != null && e.Text.ToLower().Contains(input.Filter.ToLower())) ||
                                 e.RegionFk != null && e.RegionFk.Name.ToLower().Contains(input.Filter.ToLower()))
                        .WhereIf((IList<int>)fitleredRegionIds != null, x => x.RegionId == null || fitleredRegionIds.Contains(x.RegionId.Value))
                        .AsNoTracking();

            // Rows without a region get an empty RegionName rather than null.
            var result = from o in filteredAlarmResponses select new AlarmResponseForViewDto()
            {
                AlarmResponse = new AlarmResponseDto
                {
                    ResponseId = o.ResponseId,
                    Text = o.Text,
                    Id = o.Id,
                    RegionId = o.RegionId,
                    TextColorRgbValues = o.TextColorRgbValues,
                    TextBold = o.TextBold,
                    TextUnderlined = o.TextUnderlined,
                    TextItalic = o.TextItalic,
                },
                RegionName = o.RegionFk == null ? "" : o.RegionFk.Name,
            };

            return result;
        }


        /// <summary>
        /// Returns one page plus the total match count, so the client can page through the list.
        /// </summary>
        public async Task<PagedResultDto<AlarmResponseForViewDto>> GetAll(GetAllWmsCommonsInput input)
        {
            var filterResult = await GetAllQuery(input);

            // Falls back to "text asc" when no sort is given.
            var pagedAndFilteredAlarmResponse = filterResult.OrderBy(string.IsNullOrEmpty(input.Sorting) ? "text asc" : input.Sorting).PageBy(input);
            // The count uses the unpaged query, so with 23 matches, SkipCount 10 and
            // MaxResultCount 10 the result holds items 11 to 20 and a total of 23.
            var totalCount = await filterResult.CountAsync();
            var dbList = await pagedAndFilteredAlarmResponse.ToListAsync();

            return new PagedResultDto<AlarmResponseForViewDto>(totalCount, dbList);
        }

        /// <summary>
        /// Ignores both arguments and always builds the selection query from the alarm response
        /// repository.
        /// </summary>
        protected override IQueryable<int> GetSelectedItemsQuery(IRepository<Device> repo, DeviceType checkDeviceType)
        {
            return GetSelectedItemsQuery(_alarmResponseRepository);
        }

        public async Task DeleteSelectedItems()
        {
            // The handler fires only when the current unit of work completes, so the background
            // pass sees whatever that unit of work has committed. It is registered before
            // PrepareSelectedList runs.
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                await Task.Factory.StartNew(ProcessBatchDeleteBackgound, System.Threading.CancellationToken.None);
            };
            await PrepareSelectedList(DeviceType.AlarmResponse);
        }

        public async Task<int> SelectAll(GetAllWmsCommonsInput input)
        {
            // Passes whether a non-blank filter is present, which the base class uses to decide
            // how to select.
            return await UpdateSelectAll(input, !string.IsNullOrWhiteSpace(input.Filter));
        }

        /// <summary>
        /// Ignores its parameter and counts with an empty input, so no text filter applies, though
        /// the region restriction still does.
        /// </summary>
        protected override async Task<int> GetAllQueryCount<T>(T param)
        {
            var filterResult = await GetAllQuery(new GetAllWmsCommonsInput());
            var totalCount = await filterResult.CountAsync();
            return totalCount;
        }

        /// <summary>
        /// Returns the ids of at most the first 5000 matching rows, sorted by the input's sort
        /// string or by "name asc" when none is given.
        /// </summary>
        protected override async Task<IList<int>> GetAllQuery<T>(T filterParam)
        {
            var input = filterParam as GetAllWmsCommonsInput;
            var filterResult = await GetAllQuery(input);

            var pagedAndFilteredAlarmResponse = filterResult.OrderBy(string.IsNullOrEmpty(input.Sorting) ? "name asc" : input.Sorting);
            return await pagedAndFilteredAlarmResponse.PageBy(new PagedResultRequestDto() { MaxResultCount = 5000, SkipCount = 0 }).Select(x => x.Id).ToListAsync();
        }

        /// <summary>
        /// Runs after the request's unit of work has ended, so it opens and disposes its own
        /// database context rather than using the repositories.
        /// </summary>
        private async Task ProcessBatchDeleteBackgound()
        {
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                // The ids come from the current user's map entries of this map type.
                var idList = await db.CustomMaps.Where(x => x.MapType == CustomMapType.SelectedLordaVo && x.PrimaryId == _userId).Select(x => x.ItemId).ToListAsync();
                List<int> mapList = new List<int>();
                List<AlarmResponse> alarmResponses = new List<AlarmResponse>();
                // Ids whose row no longer exists are still added to the batch list. For example,
                // 23 ids give two calls with 10 ids each, and the last 3 ids are followed only by
                // the final call with null.
                foreach (var id in idList)
                {
                    var alarmResponse = await db.AlarmResponses.FirstOrDefaultAsync(x => x.Id == id);
                    if (alarmResponse != null)
                    {
                        db.AlarmResponses.Remove(alarmResponse);
                        alarmResponses.Add(alarmResponse); // audit
                    }
                    mapList.Add(id);
                    if (mapList.Count == 10)
                    {
                        await ClearInProgessList(db, mapList);
                        mapList.Clear();
                    }
                }
                // This final call passes null in place of a batch list.
                await ClearInProgessList(db, null);
                // Audit records are sent before SaveChangesAsync, and the removals are written
                // only by that single save at the end.
                foreach (var alarmResponse in alarmResponses)
                {
                    var alarmResponseAudit = new AlarmResponseAuditHelper();
                    alarmResponseAudit.InitAlarmResponseAudit(null, alarmResponse, _userId, DbActionType.Delete);
                    await alarmResponseAudit.SendAuditLog();
                }
                await db.SaveChangesAsync();
            }
        }



        /// <summary>
        /// Needs only the administration permission, not the edit permission. If the id is not
        /// found, the mapper receives null.
        /// </summary>
        [AbpAuthorize(AppPermissions.Pages_Administration_AlarmResponses)]
        public async Task<AlarmResponseEditDto> GetAlarmResponseForEdit(EntityDto input)
        {
            var alarmResponse = await _alarmResponseRepository.FirstOrDefaultAsync(input.Id);
            var output = this.ObjectMapper.Map<AlarmResponseEditDto>(alarmResponse);
            return output;
        }

        /// <summary>
        /// An id greater than 0 means update; a null, zero or negative id means create. Create
        /// writes the new key back into input.Id, so input.Id.Value is set on both paths.
        /// </summary>
        public async Task<int> CreateOrEdit(AlarmResponseEditDto input)
        {
            if (input.Id != null && input.Id > 0)
            {
                await Update(input);
            }
            else
            {
                await Create(input);
            }
            return input.Id.Value;
        }

        [AbpAuthorize(AppPermissions.Pages_Administration_AlarmResponses_Create)]
        protected virtual async Task Create(AlarmResponseEditDto input)
        {
            var alarmResponse = ObjectMapper.Map<AlarmResponse>(input);

            // The tenant is assigned only when the session has one; otherwise the mapped value is
            // kept.
            if (AbpSession.TenantId != null)
            {
                alarmResponse.TenantId = AbpSession.TenantId;
            }

            var id = await _alarmResponseRepository.InsertAndGetIdAsync(alarmResponse);
            input.Id = id;

            // The audit text has the form "<label>: <ResponseId>, <label>: <Text>", using
            // localized labels.
            var auditValues = new List<string>(){
                L("ResponseId") + ": " + input.ResponseId,
                L("ResponseText") + ": " + input.Text,
            };
            await RaiseDbActionEventAsync(DeviceType.AlarmResponse, DbActionType.Create,
                input.Id.Value, string.Join(", ", auditValues));
        }

        [AbpAuthorize(AppPermissions.Pages_Administration_AlarmResponses_Edit)]
        protected virtual async Task Update(AlarmResponseEditDto input)
        {
            // When no row has this id, nothing is changed or audited, and CreateOrEdit still
            // returns the input id.
            var alarmResponse = await _alarmResponseRepository.FirstOrDefaultAsync((int)input.Id);
            if (alarmResponse != null)
            {
                // The audit is initialised while the entity still holds its old values, before the
                // input is mapped onto it below.
                _alarmResponseAuditHelper.InitAlarmResponseAudit(input, alarmResponse, (int)AbpSession.UserId.Value, DbActionType.Update);
                _alarmResponseAuditHelper.AddAlarmResponseTextChangeLog(input, alarmResponse);

                // A side with no region is logged as an empty string; a region id with no matching
                // region is logged as null.
                string oldRegionName = string.Empty;
                string newRegionName = string.Empty;

                if (alarmResponse.RegionId != null)
                {
                    var oldRegion = await _regionRepository.FirstOrDefaultAsync(alarmResponse.RegionId.Value);
                    oldRegionName = oldRegion?.Name;
                }

                if (input.RegionId != null)
                {
                    var newRegion = await _regionRepository.FirstOrDefaultAsync(input.RegionId.Value);
                    newRegionName = newRegion?.Name;
                }

                _alarmResponseAuditHelper.AddFieldAuditLog("Region", oldRegionName, newRegionName);
                // Copies the input onto the loaded entity, which the repository returned, so the
                // unit of work saves it.
                ObjectMapper.Map(input, alarmResponse);
                await _alarmResponseAuditHelper.SendAuditLog();
            }
        }

        [AbpAuthorize(AppPermissions.Pages_Administration_AlarmResponses_Delete)]
        public async Task Delete(EntityDto input)
        {
            // The row is loaded first so its values are still available for the delete audit; a
            // missing id is a silent no-op.
            var alarmResponse = await _alarmResponseRepository.FirstOrDefaultAsync(input.Id);
            if (alarmResponse != null)
            {
                await _alarmResponseRepository.DeleteAsync(input.Id);
                var alarmResponseAudit = new AlarmResponseAuditHelper();
                alarmResponseAudit.InitAlarmResponseAudit(null, alarmResponse, (int)AbpSession.UserId.Value, DbActionType.Delete);
                await alarmResponseAudit.SendAuditLog();
            }
        }
    }
}
