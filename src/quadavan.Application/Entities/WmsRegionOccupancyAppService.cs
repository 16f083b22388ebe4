/*
 * Reports and clears region occupancy, meaning the CardholderActivity rows of type InRegion that
 * record a cardholder as currently inside a region. Every query is limited to the region ids from
 * GetRegionIdsFilterAsync, and a null result means no limit. Rows are listed and paged through the
 * base list service, counted per region, exported to Excel, and removed one at a time, per whole
 * region, or as a batch of selected rows. For a batch, UnassignSelectedItems calls
 * DeleteSelectedItems, which hooks the current unit of work's Completed event. After the commit,
 * ProcessBatchDeleteBackgound reads the user's in-progress ids on its own DbContext, using the
 * _regionId, _userId and _operatorRegionId fields set during the request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.Auditing;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.Linq.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using quadavan.Auditing;
using quadavan.Dto;
using quadavan.Entities.Common;
using quadavan.Entities.Dtos;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Shared;
using quadavan.Services;
using quadavan.Authorization;

namespace quadavan.Entities;

/// <summary>
/// Every member needs the occupancy page permission, and the reset and single-delete endpoints also
/// need the reset-region permission.
/// </summary>
[AbpAuthorize(AppPermissions.Pages_RegionOccupancy)]
public class WmsRegionOccupancyAppService : quadavanOperationListAppServiceBase<RegionOccupancyDto>
    , IWmsRegionOccupancyAppService
{
    private readonly IRepository<CardholderActivity> _cardholderActivityRepository;

    private readonly IRepository<Region> _regionRepository;
    private readonly IRepository<CardHolder> _cardholderRepository;
    private readonly IRegionOccupancyExcelExporter _regionOccupancyExcelExporter;
    private readonly ILogger<WmsRegionOccupancyAppService> _logger;
    /// <summary>
    /// Set by DeleteSelectedItems and read later by the background batch delete, so the region
    /// chosen in the request reaches the post-commit work.
    /// </summary>
    private int _regionId;
    private readonly Abp.Localization.ILocalizationManager _localizationManager;

    /// <summary>
    /// Several of these dependencies are stored in inherited fields, which the base list logic and
    /// this class's batch and audit code both use.
    /// </summary>
    public WmsRegionOccupancyAppService(IListAppService listAppService,
        IRepository<CustomMap> customMapRepository, IServicePermissionManager servicePermissionManager,
        IRepository<CardholderActivity> cardholderActivityRepository, IRepository<Region> regionRepository,
        IRepository<CardHolder> cardholderRepository, IRepository<Device> deviceRepository,
        Abp.Domain.Uow.IUnitOfWorkManager unitOfWorkManager, ILogger<WmsRegionOccupancyAppService> logger, IRegionOccupancyExcelExporter regionOccupancyExcelExporter,
        Abp.Localization.ILocalizationManager localizationManager, IWmsRegionsAppService regionsAppService, IRepository<RegionMap> regionMapRepository) : base(listAppService,
        customMapRepository)
    {
        _servicePermissionManager = servicePermissionManager;
        _cardholderActivityRepository = cardholderActivityRepository;
        _regionRepository = regionRepository;
        _cardholderRepository = cardholderRepository;
        _deviceRepository = deviceRepository;
        _regionMapRepository = regionMapRepository;
        _unitOfWorkManager = unitOfWorkManager;
        _localizationManager = localizationManager;
        _regionsAppService = regionsAppService;
        _regionOccupancyExcelExporter = regionOccupancyExcelExporter;
        _logger = logger;
    }

    [HttpGet]
    [AbpAuthorize(AppPermissions.Pages_RegionOccupancy)]
    public async Task<int> GetCardholdersInRegionCount(int regionId)
    {
        // RequiresNew gives each count its own transaction with a 120-second timeout, apart from
        // the caller's; a page of N rows therefore opens N separate transactions.
        using var uow = _unitOfWorkManager.Begin(new Abp.Domain.Uow.UnitOfWorkOptions
        {
            IsTransactional = true,
            Scope = System.Transactions.TransactionScopeOption.RequiresNew,
            Timeout = System.TimeSpan.FromSeconds(120)
        });
        // A null filter disables the region restriction, and a list keeps only rows whose region
        // is in it.
        var fitleredRegionIds = await GetRegionIdsFilterAsync();
        // Get the CardholderActivity records for the specified region
        // with ActivityType = 1 (cardholders currently in the region)
        int count = await _cardholderActivityRepository.GetAll()
            .Where(a => (regionId == 0 || a.RegionId == regionId) && a.ActivityType == ActivityType.InRegion)
            .Where(e => fitleredRegionIds == null || fitleredRegionIds.Contains(e.RegionId))
            .CountAsync();
        await uow.CompleteAsync();
        return count;
    }

    [HttpPost]
    public async Task<FileDto> GetRegionOccupancyToExcel(ListCommonInput input)
    {
        // The export uses the same filtered, unpaged projection as the list, with no sorting
        // applied.
        var filteredCardholderActivities = await (await GetAllQuery(input)).ToListAsync();
        foreach (var activity in filteredCardholderActivities)
        {
            // Replaces the count already projected in the query with a fresh per-region count from
            // the permission-filtered method.
            activity.CardholdersInRegion = await GetCardholdersInRegionCount(activity.RegionId);
        }
        return await _regionOccupancyExcelExporter.ExportToFile(filteredCardholderActivities);
    }

    [HttpDelete]
    [AbpAuthorize(AppPermissions.Pages_RegionOccupancy_ResetRegion)]
    public async Task ResetRegionOccupancy(int regionId)
    {
        // The change event is raised only when the region is found, and falls back to an empty
        // name.
        var region = await _regionRepository.GetAsync(regionId);
        if (region != null)
        {
            await RaiseDbActionEventAsync(DeviceType.Region, DbActionType.Modified, regionId, region.Name ?? "");
        }

        // Removes every InRegion row for the region in one call, whatever the caller's region
        // filter.
        await _cardholderActivityRepository.DeleteAsync(e => e.RegionId == regionId && e.ActivityType == ActivityType.InRegion);
    }
    
    private async Task<IQueryable<RegionOccupancyDto>> GetAllQuery(ListCommonInput input)
    {
        var fitleredRegionIds = await GetRegionIdsFilterAsync();

        // Each row is one cardholder's presence, and CardholdersInRegion counts all InRegion rows
        // sharing its RegionId, so two rows in region 5 both show 2.
        return _cardholderActivityRepository.GetAll()
            .Where(a => a.ActivityType == ActivityType.InRegion)
            .Where(e => fitleredRegionIds == null || fitleredRegionIds.Contains(e.RegionId))
            .Select(activity => new RegionOccupancyDto {
                Id = activity.Id,
                RegionId = activity.RegionId,
                Region = activity.Region.Name,
                CardholdersInRegion = _cardholderActivityRepository.GetAll().Where(a => a.RegionId == activity.RegionId && a.ActivityType == ActivityType.InRegion).Count(),
                DateTimeEntered = activity.TimeStamped,
                DoorName = GetDoorName(activity.DeviceUid),
                CardholderId = activity.Cardholder.Id,
                FirstName = activity.Cardholder.FirstName,
                LastName = activity.Cardholder.LastName,
                CardholderEmployeeId = activity.Cardholder.EmployeeId,
                Department = activity.Cardholder.Department.Name,
                Name = (activity.Cardholder.LastName ?? "") + " " + (activity.Cardholder.FirstName ?? ""),
            });
    }

    /// <summary>
    /// Returns an empty string when the uid is empty or the device cache has no entry for it.
    /// </summary>
    private static string GetDoorName(string deviceUid)
    {
        var name = string.Empty;

        if (!string.IsNullOrEmpty(deviceUid))
        {
            var deviceInfo = CachedManager.Instance.GetDeviceInfo(deviceUid);
            if (deviceInfo != null)
            {
                name = deviceInfo.Name;
            }
        }
        return name;
    }

    private async Task DeleteSelectedItems(int regionId)
    {
        // The handler runs only after the request's unit of work completes, so deletion sees the
        // committed in-progress list; it reads _regionId at that time and so sees the value
        // assigned below.
        _unitOfWorkManager.Current.Completed += async (sender, args) =>
        {
            try
            {
                // StartNew with an async delegate yields a nested task, and Unwrap makes the await
                // observe the inner work so its exceptions reach the catch below.
                await Task.Factory.StartNew(ProcessBatchDeleteBackgound, CancellationToken.None).Unwrap();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Region occupancy batch delete failed for region {RegionId}", _regionId);
            }
        };
        _regionId = regionId;
        await PrepareSelectedList(DeviceType.CustomCode);

        _userId = (int)GetCurrentUser().Id;
        await SetOperatorRegionId(_userId);
    }
    /// <summary>
    /// Counts the whole filtered query, not a page.
    /// </summary>
    protected override async Task<int> GetAllQueryCount<T>(T param)
    {
        ListCommonInput input = param as ListCommonInput;
        var allItems = await GetAllQuery(input);
        return await allItems.CountAsync();
    }

    protected override async Task<IList<int>> GetAllQuery<T>(T filterParam)
    {
        ListCommonInput input = filterParam as ListCommonInput;

        // Sorting is a dynamic LINQ string from the caller and defaults to "name asc".
        var allItems = (await GetAllQuery(input)).OrderBy(string.IsNullOrEmpty(input.Sorting) ? "name asc" : input.Sorting);

        // Select-all collects at most the first 5000 ids in sorted order.
        var pageRequest = new PagedResultRequestDto
        {
            MaxResultCount = 5000,
            SkipCount = 0
        };

        return await allItems.PageBy(pageRequest).Select(x => x.Id).ToListAsync();

    }

    /// <summary>
    /// Runs outside the request, reading the ids this user marked as in progress and removing
    /// matching occupancy rows. It also builds one audit entry per removed cardholder.
    /// </summary>
    private async Task ProcessBatchDeleteBackgound()
    {
        // A fresh context is used because the request's unit of work has already completed when
        // this runs.
        using var db = quadavanServiceDbContext.CreateDbContext();

        var queryResults = await db.CustomMaps.Where(x => x.MapType == MappingType.InprogressPanelList)
        .Where(x => x.PrimaryId == _userId)
        .Select(x => x.ItemId).ToListAsync();

        List<int> mapList = new();
        List<int> cardholderList = new();

        int regionId = -1;

        bool regionInfoRetrieved = false;
        var umsAuditInfoList = new List<UmsAuditInfo>();
        foreach (int id in queryResults)
        {
            var ca = await db.CardholderActivities.FirstOrDefaultAsync(x => x.Id == id);
            if (ca != null)
            {
                // Only InRegion rows of the region being reset are removed, but every id, matching
                // or not, is still cleared from the in-progress list below.
                if (ca.ActivityType == ActivityType.InRegion && ca.RegionId == _regionId)
                {
                    var cardholderActivity = ca;
                    db.CardholderActivities.Remove(ca);
                    cardholderList.Add(ca.CardholderId);
                    regionId = ca.RegionId;

                    // The flag limits the region lookup to the first matching row.
                    if (!regionInfoRetrieved)
                    {
                        var region = await db.Regions.FirstOrDefaultAsync(i => i.Id == regionId);

                        regionInfoRetrieved = true;
                    }
                    var cardholder = await db.CardHolders.FirstOrDefaultAsync(cardholder => cardholder.Id == cardholderActivity.CardholderId);
                    var audit = new CardHolderAuditHelper(_localizationManager);
                    audit.InitCardHolderAudit(null, cardholder, _userId);
                    var umsAuditInfo = audit.GetUmsAuditInfo();
                    // The audit is tagged with the operator's region, not with the occupied
                    // region.
                    umsAuditInfo.RegionId = _operatorRegionId;
                    // The change log records occupancy going from True to unassigned from the
                    // region.
                    audit.GetUmsAuditInfo().ChangeLogs.Add(new ChangeLog
                    {
                        Field = L("RegionOccupancy"),
                        Old = L("True"),
                        New = L("UnassignedCardholderFromRegion")
                    });
                    
                    umsAuditInfoList.Add(umsAuditInfo);
                }
            }

            mapList.Add(id);

            // In-progress map entries are cleared in groups of ten; for 23 ids that gives two
            // groups of ten inside the loop and a final call after it.
            if (mapList.Count == 10)
            {
                await ClearInProgessList(db, mapList);
                mapList.Clear();
            }
        }

        await ClearInProgessList(db);

        // All removals are saved at once, and audit logs are sent only after the save returns.
        await db.SaveChangesAsync();
        
        foreach (var umsAuditInfo in umsAuditInfoList)
        {
            await AuditHelper.SendAuditLog(umsAuditInfo);
        }
    }

    /// <summary>
    /// Joins consecutive groups of chunkSize strings with ", "; 23 strings with the default size
    /// give three strings holding 10, 10 and 3 items.
    /// </summary>
    public static List<string> ChunkStrings(List<string> strings, int chunkSize = 10)
    {
        return strings
            .Select((str, index) => new { str, index })
            .GroupBy(x => x.index / chunkSize)
            .Select(g => string.Join(", ", g.Select(x => x.str)))
            .ToList();
    }
    
    [AbpAuthorize(AppPermissions.Pages_RegionOccupancy_ResetRegion)]
    public async Task DeleteSingleItem(EntityDto input)
    {
        // The event text is "Region: First Last", and the name stays empty when the cardholder is
        // not found.
        var ca = await _cardholderActivityRepository.GetAsync(input.Id);
        if (ca != null)
        {
            string cardholderName = "";
            var cardholder = await _cardholderRepository.GetAsync(ca.CardholderId);
            if (cardholder != null)
            {
                cardholderName = cardholder.FirstName + " " + cardholder.LastName;
            }

            var region = await _regionRepository.GetAsync(ca.RegionId);
            if (region != null)
            {
                await RaiseDbActionEventAsync(DeviceType.CustomCode, DbActionType.Modified, ca.RegionId, region.Name + ": " + cardholderName);
            }
        }

        // The row is deleted by id even when no event was raised.
        await _cardholderActivityRepository.DeleteAsync(e => e.Id == input.Id);
    }
    
    /// <summary>
    /// The total is counted before paging, and the default sort is by last name.
    /// </summary>
    protected override async Task<PagedResultDto<RegionOccupancyDto>> GetAssignedList(ListCommonInput input)
    {
        var allItems = await GetAllQuery(input);
        var pagedAndFilteredCardholders = allItems.OrderBy(string.IsNullOrEmpty(input.Sorting) ? "lastname asc" : input.Sorting).PageBy(input);

        var totalCount = await allItems.CountAsync();
        var result = await pagedAndFilteredCardholders.ToListAsync();
        foreach (var item in result)
        {
            // Each row on the page gets its count from a separate call, so a page of 10 runs 10
            // count queries.
            item.CardholdersInRegion = await GetCardholdersInRegionCount(item.RegionId);
        }

        return new PagedResultDto<RegionOccupancyDto>(
            totalCount,
            result
        );
    }

    /// <summary>
    /// The id is the region whose selected rows are removed; true is returned once deletion is
    /// scheduled, before the background work has run.
    /// </summary>
    protected override async Task<bool> UnassignSelectedItems(int id, DeviceType deviceType)
    {
        _userId = (int)GetCurrentUser().Id;
        await SetOperatorRegionId(_userId);
        await DeleteSelectedItems(id);
        return true;
    }
    
    protected override async Task<int> SelectAllAssigned(ListCommonInput input)
    {
        // Passes whether a text filter is present, so select-all can tell a filtered selection
        // from an unfiltered one.
        return await UpdateSelectAll(input, !string.IsNullOrWhiteSpace(input.Filter));
    }


    #region Not Used
    /// <summary>
    /// Occupancy can only be cleared, so the unassigned list and the assign operations throw
    /// NotSupportedException.
    /// </summary>
    protected override Task<PagedResultDto<RegionOccupancyDto>> GetUnassignedList(ListCommonInput input)
    {
        throw new NotSupportedException();
    }
    protected override Task<bool> AssignSelectedItems(int id, DeviceType a)
    {
        throw new NotSupportedException();
    }
    #endregion
}
