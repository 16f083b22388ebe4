/*
 * Manages which devices and regions are assigned to a region, and resolves a set of several region
 * ids into one internal region whose Name is the JSON text of the sorted ids. The assignment
 * actions store the region id, and where needed the current user and tenant, in instance fields
 * and then call PrepareSelectedList. Each also hooks the current unit of work's Completed event,
 * so a background task runs only after the request's work has committed. That task opens its own
 * DbContext, reads _selectedList, rewrites the RegionMap rows, writes audit entries and clears the
 * user's RegionsLookup custom map rows. The list queries give the paged assigned and unassigned
 * views and the select-all counts to the list base class.
 */
using Abp.Application.Services.Dto;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Extensions;
using Abp.Linq.Extensions;
using Abp.UI;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using quadavan.Auditing;
using quadavan.Entities.Common;
using quadavan.Entities.Dtos;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Shared;
using quadavan.Services;


namespace quadavan.Entities;

public partial class WmsRegionsAppService : quadavanOperationListAppServiceBase<DeviceDto>, IWmsRegionsAppService, ITransientDependency
{
    /// <summary>
    /// Turns a region id into the region ids it stands for. An internal region that is not marked
    /// read-only has its Name parsed as a JSON int list, so a Name of "[3,7]" gives [3, 7]. Any
    /// other id, including one with no matching region, gives a one-item list, and a null id gives
    /// an empty list. Malformed JSON is rethrown as a UserFriendlyException with code 1 and the
    /// parser's message.
    /// </summary>
    public async Task<List<int>> GetRegionIds(int? regionId)
    {
        var regionIds = new List<int>();
        Region region = await _regionRepository.FirstOrDefaultAsync(x => x.Id == regionId);
        if (region != null && region.Internal && region.ReadOnly != true)
        {
            try
            {
                regionIds = JsonSerializer.Deserialize<List<int>>(region.Name);
            }
            catch(JsonException e)
            {
                throw new UserFriendlyException(1, e.Message);
            }
        }
        else if (regionId != null)
        {
            regionIds.Add((int) regionId);
        }
        return regionIds;
    }

    /// <summary>
    /// Finds or creates the internal region that stands for a set of region ids. The ids are copied
    /// before sorting, so the caller's list keeps its order. Because of the sort, {7,3} and {3,7}
    /// both give the name "[3,7]" and resolve to the same region. A new region takes its tenant
    /// from the current session and is saved at once, so its generated Id can be returned.
    /// </summary>
    private async Task<int> GetInternalGeneratedRegionAsync(IList<int> regionIds, quadavanDbContext db)
    {
        var sortedList = new List<int>(regionIds);
        sortedList.Sort();
        var autoName = JsonSerializer.Serialize(sortedList);
        Region region = await db.Regions.FirstOrDefaultAsync(x => x.Name == autoName && x.Internal == true);
        if (region != null)
        {
            return region.Id;
        } else
        {
            var newRegion = new Region()
            {
                Name = autoName,
                Internal = true,
                TenantId = AbpSession.TenantId,
            };
            await db.Regions.AddRangeAsync(newRegion);
            await db.SaveChangesAsync();
            return newRegion.Id;
        }
    }

    /// <summary>
    /// Works like GetInternalGeneratedRegionAsync but for background use. Tenant and creator come
    /// from _tenantId and _userId, which the request captured, and not from the session. A matching
    /// region flagged IsDeleted has the flag cleared and is saved before its id is returned.
    /// </summary>
    private async Task<int> GetInternalGeneratedRegionBackground(IList<int> regionIds, quadavanDbContext db)
    {
        var sortedList = new List<int>(regionIds);
        sortedList.Sort();
        var autoName = JsonSerializer.Serialize(sortedList);
        Region region = await db.Regions.FirstOrDefaultAsync(x => x.Name == autoName && x.Internal == true);
        if (region != null)
        {
            if (region.IsDeleted)
            {
                region.IsDeleted = false;
                db.Regions.Update(region);
                await db.SaveChangesAsync();
            }
            return region.Id;
        }
        else
        {
            var newRegion = new Region()
            {
                Name = autoName,
                Internal = true,
                TenantId = _tenantId,
                CreatorUserId = _userId,
            };
            await db.Regions.AddAsync(newRegion);
            await db.SaveChangesAsync();
            return newRegion.Id;
        }
    }

    /// <summary>
    /// Acts only for DeviceType.Region; any other type does nothing. The assigned list is
    /// initialised and saved first, so the selection update that follows has a list to apply to.
    /// Every Assignment map whose RegionId is the record becomes a checked list item, keyed by the
    /// map's PrimaryId.
    /// </summary>
    public async Task InitialiseRegionList(InitListDto initListDto)
    {
        if (initListDto.DeviceType == DeviceType.Region)
        {
            await _listAppService.InitialiseAssignedList(initListDto);
            await _unitOfWorkManager.Current.SaveChangesAsync();

            var regionMapItems = await _regionMapRepository.GetAll()
                .Where(map => map.MapType == RegionMapType.Assignment && map.RegionId == initListDto.RecordId)
                .Select(map => new ListItem(){ Id = map.PrimaryId, Checked = true})
                .ToListAsync();


            var listSelection = new ListSelectionDto() { ListItems = regionMapItems };

            await _listAppService.UpdateSelection(listSelection);

        }

    }

    /// <summary>
    /// The Completed handler is registered before the fields are set, but it reads them only after
    /// the unit of work completes, so the assigned values are in place by then. The user id is cast
    /// to int here and used later to scope the UmsCustomMap deletes.
    /// </summary>
    [HttpPost]
    public async Task UpdateAssignedRegions(int regionId)
    {
        _unitOfWorkManager.Current.Completed += async (sender, args) => { await Task.Factory.StartNew(ProcessAssignedDevicesBackgound, CancellationToken.None); };
        _regionId = regionId;
        _userId = (int)GetCurrentUser().Id;
        _tenantId = AbpSession.TenantId;
        await PrepareSelectedList(DeviceType.Region);
    }

    /// <summary>
    /// Repeats InitialiseRegionList's steps, using the same Assignment-map query, but acts only
    /// when the type is DeviceType.Device.
    /// </summary>
    public async Task InitialiseDeviceList(InitListDto initListDto)
    {
        if (initListDto.DeviceType == DeviceType.Device)
        {
            await _listAppService.InitialiseAssignedList(initListDto);
            await _unitOfWorkManager.Current.SaveChangesAsync();

           

            var list = await _regionMapRepository.GetAll()
                .Where(map => map.MapType == RegionMapType.Assignment && map.RegionId == initListDto.RecordId)
                .Select(map => new ListItem() { Id = map.PrimaryId, Checked = true })
                .ToListAsync();

            var listSelection = new ListSelectionDto() { ListItems = list };

            await _listAppService.UpdateSelection(listSelection);

        }
    }

    /// <summary>
    /// Follows the same order as UpdateAssignedRegions. After completion,
    /// RefreshAssignedDevicesBackground runs and reads the captured region, user and tenant fields.
    /// </summary>
    [HttpPost]
    public async Task UpdateAssignedDevices(int regionId)
    {
        _unitOfWorkManager.Current.Completed += async (sender, args) => { await Task.Factory.StartNew(RefreshAssignedDevicesBackground, CancellationToken.None); };
        _regionId = regionId;
        _userId = (int)GetCurrentUser().Id;
        _tenantId = AbpSession.TenantId;
        await PrepareSelectedList(DeviceType.Device);
    }

    /// <summary>
    /// Rebuilds the Assignment maps in which the region is the PrimaryId, that is, the regions it
    /// is assigned under. The whole body is skipped when _regionId equals the session's tenant id.
    /// </summary>
    private async Task ProcessAssignedDevicesBackgound()
    {
        if (_regionId != AbpSession.TenantId)
        {
            quadavanDbContext db = quadavanServiceDbContext.CreateDbContext();
            Region region = await db.Regions
                    .FirstOrDefaultAsync(x => x.Id == _regionId);
            if (region != null)
            {
                // The old parent region ids are read before the delete so the audit can compare
                // them with the new selection.
                List<int> assignedRegionsOld = await db.RegionMaps
                    .Where(map => map.MapType == RegionMapType.Assignment && map.PrimaryId == region.Id)
                    .Select(map => map.RegionId)
                    .ToListAsync();
                // ExecuteDeleteAsync runs as a single SQL statement straight away, outside change
                // tracking. If _selectedList is null, the rows stay deleted and nothing further is
                // written.
                await db.RegionMaps
                    .Where(x => x.MapType == RegionMapType.Assignment && x.PrimaryId == region.Id)
                    .ExecuteDeleteAsync();

                List<int> selectedList = _selectedList;

                var assignedRegionsNew = new List<int>();
                if (selectedList != null)
                {

                    // One selected region becomes the parent directly, and several become a
                    // composite internal region. With none selected, ParentId is left unchanged
                    // and the region is mapped to the system default region.
                    if (selectedList.Count == 1)
                    {
                        region.ParentId = selectedList[0];
                    }
                    if (selectedList.Count > 1)
                    {
                        region.ParentId = await GetInternalGeneratedRegionBackground(selectedList, db);
                    }
                    if (selectedList.Count == 0)
                    {
                        await db.RegionMaps.AddRangeAsync(
                            new RegionMap()
                            {
                                MapType = RegionMapType.Assignment,
                                RegionId = CachedManager.Instance.GetSystemDefaultRegionId(),
                                PrimaryId = region.Id,
                            }
                        );
                    }
                    else
                    {
                        foreach (var reg in selectedList)
                        {
                            await db.RegionMaps.AddRangeAsync(
                                new RegionMap()
                                {
                                    MapType = RegionMapType.Assignment,
                                    RegionId = reg,
                                    PrimaryId = region.Id,
                                }
                            );
                            // Only explicitly selected ids go into assignedRegionsNew. The
                            // default-region map added for an empty selection never appears as an
                            // added item in the audit.
                            assignedRegionsNew.Add(reg);
                            // Drops the current user's RegionsLookup custom map row for this
                            // region id, then saves before the next id is processed.
                            await db.Database.ExecuteSqlInterpolatedAsync($"delete from UmsCustomMap where PrimaryId = {_userId} and MapType = {(int)CustomMapType.RegionsLookup} and ItemId = {reg}");
                            await db.SaveChangesAsync();
                        }
                    }

                    await db.SaveChangesAsync();

                    var regionAuditHelper = new RegionAuditHelper();
                    regionAuditHelper.InitRegionAudit(region, _userId);
                    // Compares old and new parent ids with AreEqual. For example, old [2,5] and
                    // new [5,9] give added 9, logged as None to its name, and removed 2, logged as
                    // its name to None.
                    var changesTracker = new ChangesTracker<int, int>(assignedRegionsOld, assignedRegionsNew, AreEqual);
                    if (changesTracker.AddedItems != null)
                    {
                        foreach (int item in changesTracker.AddedItems)
                        {
                            Region r = await db.Regions.FirstOrDefaultAsync(r => r.Id == item);
                            regionAuditHelper.Add(new ChangeLog
                            {
                                Field = "Region",
                                Old = "None",
                                New = r.Name
                            });
                        }
                    }
                    if (changesTracker.RemovedItems != null)
                    {
                        foreach (int item in changesTracker.RemovedItems)
                        {
                            Region r = await db.Regions.FirstOrDefaultAsync(r => r.Id == item);
                            regionAuditHelper.Add(new ChangeLog
                            {
                                Field = "Region",
                                Old = r.Name,
                                New = "None"
                            });
                        }
                    }
                    await regionAuditHelper.SendAuditLog();
                    // After the audit is sent, every remaining RegionsLookup custom map row for
                    // the user is removed, not only those for the selected ids.
                    await db.Database.ExecuteSqlInterpolatedAsync($"delete from UmsCustomMap where PrimaryId = {_userId} and MapType = {(int)CustomMapType.RegionsLookup}");
                    await db.SaveChangesAsync();
                }
            }
        }
    }

    /// <summary>
    /// Passes true so the given region ids are merged into the device's current regions.
    /// </summary>
    public async Task AssignSelectedRegionsToDeviceBackground(AssignRegionsDto assignRegionsDto, int userId)
    {
        await UpdateDeviceRegionsBackground(assignRegionsDto, userId, true);
    }

    /// <summary>
    /// Passes false so the given region ids are taken out of the device's current regions.
    /// </summary>
    public async Task UnassignSelectedRegionsToDeviceBackground(AssignRegionsDto assignRegionsDto, int userId)
    {
        await UpdateDeviceRegionsBackground(assignRegionsDto, userId, false);
    }

    /// <summary>
    /// Recomputes a device's DeviceRegion maps from its current regions plus or minus the input
    /// ids. It uses its own DbContext, disposed at the end, and takes the user id as a parameter
    /// rather than from fields.
    /// </summary>
    private async Task UpdateDeviceRegionsBackground(AssignRegionsDto input, int userId, bool addOrRemove)
    {
        using (quadavanDbContext db = quadavanServiceDbContext.CreateDbContext())
        {
            var device = await db.Devices.FirstOrDefaultAsync(d => d.Id == input.Id);
            if (device != null)
            {
                var assignedRegionsOld = await db.RegionMaps
                    .Where(map => map.MapType == RegionMapType.DeviceRegion && map.PrimaryId == device.Id)
                    .Select(map => map.RegionId)
                    .ToListAsync();
                // The old maps are deleted by a direct SQL statement. The new set is rebuilt in
                // full from allAssignedRegionIds.
                await db.RegionMaps
                    .Where(x => x.MapType == RegionMapType.DeviceRegion && x.PrimaryId == input.Id)
                    .ExecuteDeleteAsync();
                // Union and Except both drop duplicates. With old [1,4] and input [4,6], adding
                // gives [1,4,6] and removing gives [1].
                var allAssignedRegionIds = addOrRemove
                        ? assignedRegionsOld.Union(input.RegionIds).ToList()
                        : assignedRegionsOld.Except(input.RegionIds).ToList();
                // A single region is stored directly on the device, several go through a composite
                // internal region, and none gives the system default region.
                if (allAssignedRegionIds.Count == 0)
                {
                    device.RegionId = CachedManager.Instance.GetSystemDefaultRegionId();
                } else if (allAssignedRegionIds.Count == 1)
                {
                    device.RegionId = allAssignedRegionIds[0];
                } else
                {
                    device.RegionId = await GetInternalGeneratedRegionAsync(allAssignedRegionIds, db);
                }

                // An empty result still leaves one map row, pointing at the system default region,
                // to match the RegionId set above.
                if (allAssignedRegionIds.Count == 0)
                {
                    await db.RegionMaps.AddRangeAsync(
                        new RegionMap()
                        {
                            MapType = RegionMapType.DeviceRegion,
                            RegionId = CachedManager.Instance.GetSystemDefaultRegionId(),
                            PrimaryId = device.Id,
                        }
                    );
                }
                else
                {
                    foreach (var reg in allAssignedRegionIds)
                    {
                        await db.RegionMaps.AddRangeAsync(
                            new RegionMap()
                            {
                                MapType = RegionMapType.DeviceRegion,
                                RegionId = reg,
                                PrimaryId = device.Id,
                            }
                        );
                        // For each assigned region, the user's RegionsLookup custom map row for
                        // that region is deleted and the pending map is saved before the loop
                        // moves on.
                        await db.Database.ExecuteSqlInterpolatedAsync($"delete from UmsCustomMap where PrimaryId = {userId} and MapType = {(int)CustomMapType.RegionsLookup} and ItemId = {reg}");
                        await db.SaveChangesAsync();
                    }
                }

                await db.SaveChangesAsync();
                var regionAuditHelper = new RegionAuditHelper();
                await regionAuditHelper.InitRegionAuditAsync(device, userId, null);
                // The audit compares the old ids with the final list. If every region is removed,
                // the default region does not show as added.
                var changesTracker = new ChangesTracker<int, int>(assignedRegionsOld, allAssignedRegionIds, AreEqual);
                if (changesTracker.AddedItems != null)
                {
                    foreach (int item in changesTracker.AddedItems)
                    {
                        Region r = await db.Regions.FirstOrDefaultAsync(r => r.Id == item);
                        regionAuditHelper.Add(new ChangeLog
                        {
                            Field = "Region",
                            Old = "None",
                            New = r.Name
                        });
                    }
                }
                if (changesTracker.RemovedItems != null)
                {
                    foreach (int item in changesTracker.RemovedItems)
                    {
                        Region r = await db.Regions.FirstOrDefaultAsync(r => r.Id == item);
                        regionAuditHelper.Add(new ChangeLog
                        {
                            Field = "Region",
                            Old = r.Name,
                            New = "None"
                        });
                    }
                }
                await regionAuditHelper.SendAuditLog();
                // As in the region flow, all of the user's RegionsLookup custom map rows are
                // cleared after the audit is sent.
                await db.Database.ExecuteSqlInterpolatedAsync($"delete from UmsCustomMap where PrimaryId = {userId} and MapType = {(int)CustomMapType.RegionsLookup}");
                await db.SaveChangesAsync();
            }
        }
    }

    /// <summary>
    /// Returns the first row of the unfiltered GetAllQuery, or null when it has no rows.
    /// </summary>
    public async Task<RegionDto> GetDefaultRegion()
    {
        return (await GetAllQuery(new GetAllWmsCommonsInput())).FirstOrDefault();
    }


    public override async Task<List<int>> GetRegionIdsByOperatorAsync(long? userId)
    {
        return await base.GetRegionIdsByOperatorAsync(userId);
    }

    /// <summary>
    /// Builds the device query for the region's sites. A null RegionId, or a SqlException while
    /// resolving the site ids, leaves the id list empty, so the query matches no devices. Devices
    /// with no SiteId are always excluded.
    /// </summary>
    private async Task<IQueryable<Device>> PrepareDevicesQuery(ListCommonInput input)
    {
        var assignedSiteIds = new List<int>();
        if (input.RegionId != null)
        {
            try
            {
                assignedSiteIds = await GetAllSiteIdsFromRegionIdAsync((int)input.RegionId);
            }
            catch (SqlException)
            {
            }
        }
        return _deviceRepository.GetAll()
            .Where(x => x.SiteId != null && assignedSiteIds.Contains((int)x.SiteId));
    }

    /// <summary>
    /// Projects the devices on the region's sites to DeviceDto. The site and region names come from
    /// navigation properties inside the query, so the database resolves them.
    /// </summary>
    private async Task<IQueryable<DeviceDto>> GetAllDevicesAssignedQuery(ListCommonInput input)
    {
        var devices = await PrepareDevicesQuery(input);
        return devices
            .Select(device => new DeviceDto()
            {
                SiteName = device.Site.Name,
                RegionName = device.Region.Name,
                Id = device.Id,
                Ip = device.IPAddress,
                Name = device.Name,
                Port = device.PortNumber,
                TenantId = device.TenantId,
                DeviceTypeId = (int)device.Type,
                DeviceType = device.Type,

            });
    }

    /// <summary>
    /// Starts from all devices with no IngressEgressDirectionId. The search key is applied with the
    /// Contains operator over IP, name and port text, together with the x.Id != _regionId
    /// predicate. Devices on the region's sites are then removed by a set difference against
    /// PrepareDevicesQuery.
    /// </summary>
    private async Task<IQueryable<DeviceDto>> GetAllDevicesUnassignedQuery(ListCommonInput input)
    {
        var devices = await PrepareDevicesQuery(input);
        return _deviceRepository.GetAll()
            .Where(x => x.IngressEgressDirectionId == null)
            .WhereIf(x => x.Id != _regionId, WildCardOperator.Contains, input.SearchKey, x => x.IPAddress, x => x.Name, x => x.PortNumber.ToString())
            .Except(devices)
            .Select(device => new DeviceDto
            {
                SiteName = device.Site.Name,
                RegionName = device.Region.Name,
                Id = device.Id,
                Ip = device.IPAddress,
                Name = device.Name,
                Port = device.PortNumber,
                TenantId = device.TenantId,
                DeviceTypeId = (int)device.Type,
                DeviceType = device.Type
            });
    }

    /// <summary>
    /// Ingress and Egress use their own assigned query, and every other type uses the site-based
    /// device query. ProcessResponseAsync then applies the input's paging to whichever query was
    /// chosen.
    /// </summary>
    protected override async Task<PagedResultDto<DeviceDto>> GetAssignedList(ListCommonInput input)
    {
        IQueryable<DeviceDto> query = null;

        if (input.DeviceType == DeviceType.Ingress || input.DeviceType == DeviceType.Egress)
        {
            query = await GetAllIngressEgressDevicesAssignedQuery(input);
        }
        else
        {
            query = await GetAllDevicesAssignedQuery(input);
        }
        return await ProcessResponseAsync(input, query);
    }

    /// <summary>
    /// Gives the select-all helper two things: a function for the id list and the full query
    /// builder, picked by device type in the same way as GetAssignedList.
    /// </summary>
    protected override async Task<int> SelectAllAssigned(ListCommonInput input)
    {
        if (input.DeviceType == DeviceType.Ingress || input.DeviceType == DeviceType.Egress)
        {
            return await SelectAllAssignedHelper(input, GetAllIngressEgressDevicesAssignedItemsQuery, GetAllIngressEgressDevicesAssignedQuery);
        }
        else
        {
            return await SelectAllAssignedHelper(input, GetAllDevicesAssignedItemsQuery, GetAllDevicesAssignedQuery);
        }
    }
    /// <summary>
    /// Casts the parameter to ListCommonInput. The sort is a Dynamic LINQ expression, defaulting to
    /// "name asc", and at most the first 5000 ids are returned.
    /// </summary>
    private async Task<IList<int>> GetAllDevicesAssignedItemsQuery<T>(T param)
    {
        var input = param as ListCommonInput;
        var query = (await GetAllDevicesAssignedQuery(input)).OrderBy(string.IsNullOrEmpty(input.Sorting) ? "name asc" : input.Sorting);
        var pagerInput = new PagedResultRequestDto { MaxResultCount = 5000, SkipCount = 0 };
        return (await query.PageBy(pagerInput).ToListAsync()).Select(x => x.Id).ToList();
    }

    /// <summary>
    /// Mirrors GetAssignedList, choosing between the ingress/egress and device unassigned queries.
    /// </summary>
    protected override async Task<PagedResultDto<DeviceDto>> GetUnassignedList(ListCommonInput input)
    {
        IQueryable<DeviceDto> query = null;
        if (input.DeviceType == DeviceType.Ingress || input.DeviceType == DeviceType.Egress)
        {
            query = await GetAllIngressEgressDevicesUnassignedQuery(input);
        }
        else
        {
            query = await GetAllDevicesUnassignedQuery(input);
        }
        return await ProcessResponseAsync(input, query);
    }

    /// <summary>
    /// UpdateSelectAll builds the selection from the id query, which is capped at 5000. When
    /// everything is selected, the count is taken again over the whole unassigned query, so it can
    /// be larger than that cap.
    /// </summary>
    protected override async Task<int> SelectAllUnassigned(ListCommonInput input)
    {
        UpdateSelectResult result;
        if (input.DeviceType == DeviceType.Ingress || input.DeviceType == DeviceType.Egress)
        {
            result = await UpdateSelectAll(input, GetAllIngressEgressDevicesUnassignedItemsQuery);
            if (result.SelectedAll)
            {
                var query = await GetAllIngressEgressDevicesUnassignedQuery(input);
                result.Count = await query.CountAsync();
            }
        }
        else
        {
            result = await UpdateSelectAll(input, GetAllDevicesUnassignedItemsQuery);
            if (result.SelectedAll)
            {
                var query = await GetAllDevicesUnassignedQuery(input);
                result.Count = await query.CountAsync();
            }
        }
        return result.Count;
    }

    /// <summary>
    /// Has the same shape as GetAllDevicesAssignedItemsQuery: the default sort is "name asc" and
    /// the first 5000 unassigned device ids are taken.
    /// </summary>
    private async Task<IList<int>> GetAllDevicesUnassignedItemsQuery<T>(T param)
    {
        var input = param as ListCommonInput;
        var query = (await GetAllDevicesUnassignedQuery(input)).OrderBy(string.IsNullOrEmpty(input.Sorting) ? "name asc" : input.Sorting);
        var pagerInput = new PagedResultRequestDto { MaxResultCount = 5000, SkipCount = 0 };
        return (await query.PageBy(pagerInput).ToListAsync()).Select(x => x.Id).ToList();
    }

    /// <summary>
    /// The closure captures deviceType, so the background job is chosen when the unit of work
    /// completes. Ingress and Egress have their own jobs, and every other type goes to
    /// AssignedDevicesBackground. The method always returns true, because the real work happens
    /// later.
    /// </summary>
    protected override async Task<bool> AssignSelectedItems(int regionId, DeviceType deviceType)
    {
        _unitOfWorkManager.Current.Completed += async (sender, args) =>
        {
            if (deviceType == DeviceType.Ingress)
            {
                await Task.Factory.StartNew(AssignedIngressDevicesBackground, CancellationToken.None);
            }
            else if (deviceType == DeviceType.Egress)
            {
                await Task.Factory.StartNew(AssignedEgressDevicesBackground, CancellationToken.None);
            }
            else
            {
                await Task.Factory.StartNew(AssignedDevicesBackground, CancellationToken.None);
            }
        };
        _regionId = regionId;
        _assignSelectedItems = true;
        await PrepareSelectedList(deviceType);
        return true;
    }

    private async Task AssignedDevicesBackground()
    {
        await AssignedRegionDevicesBackground(RegionMapType.DeviceRegion);
    }

    /// <summary>
    /// Turns each selected device id into an add update for the region. It passes empty assigned
    /// region and site lists and leaves the map writes to AddOrRemoveDevicesBackground. Nothing is
    /// done if the region no longer exists.
    /// </summary>
    private async Task AssignedRegionDevicesBackground(RegionMapType regionMapType)
    {
        using (quadavanDbContext db = quadavanServiceDbContext.CreateDbContext())
        {
            Region region = await db.Regions.FirstOrDefaultAsync(x => x.Id == _regionId);
            if (region != null)
            {
                var deviceRegionalUpdates = _selectedList.Select(devId => new DeviceRegionnUpdateDto { DeviceId = devId, AddOrRemove = true });
                var input = new UpdateDeviceAssignedsDto
                {
                    Id = region.Id,
                    Name = region.Name,
                    Notes = region.Notes,
                    DeviceRegionnUpdateDtos = deviceRegionalUpdates.ToList(),
                    AssignedRegionIds = new List<int>(),
                    AssignedSiteIds = new List<int>()
                };
                await AddOrRemoveDevicesBackground(input, region, db, regionMapType);
            }
        }
    }

    /// <summary>
    /// Sets _assignSelectedItems to false before dispatching. Types other than Device, Ingress and
    /// Egress fall through and return false.
    /// </summary>
    protected override async Task<bool> UnassignSelectedItems(int recordId, DeviceType deviceType)
    {
        bool completed = false;
        _assignSelectedItems = false;
        switch (deviceType)
        {
            case DeviceType.Device:
                completed = await UnassignDeviceSelectedItems(recordId);
                break;
            case DeviceType.Ingress:
                completed = await UnassignIngressSelectedItems(recordId);
                break;
            case DeviceType.Egress:
                completed = await UnassignEgressSelectedItems(recordId);
                break;
        }
        return completed;
    }

    /// <summary>
    /// Uses the same deferred pattern as the assign path. UnassignedDevicesBackground runs after
    /// completion with _regionId set to the record id, and the method returns true.
    /// </summary>
    private async Task<bool> UnassignDeviceSelectedItems(int recordId)
    {
        _unitOfWorkManager.Current.Completed += async (sender, args) => { await Task.Factory.StartNew(UnassignedDevicesBackground, CancellationToken.None); };
        _regionId = recordId;
        await PrepareSelectedList(DeviceType.Device);
        return true;
    }
}
