/*
 * Serves a region occupancy list by grouping cardholder access activities by region into
 * RegionOccupancyDto rows, filling each row's head count, and paging, exporting or clearing them.
 * The private GetAllQuery builds the grouped query behind the paged list, the count, the id list
 * and the Excel export. GetCardholdersInRegionCount adds each row's count in a transaction of its
 * own. Bulk removal happens in two stages: UnassignSelectedItems stores the user, operator region
 * and target region on instance fields and hooks the current unit of work, and
 * ProcessBatchDeleteBackgound reads those fields later with its own database context after that
 * unit of work completes.
 */
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Linq.Extensions;
using Abp.Localization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq.Dynamic.Core;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using System.Transactions;
using quadavan;
using quadavan.Auditing;
using quadavan.Configuration;
using quadavan.EntityFrameworkCore;
using quadavan.Entities;
using quadavan.Entities.Common;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;
using quadavan.Dto;
using quadavan.Services;

namespace quadavan.Entities
{ 
    /// <summary>
    /// The class-level permission covers every endpoint, and ResetRegionOccupancy and
    /// DeleteSingleItem also require the ResetRegion child permission.
    /// </summary>
    [AbpAuthorize("Pages.RegionOccupancy")]
    public class WmsRegionOccupancyAppService : quadavanOperationListAppServiceBase<RegionOccupancyDto>, IWmsRegionOccupancyAppService
    {
        private readonly IRepository<CardholderActivity> _cardholderActivityRepository;
        private readonly IRepository<Region> _regionRepository;
        private readonly IRepository<CardHolder> _cardholderRepository;
        private readonly IRegionOccupancyExcelExporter _regionOccupancyExcelExporter;
        private readonly ILogger<WmsRegionOccupancyAppService> _logger;
        /// <summary>
        /// Region targeted by the pending batch delete. DeleteSelectedItems sets it, and the
        /// deferred ProcessBatchDeleteBackgound and its error log read it later, so it has to hold
        /// the right value until the unit of work completes.
        /// </summary>
        private int _regionId;
        private readonly ILocalizationManager _localizationManager;

        public WmsRegionOccupancyAppService(
            IListAppService listAppService,
            IRepository<CustomMap> customMapRepository,
            IServicePermissionManager servicePermissionManager,
            IRepository<CardholderActivity> cardholderActivityRepository,
            IRepository<Region> regionRepository,
            IRepository<CardHolder> cardholderRepository,
            IUnitOfWorkManager unitOfWorkManager,
            ILogger<WmsRegionOccupancyAppService> logger,
            IRegionOccupancyExcelExporter regionOccupancyExcelExporter,
            ILocalizationManager localizationManager,
            IWmsRegionsAppService regionsAppService,
            IRepository<RegionMap> regionMapRepository) 
            : base(listAppService, customMapRepository) 
        {
            _servicePermissionManager = servicePermissionManager;
            _cardholderActivityRepository = cardholderActivityRepository;
            _regionRepository = regionRepository;
            _cardholderRepository = cardholderRepository;
            _regionMapRepository = regionMapRepository;
            _unitOfWorkManager = unitOfWorkManager;

            _localizationManager = localizationManager;
            _regionsAppService = regionsAppService;
            _regionOccupancyExcelExporter = regionOccupancyExcelExporter;
            _logger = logger;
        }

        [AbpAuthorize("Pages.RegionOccupancy")]
        [HttpGet]
        public async Task<int> GetCardholdersInRegionCount(int regionId)
        {
            // Starts a new transaction, separate from any caller's transaction, with a 120-second
            // limit, so that each count is read and committed on its own.
            using var uow = _unitOfWorkManager.Begin(new UnitOfWorkOptions
            {
                IsTransactional = true,
                Scope = TransactionScopeOption.RequiresNew,
                Timeout = TimeSpan.FromSeconds(120),
            });

            // Counts only CardholderAccess activities, so other activity types recorded for the
            // region do not add to its occupancy.
            var count = await _cardholderActivityRepository.GetAll()
                .Where(a => a.RegionId == regionId && a.ActivityType == ActivityType.CardholderAccess)
                .CountAsync();
            
            await uow.CompleteAsync();

            return count;
        }

        [HttpPost]
        public async Task<FileDto> GetRegionOccupancyToExcel(ListCommonInput input)
        {
            // Materializes every grouped region row without paging, then runs one count
            // transaction per row, so five regions cost five extra round trips.
            var filteredCardholderActivities = await (await GetAllQuery(input)).ToListAsync();

            foreach (var fca in filteredCardholderActivities)
            {
                fca.CardholdersInRegion = await GetCardholdersInRegionCount(fca.RegionId);
            }

            return await _regionOccupancyExcelExporter.ExportToFile(filteredCardholderActivities);
        }

        [HttpDelete]
        [AbpAuthorize("Pages.RegionOccupancy.ResetRegion")]
        public async Task ResetRegionOccupancy(int regionId)
        {
            // The event is raised with the region's name, or an empty string when the name is
            // null, before the access activities are removed.
            var region = await _regionRepository.GetAsync(regionId);

            if (region is not null)
            {
                await RaiseDbActionEventAsync(DeviceType.AttendanceRegion, DbActionType.Delete, regionId, region.Name ?? "");
            }

            // Deletes every CardholderAccess activity of the region in one predicate, which clears
            // the whole occupancy at once.
            await _cardholderActivityRepository.DeleteAsync(e =>
                e.RegionId == regionId && e.ActivityType == ActivityType.CardholderAccess);
        }

        private async Task<IQueryable<RegionOccupancyDto>> GetAllQuery(ListCommonInput input)
        {
            // An empty id list from the base filter means no restriction, so every region with
            // access activity is included.
            var filteredRegionIds = await base.GetFilteredList(input);
            var cardholderActivitiesQueryable = _cardholderActivityRepository.GetAll()
                .Where(ca => ca.ActivityType == ActivityType.CardholderAccess && (!filteredRegionIds.Any() || filteredRegionIds.Contains(ca.RegionId)))
                .Include(ca => ca.Region)
                .Include(ca => ca.Cardholder)
                .Where(ca => GetRegionFilter(ca.RegionId))
                .GroupBy(ca => new
                {
                    ca.RegionId,
                    ca.Region.Name
                }).Select(g => new RegionOccupancyDto
                {
                    Id = g.Key.RegionId,
                    RegionId = g.Key.RegionId,
                    RegionName = g.Key.Name,
                    IsInList = g.Any(),
                });

            return cardholderActivitiesQueryable;
        }

        private async Task DeleteSelectedItems(int regionId)
        {
            // Registered first, but the handler runs only after the current unit of work
            // completes, and by then the region, user and operator region fields below have been
            // set. Unwrap makes the await follow the inner async task, so its failures reach the
            // catch and are logged instead of being lost.
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                try
                {
                    await Task.Factory.StartNew(ProcessBatchDeleteBackgound, CancellationToken.None).Unwrap();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Region occupancy batch delete failed for region {RegionId}", _regionId);
                }
            };

            _regionId = regionId;
            await PrepareSelectedList(DeviceType.ITS);
            _userId = (int)GetCurrentUser().Id;
            await SetOperatorRegionId(_userId);
        }

        protected override async Task<int> GetAllQueryCount<T>(T param)
        {
            var p = param as ListCommonInput;
            // Counts grouped rows, which gives the number of regions rather than the number of
            // activities.
            return await(await GetAllQuery(p)).CountAsync();
        }
        protected override async Task<IList<int>> GetAllQuery<T>(T filterParam)
        {
            // Expects a ListCommonInput, because the Sorting value read below comes from it.
            var input = filterParam as ListCommonInput;

            var collection = (await GetAllQuery(input))
                .OrderBy(string.IsNullOrEmpty(input.Sorting) ? "regionName asc" : input.Sorting);

            // Only the first 5000 ordered ids are returned, whatever paging the caller asked for.
            PagedResultRequestDto pagedAndSortedResultRequestDto = new PagedResultRequestDto { MaxResultCount = 5000, SkipCount = 0 };

            return (await collection
                .PageBy(pagedAndSortedResultRequestDto)
                .ToListAsync()).Select(x => x.Id).ToList(); ;
        }

        private async Task ProcessBatchDeleteBackgound()
        {
            // Uses a context of its own because this runs after the request's unit of work has
            // completed.
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                // Reads the ids this user selected in the RegionOccupancy custom map and treats
                // each one as a cardholder activity Id.
                var mapIds = await db.CustomMaps.Where(x=> x.MapType == MapType.RegionOccupancy && x.PrimaryId == _userId).Select(x => x.ItemId).ToListAsync();

                var mapList = new List<int>();
                var cardholderList = new List<int>();

                int regionId = -1;
                bool regionInfoRetrieved = false;

                List<UmsAuditInfo> umsAuditInfoList = new List<UmsAuditInfo>();

                foreach (var mapId in mapIds)
                {
                    var activity = await db.CardholderActivities.FirstOrDefaultAsync(x => x.Id == mapId);
                    // Removes the activity only when it is an access activity in the target
                    // region, but the id is still queued for clearing below in every case.
                    if (activity != null && activity.ActivityType == ActivityType.CardholderAccess && activity.RegionId == _regionId)
                    {
                        db.CardholderActivities.Remove(activity);
                        cardholderList.Add(activity.CardholderId);
                        regionId = activity.RegionId;

                        if (!regionInfoRetrieved)
                        {
                            var region = await db.Regions.FirstOrDefaultAsync(i => i.Id == regionId);

                            if (region is not null)
                            {
                                var regionName = region.Name;
                            }

                            regionInfoRetrieved = true;
                        }

                        var cardholder = await db.CardHolders.FirstOrDefaultAsync(cardholder => cardholder.Id == activity.CardholderId);

                        var auditHelper = new CardHolderAuditHelper(_localizationManager);

                        // Builds one audit record per removed activity, stamped with the
                        // operator's region, plus a change log entry for the unassignment.
                        auditHelper.InitCardHolderAudit(null, cardholder, _userId);

                        var auditInfo = auditHelper.GetUmsAuditInfo();
                        auditInfo.RegionId = _operatorRegionId;
                        auditHelper.GetUmsAuditInfo().ChangeLogs.Add(new ChangeLog() { Field = L("RegionOccupancy"), Old = L("True"), New = L("UnassignedCardholderFromRegion") });

                        umsAuditInfoList.Add(auditInfo);
                    }

                    mapList.Add(mapId);

                    // The in-progress ids are cleared in batches of 10. With 25 ids, batches go
                    // out at the 10th and the 20th id, the last 5 stay in mapList, and the loop
                    // ends with the overload that takes only the context.
                    if (mapList.Count == 10)
                    {
                        await ClearInProgessList(db, mapList);
                        mapList.Clear();
                    }
                }

                await ClearInProgessList(db);

                // All removals are saved in one call after the loop, and audit logs are sent only
                // after that save has finished.
                await db.SaveChangesAsync();

                foreach (var auditInfo in umsAuditInfoList)
                {
                    await AuditHelper.SendAuditLog(auditInfo);
                }

            }
        }

        public static List<string> ChunkStrings(List<string> strings, int chunkSize = 10)
        {
            // Joins consecutive strings in groups of chunkSize. For example, 23 strings with the
            // default of 10 give 3 entries holding 10, 10 and 3 items. An empty list gives an
            // empty result, and a chunkSize of 0 throws a DivideByZeroException.
            return strings.Select((str, index) => new { str, index })
                          .GroupBy(x => x.index / chunkSize)
                          .Select(g => string.Join(", ", g.Select(x => x.str)))
                          .ToList();
        }

        [AbpAuthorize("Pages.RegionOccupancy.ResetRegion")]
        public async Task DeleteSingleItem(EntityDto input)
        {
            var ca = await _cardholderActivityRepository.GetAsync(input.Id);

            if (ca is not null)
            {
                // The event text takes the form "RegionName: First Last", and the cardholder part
                // stays empty when no cardholder is loaded.
                var cardholderName = "";
                var cardHolder = await _cardholderRepository.GetAsync(ca.CardholderId);
                if (cardHolder is not null)
                {
                    cardholderName = cardHolder.FirstName + " " + cardHolder.LastName;
                }

                var region = await _regionRepository.GetAsync(ca.RegionId);
                if (region is not null)
                {
                    await RaiseDbActionEventAsync(DeviceType.ITS, DbActionType.Delete, ca.RegionId, region.Name + ": " + cardholderName);
                }
            }

            // Runs whether or not the event was raised above.
            await _cardholderActivityRepository.DeleteAsync(e =>
                e.Id == input.Id);
        }

        protected override async Task<PagedResultDto<RegionOccupancyDto>> GetAssignedList(ListCommonInput input)
        {
            var query = await GetAllQuery(input);

            var pagedAndFilteredCardholders = query
                .OrderBy(string.IsNullOrEmpty(input.Sorting) ? "regionName asc" : input.Sorting)
                .PageBy(input);

            // The total is counted on the unpaged query, so it reports every region row and not
            // just the current page.
            var totalCount = await query.CountAsync();

            var result = await pagedAndFilteredCardholders.ToListAsync();

            // Each row on the page costs one more count transaction through
            // GetCardholdersInRegionCount.
            foreach (var item in result)
            {
                var cardholdersInRegion = await GetCardholdersInRegionCount(item.RegionId);
                
                item.CardholdersInRegion = cardholdersInRegion;
            }

            return new PagedResultDto<RegionOccupancyDto>(
                totalCount,
                result
            );
        }

        protected override async Task<bool> UnassignSelectedItems(int id, DeviceType deviceType)
        {
            // Returns true as soon as the deletion is scheduled. The actual removal runs only
            // after the unit of work completes, and id is used as the region id.
            _userId = (int)GetCurrentUser().Id;
            await SetOperatorRegionId(_userId);

            await DeleteSelectedItems(id);
            return true;
        }

        protected override async Task<int> SelectAllAssigned(ListCommonInput input)
        {
            // Passes true to the selection update only when the filter text is not blank.
            var allSelected = !string.IsNullOrWhiteSpace(input.Filter);
            return await UpdateSelectAll(input, allSelected);
        }
        protected override Task<PagedResultDto<RegionOccupancyDto>> GetUnassignedList(ListCommonInput input)
        {
            throw new NotImplementedException();
        }
        protected override Task<bool> AssignSelectedItems(int id, DeviceType a)
        {
            throw new NotImplementedException();
        }
    }
}
