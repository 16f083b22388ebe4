/*
 * Manages operator list selections, paging, region filtering and a few shared lookups for list
 * services built on top of this base. A selection list that contains 0 means select-all mode, and
 * its other ids are treated as exclusions; otherwise the list holds the chosen ids. The selection
 * methods read that list from the list service, merge in the ids returned by a filter query, and
 * report counts capped at 5000. Several methods share per-call state in the protected fields, so
 * InitRegionFilterAndSelection or ValidateSelectedList must run before the methods that read
 * _fitleredRegionIds, _selectedList, _allSelected or _userId.
 */
using Abp.Application.Services.Dto;
using Abp.Collections.Extensions;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using Abp.Domain.Repositories;
using Abp.Linq.Extensions;
using Abp.UI;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using quadavan.Entities.Common;
using quadavan.Entities.Dtos;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Shared;
namespace quadavan.Entities
{
    public abstract partial class quadavanCommonListAppServiceBase : quadavanCommonAppServiceBase
    {
        protected readonly IListAppService _listAppService;
        protected readonly IRepository<CustomMap> _customMapRepository;
        protected int _userId;
        protected int? _tenantId;
        /// <summary>
        /// Region ids the current request may see. Null means FilterByRegion applies no region
        /// restriction to rows without a region filter.
        /// </summary>
        protected List<int> _fitleredRegionIds;
        /// <summary>
        /// Selected ids from the list service. When _allSelected is true, this list includes the 0
        /// marker.
        /// </summary>
        protected List<int> _selectedList;
        protected bool _allSelected;
        protected int _operatorRegionId;
        protected IWmsRegionsAppService _regionsAppService;

        // This is to ensure user number is unique accross all threads
        protected static SemaphoreSlim _sem = new SemaphoreSlim(1);

        /// <summary>
        /// Only these two dependencies are assigned here. The user, tenant, region and selection
        /// fields stay at their defaults until a setup method fills them.
        /// </summary>
        public quadavanCommonListAppServiceBase(IListAppService listAppService,
            IRepository<CustomMap> customMapRepository) 
        {
            _listAppService = listAppService;
            _customMapRepository = customMapRepository;
        }

        protected virtual async Task<PagedResultDto<TDto>> ProcessResponseAsync<TDto>(ListCommonInput input, IQueryable<TDto> filteredDevices)
        {
            // Dynamic LINQ sorts by the text expression, so with no requested sorting TDto must
            // expose a Name property.
            var sorting = string.IsNullOrEmpty(input.Sorting) ? "Name asc" : input.Sorting;
            var query = filteredDevices
               .OrderBy(sorting)
               .PageBy(input);

            // The total is counted on the unpaged query, so it reflects every filtered row and not
            // just the current page.
            var totalCount = filteredDevices.Count();

            var pagedAndFilteredDevices = await query.ToListAsync();

            return new PagedResultDto<TDto>(
                totalCount,
                pagedAndFilteredDevices);
        }
        /// <summary>
        /// Uses the derived class's GetAllQuery and GetAllQueryCount as the id source and the total
        /// count.
        /// </summary>
        protected Task<int> UpdateSelectAll<T>(T input, bool hasFilter = false)
        {
            return UpdateSelectAll(input, GetAllQuery<T>, GetAllQueryCount<T>, hasFilter);
        }
        /// <summary>
        /// Returns how many items end up selected. Example in select-all mode: list {0, 7, 9} gives
        /// excludedCount 2; filter ids {7, 12} match 7, so excludedCount drops to 1; a total of 100
        /// returns 99. Example in normal mode: list {4, 5} and filter ids {5, 6, 8} add 6 and 8,
        /// and the method returns 4.
        /// </summary>
        protected async Task<int> UpdateSelectAll<T>(T input,
            Func<T, Task<IList<int>>> getAllFunc,
            Func<T, Task<int>> getCountFunc, bool hasFilter = false)
        {

            var currentSelectedItems = await _listAppService.GetSelectedList();
            var selectAll = currentSelectedItems.Contains(0);

            // Process remaining filitered users
            int excludedCount = selectAll ? currentSelectedItems.Count - 1 : 0;

            // Without a filter, the whole set becomes selected through SelectAll and no exclusions
            // remain.
            if (hasFilter)
            {
                var allItems = await getAllFunc(input);
                // Starts from the current list size, so the 5000 cap counts ids that were already
                // selected as well as new ones.
                int currentLimitCount = currentSelectedItems.Count;

                var listingitems = new ListSelectionDto()
                {
                    ListItems = new List<ListItem>()
                };

                foreach (int item in allItems)
                {
                    // In select-all mode, only ids that are already exclusions are submitted, and
                    // each one found lowers the exclusion count.
                    if (selectAll)
                    {
                        // Update UnSelected List
                        if (currentSelectedItems.Contains(item))
                        {
                            listingitems.ListItems.Add(new ListItem()
                            {
                                Id = item,
                                Checked = true,
                            });
                            --excludedCount;
                        }
                    }
                    else
                    {
                        // Update selected List
                        if (!currentSelectedItems.Contains(item))
                        {
                            listingitems.ListItems.Add(new ListItem()
                            {
                                Id = item,
                                Checked = true,
                            });
                            ++currentLimitCount;
                        }
                    }
                    // Stops adding ids once 5000 are reached. The ids collected so far are still
                    // sent below.
                    if (currentLimitCount >= 5000)
                    {
                        break;
                    }
                }
                await _listAppService.UpdateSelection(listingitems);
                // In normal mode, the result is the list size after merging. In select-all mode,
                // the method falls through and subtracts the remaining exclusions from the full
                // count.
                if (!selectAll)
                {
                    return currentLimitCount;
                }
            }
            else
            {
                await _listAppService.SelectAll();
                excludedCount = 0;
            }

            return await getCountFunc(input) - excludedCount;
        }
        /// <summary>
        /// Fills the shared region, selection and user fields that FilterByRegion,
        /// GetSelectedItemsQuery and the list-clearing helpers read later.
        /// </summary>
        protected async Task InitRegionFilterAndSelection(int? regionIdFilter = null)
        {
            _fitleredRegionIds = await GetRegionIdsFilterAsync(regionIdFilter);
            _selectedList = await _listAppService.GetSelectedList();
            _allSelected = _selectedList.Contains(0);
            _userId = (int)GetCurrentUser().Id;
        }
        /// <summary>
        /// Returns false for a user id of zero or less. If no region filter is cached yet, this
        /// loads the user's login permissions and caches their region ids. Otherwise it reports
        /// full access when the cached ids contain the full-access region id.
        /// </summary>
        protected async Task<bool> GetUserRegionPermission(int userId)
        {
            bool fullAccess = false;
            if (userId > 0)
            {
                if (_fitleredRegionIds == null)
                {
                    UserPermissionInfo userPermissions = await _servicePermissionManager.
                        GetUserLoginPermissionAsync(userId);
                    fullAccess = userPermissions.FullAccess;
                    _fitleredRegionIds = userPermissions.RegionIds as List<int>;
                }
                else
                {
                    int fullAccessRegionId = await _servicePermissionManager.
                        GetFullAccessRegionIdAsync();
                    fullAccess = _fitleredRegionIds?.Any(x => x == fullAccessRegionId) == true;
                }
            }
            return fullAccess;
        }
        protected virtual bool HasFilter<T>(T param)
        {
            // Treats the parameter as ListCommonInput. A blank or whitespace filter counts as no
            // filter.
            var input = param as ListCommonInput;
            return !string.IsNullOrWhiteSpace(input.Filter);
        }
        /// <summary>
        /// Works like the count-returning overload, but in select-all mode it returns the remaining
        /// exclusion count with SelectedAll true. The caller must then subtract that count from the
        /// total, as SelectAllAssignedHelper does.
        /// </summary>
        protected async Task<UpdateSelectResult> UpdateSelectAll<T>(T input,
            Func<T, Task<IList<int>>> func, bool assign = true)
        {

            UpdateSelectResult result = new UpdateSelectResult();
            var currentSelectedItems = await _listAppService.GetSelectedList();
            var selectAll = currentSelectedItems.Contains(0);

            // Process remaining filitered users
            int excludedCount = selectAll ? currentSelectedItems.Count - 1 : 0;

            // The non-short-circuit OR always evaluates HasFilter. The branch is taken when assign
            // is true or a filter is present.
            if (assign | HasFilter(input))
            {
                var allItems = await func(input);
                int currentLimitCount = currentSelectedItems.Count;

                var listItems = new ListSelectionDto()
                {
                    ListItems = new List<ListItem>()
                };

                foreach (int item in allItems)
                {
                    if (selectAll)
                    {
                        // Update UnSelected List
                        if (currentSelectedItems.Contains(item))
                        {
                            listItems.ListItems.Add(new ListItem()
                            {
                                Id = item,
                                Checked = true,
                            });
                            --excludedCount;
                        }
                    }
                    else
                    {
                        // Update selected List
                        if (!currentSelectedItems.Contains(item))
                        {
                            listItems.ListItems.Add(new ListItem()
                            {
                                Id = item,
                                Checked = true,
                            });
                            ++currentLimitCount;
                        }
                    }
                    if (currentLimitCount >= 5000)
                    {
                        break;
                    }
                }
                await _listAppService.UpdateSelection(listItems);
                if (!selectAll)
                {
                    result.Count = currentLimitCount;
                    result.SelectedAll = false;
                    return result;
                }
            }
            else
            {
                await _listAppService.SelectAll();
                excludedCount = 0;
            }
            // Reached only in select-all mode or after SelectAll. Count is the number of
            // exclusions still outstanding, which is zero after SelectAll.
            result.Count = excludedCount;
            result.SelectedAll = true;
            return result;
        }

        /// <summary>
        /// The operator's OperatorSelection map row stores the selected device type in ItemId. A
        /// missing row, or a type outside checkDeviceTypes, raises an InvalidParameter error before
        /// the selection list is loaded.
        /// </summary>
        protected virtual async Task ValidateSelectedList(IList<DeviceType> checkDeviceTypes)
        {
            _userId = (int)GetCurrentUser().Id;
            _tenantId = AbpSession.TenantId;
            CustomMap map = await _customMapRepository.FirstOrDefaultAsync(x =>
                (int)x.MapType == (int)MappingType.OperatorSelection &&
                x.PrimaryId == _userId);

            // Check if the map item is in the list of acceptable device types
            if (map == null || !checkDeviceTypes.Contains((DeviceType)map.ItemId))
            {
                throw new UserFriendlyException((int)ExceptionCode.InvalidParameter,
                    L("InvalidParameter"));
            }

            _selectedList = await _listAppService.GetSelectedList();
            _allSelected = _selectedList.Contains(0);
        }
        protected virtual async Task PrepareAllSelectedList(DeviceType devType)
        {
            // In select-all mode, the stored list holds exclusions rather than ids, so the
            // concrete ids are queried from the device repository and capped at 5000.
            var list = await GetSelectedItemsQuery(_deviceRepository, devType)
                .Take(5000)
                .ToListAsync();
            _selectedList = list;
        }

        /// <summary>
        /// Runs validation, resolves the concrete id list (at most 5000 either way) and then marks
        /// those ids as in progress. With several accepted types, only the first is used to expand
        /// a select-all list.
        /// </summary>
        protected virtual async Task PrepareSelectedList(IList<DeviceType> checkDeviceTypes)
        {
            await ValidateSelectedList(checkDeviceTypes);
            if (_allSelected)
            {
                await PrepareAllSelectedList(checkDeviceTypes.FirstOrDefault());
            }
            else
            {
                _selectedList = _selectedList.Take(5000).ToList();
            }
            await SetSelectedItemsInprogress();
        }

        protected virtual async Task SetSelectedItemsInprogress()
        {
            // Hands the resolved ids to the list service. ClearInProgessList and
            // UpdateCustomMapList later act on the InprogressPanelList rows for the user.
            await _listAppService.StartExecute(_selectedList);
        }

        protected virtual async Task PrepareSelectedList(DeviceType checkDeviceType)
        {
            await PrepareSelectedList(new List<DeviceType> { checkDeviceType });
        }

        /// <summary>
        /// Relies on _allSelected and _userId having been set by an earlier setup call.
        /// </summary>
        protected virtual IQueryable<int> GetSelectedItemsQuery<U>(IRepository<U> repo)
            where U : class, IEntity<int>
        {
            return GetMappingQueryIdTemplate(_allSelected, _userId, _customMapRepository, repo);
        }

        /// <summary>
        /// Asks for the assigned ids without forcing assignment. In select-all mode, the result
        /// holds exclusions, so the total assigned count for input.Id minus those exclusions gives
        /// the selected count.
        /// </summary>
        protected async Task<int> SelectAllAssignedHelper<T>(ListCommonInput input,
            Func<ListCommonInput, Task<IList<int>>> GetAllAssignedDevicesQuery,
            Func<ListCommonInput, Task<IQueryable<T>>> GetAllDevicesAssignedQuery)
        {
            var result = await UpdateSelectAll(input, GetAllAssignedDevicesQuery, false);
            if (result.SelectedAll)
            {
                var query = await GetAllDevicesAssignedQuery(new ListCommonInput() { Id = input.Id });
                result.Count = query.Count() - result.Count;
            }
            return result.Count;

        }

        /// <summary>
        /// Grouping by RegionId returns each region with a Children, Both or Default map only once.
        /// </summary>
        protected IQueryable<int> GetListRegionsHaveChildrenQuery(IRepository<RegionMap> regionMapRepository)
        {
            return regionMapRepository.GetAll()
                .Where(map => map.MapType == RegionMapType.Children ||
                map.MapType == RegionMapType.Both || map.MapType == RegionMapType.Default)
                .GroupBy(map => map.RegionId, map => map.RegionId)
                .Select(grouped => grouped.Key);

        }

        /// <summary>
        /// In select-all mode, this calls UpdateSelectAll with an empty input and no filter, which
        /// calls SelectAll again and returns the derived class's full count. Otherwise the list
        /// service's own count is used.
        /// </summary>
        public virtual async Task<int> GetSelectedCount()
        {
            if (await IsSelectAll())
            {
                return await UpdateSelectAll(new GetAllWmsCommonsInput());
            }
            return await _listAppService.GetSelectedCount();
        }

        protected async Task<bool> IsSelectAll()
        {
            var currentSelectedItems = await _listAppService.GetSelectedList();
            return currentSelectedItems.Contains(0);

        }

        /// <summary>
        /// FirstAsync throws when the user has no OperatorSelection row. The stored ItemId is cast
        /// to DeviceType.
        /// </summary>
        protected async Task<DeviceType> GetSelectionType()
        {
            _userId = (int)GetCurrentUser().Id;
            var itemId = await _customMapRepository.GetAll().Where(rec =>
                                   (int)rec.MapType == (int)MappingType.OperatorSelection &&
                                   rec.PrimaryId == _userId).Select(rec => rec.ItemId).FirstAsync();

            return (DeviceType)itemId;
        }

        protected async Task ClearInProgessList(quadavanDbContext db, int userId, List<int> mapList = null)
        {
            var query = $"delete from UmsCustomMap where PrimaryId = @PrimaryId and MapType = @MapType";
            var parameters = new List<object>() {new Microsoft.Data.SqlClient.SqlParameter("@PrimaryId", userId),
                    new Microsoft.Data.SqlClient.SqlParameter("@MapType", (int)MappingType.InprogressPanelList)};
            if (!mapList.IsNullOrEmpty())
            {
                query += $" and ItemId in ({string.Join(",", mapList.Select((item, index) => $"@p{index}"))})";
                var mapParameter = mapList.Select((item, index) =>
                    new Microsoft.Data.SqlClient.SqlParameter($"@p{index}", item));
                parameters.AddRange(mapParameter);
            }
            await db.Database.ExecuteSqlRawAsync(query,
                parameters.ToArray());
        }

        /// <summary>
        /// Uses _userId, so a setup method must have set it.
        /// </summary>
        protected async Task ClearInProgessList(quadavanDbContext db, List<int> mapList = null)
        {
            await ClearInProgessList(db, _userId, mapList);
        }
        /// <summary>
        /// Runs synchronously and wraps the result in a completed task. Rows with empty ConfigData
        /// are skipped. Stored years are offsets added to 2000.
        /// </summary>
        protected static async Task<List<HolidayForViewDto>> ConvertToHolidayViewForDto(IQueryable<UmsDeviceConfigCommon> filteredRecords)
        {
            List<UmsDeviceConfigCommon> records = filteredRecords.ToList();
            List<HolidayForViewDto> dtoList = new List<HolidayForViewDto>();
            foreach (UmsDeviceConfigCommon item in records)
            {
                if (!string.IsNullOrEmpty(item.ConfigData))
                {
                    HolidayData holidayData = JsonSerializer.Deserialize<HolidayData>(item.ConfigData);
                    HolidayForViewDto viewForDto = new HolidayForViewDto()
                    {
                        Name = item.Name,
                        Id = item.Id,
                        Address = item.Address,
                        HolidayFlags = holidayData.Flags,
                        HolidayTypes = holidayData.HolidayTypes,
                        Selected = item.Selected,
                    };
                    string timeString = $"{holidayData.StartYear + 2000}/{holidayData.StartMonth}/{holidayData.StartDay}T10:00:00-5:00";
                    // The composed string is only checked with TryParse. The date itself is built
                    // from the year, month and day fields, and 2000-01-01 is used when the check
                    // fails.
                    if (DateTime.TryParse(timeString, out DateTime date))
                    {
                        viewForDto.StartDate = new DateTime(holidayData.StartYear + 2000,
                            holidayData.StartMonth, holidayData.StartDay);
                    }
                    else
                    {
                        viewForDto.StartDate = new DateTime(2000, 1, 1);
                    }
                    // All-zero end fields mean no end date, so EndDate is left unset. A set end
                    // date that fails the parse check becomes null.
                    if ((holidayData.EndDay + holidayData.EndMonth + holidayData.EndYear) != 0)
                    {
                        timeString = $"{holidayData.EndYear + 2000}/{holidayData.EndMonth}/{holidayData.EndDay}T10:00:00-5:00";
                        if (DateTime.TryParse(timeString, out date))
                        {
                            viewForDto.EndDate = new DateTime(holidayData.EndYear + 2000,
                                holidayData.EndMonth, holidayData.EndDay);
                        }
                        else
                        {
                            viewForDto.EndDate = null;
                        }
                    }

                    dtoList.Add(viewForDto);
                }
            }
            return await Task.FromResult(dtoList);
        }

        /// <summary>
        /// The static semaphore serializes number assignment across all instances. The capacity
        /// defaults to 2000 unless the controller's base config row has a positive UserCapacity.
        /// The result is the smallest free number from 1 up to that capacity; for example, used {1,
        /// 2, 4} gives 3. When the capacity is reached, a limit event is raised and 0 is returned.
        /// </summary>
        protected async Task<int?> GetNextAvailableUserNumber(IRepository<UserNumber> userNumberRepository, UserPacket user)
        {
            int nextUser = 0;
            int maxUser = 2000;
            try
            {
                await _sem.WaitAsync();
                // Get user limitation
                string capacityString = _deviceConfigRepository.GetAll().Where(dev => dev.DeviceId == user.ControllerId && (dev.SubType == null || dev.SubType == 0)).Select(dev => dev.ConfigData).FirstOrDefault();
                if (capacityString is not null)
                {
                    //get device config for enrollment
                    EnrollmentConfig config = JsonSerializer.Deserialize<EnrollmentConfig>(capacityString);
                    if (config is not null && config.UserCapacity > 0)
                    {
                        //set capacity
                        maxUser = config.UserCapacity;
                    }

                }
                //get used user numbers from database
                IQueryable<int> usedNos = userNumberRepository.GetAll().Where(userNumber => userNumber.ControllerId == user.ControllerId).OrderBy(userNumber => userNumber.UserNo).Select(userNumber => userNumber.UserNo);
                //check if used user numbers smaller max users
                if (usedNos.Count() < maxUser)
                {
                    //get smallest number availabel
                    nextUser = Enumerable.Range(1, maxUser).Except(usedNos).First();
                    // A credential that already has a row on this controller gets the new number.
                    // Otherwise a new row is inserted.
                    UserNumber userNumber = await userNumberRepository.FirstOrDefaultAsync(x => x.ControllerId == user.ControllerId && x.CredentialId == user.CardId);
                    if (userNumber is not null)
                    {
                        userNumber.UserNo = nextUser;
                        await userNumberRepository.UpdateAsync(userNumber);
                    }
                    else
                    {
                        await userNumberRepository.InsertAsync(new UserNumber
                        {
                            ControllerId = user.ControllerId,
                            CredentialId = user.CardId,
                            UserNo = nextUser,
                            TenantId = AbpSession.TenantId
                        });
                    }
                }
                else
                {
                    //raise event limit reached
                    string message = $"[{user.PanelUserName}] limit {maxUser}";
                    await RaiseControllerEventAsync(EventCode.RejectEnrollLimitReached, user.ControllerId, message);
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                // Releasing in finally keeps a failed assignment from blocking later callers.
                _sem.Release();
            }
            return nextUser;
        }
        /// <summary>
        /// Seeds localized sort text only when no row of this mapping type exists yet. Each enum
        /// value becomes one row, with PrimaryId set to the value and Text set to its localized
        /// name. Cast&lt;int&gt; requires an int-based enum.
        /// </summary>
        protected async Task CheckAndBuildEnumTextSorting(Type enumType, MappingType mappingType, string prefix = null)
        {

            bool wasEmpty = await _customMapRepository.FirstOrDefaultAsync(x => x.MapType == mappingType) == null;

            if (wasEmpty)
            {
                var values = Enum.GetValues(enumType).Cast<int>();
                foreach (int i in values)
                {
                    string text = (prefix == null ? L(enumType.GetEnumName(i) ?? "") :
                    L(prefix + enumType.GetEnumName(i)));

                    _customMapRepository.InsertOrUpdate(new CustomMap()
                    {
                        MapType = mappingType,
                        CreationTime = System.DateTime.Now,
                        CreatorUserId = GetCurrentUser().Id,
                        PrimaryId = i,
                        TenantId = AbpSession.TenantId,
                        Text = text,
                    });
                }
                // The inserts are only queued, so the current unit of work is saved to store them
                // before returning.
                _unitOfWorkManager.Current.SaveChanges();
            }
        }
        /// <summary>
        /// Returns the enum values whose localized "E"-prefixed name contains the filter, ignoring
        /// case. The flag is set when the filter is part of "true" or "false". For "e", both match,
        /// and false wins because it is checked second. A blank filter returns an empty list and a
        /// null flag.
        /// </summary>
        private List<T> GetFilteredEnum<T>(string Filter,ref bool? filterTrueFalse)
        {
            List<T> listOfEnums = new List<T>();
            filterTrueFalse = null;
            if (!string.IsNullOrWhiteSpace(Filter))
            {
                if ("true".Contains(Filter.ToLower()))
                    filterTrueFalse = true;
                if ("false".Contains(Filter.ToLower()))
                    filterTrueFalse = false;
                foreach (T eventCode in Enum.GetValues(typeof(T)))
                {
                    if (L("E" + (eventCode as Enum).DeclaredName()).Contains(Filter, StringComparison.OrdinalIgnoreCase))
                    {
                        listOfEnums.Add(eventCode);
                    }
                }

            }
            return listOfEnums;
        }
        protected List<EventCode> GetFilteredEventCodes(string Filter, ref bool? filterTrueFalse)
        { 
            var toReturn = GetFilteredEnum<EventCode>(Filter, ref filterTrueFalse);
            // NoCode is never returned as a filter match.
            toReturn.Remove(EventCode.NoCode);
            return toReturn;
        }

        protected List<ControlCommand> GetFilteredControlCommand(string Filter, ref bool? filterTrueFalse)
        {
            return GetFilteredEnum<ControlCommand>(Filter, ref filterTrueFalse);
        }

        protected async Task UpdateCustomMapList(quadavanDbContext db, List<int> mapList)
        {
            var query = $"Update UmsCustomMap set MapType = @MapType" +
                $" where PrimaryId = @PrimaryId and MapType = @WhereMapType and" +
                $" ItemId in ({string.Join(",", mapList.Select((item, index) => $"@p{index}"))})";
            var parameters = new List<object>() {new Microsoft.Data.SqlClient.SqlParameter("@PrimaryId", _userId),
                    new Microsoft.Data.SqlClient.SqlParameter("@MapType", (int)MappingType.SelectedPanelList),
                    new Microsoft.Data.SqlClient.SqlParameter("@WhereMapType", (int)MappingType.InprogressPanelList),
                };
            var mapParameter = mapList.Select((item, index) =>
                new Microsoft.Data.SqlClient.SqlParameter($"@p{index}", item));
            parameters.AddRange(mapParameter);
            await db.Database.ExecuteSqlRawAsync(query, parameters.ToArray());
        }

        protected IQueryable<DeviceDto> FilterByRegion(GetWmsDevicesInput input,
            IQueryable<DeviceDto> filteredDevices)
        {
            // Without a region filter (null or 0), rows with no region are kept, and the rest are
            // kept only if they are in the cached region ids (or all are kept when none are
            // cached). A positive filter keeps rows in the cached ids or with RegionId 1. A
            // negative filter applies neither condition.
            return filteredDevices.WhereIf(input.RegionIdFilter == 0 || !input.RegionIdFilter.HasValue,
             e => e.RegionId == null ||
             _fitleredRegionIds == null ||
             _fitleredRegionIds.Contains((int)e.RegionId))
            .WhereIf(input.RegionIdFilter > 0,
                    e => _fitleredRegionIds != null && _fitleredRegionIds.Contains((int)e.RegionId) ||
                    (int)e.RegionId == 1);
        }

        /// <summary>
        /// Converts the operator's region ids into a single region through the regions service,
        /// which must be assigned before this call.
        /// </summary>
        protected async Task SetOperatorRegionId(int userId)
        {
            List<int> childrenIds = await GetRegionIdsByOperatorAsync(
                        userId);
            _operatorRegionId = await _regionsAppService.GetInternalGeneratedRegionAsync(childrenIds);
        }


        /// <summary>
        /// Get found query item count for filters
        /// </summary>
        /// <param name="filterParam">Filtered Param</param>
        protected abstract Task<int> GetAllQueryCount<T>(T filterParam);

        /// <summary>
        /// Get list of query items for selection
        /// </summary>
        /// <param name="filterParam">Filtered Param</param>
        protected abstract Task<IList<int>> GetAllQuery<T>(T filterParam);

    }
}
