/*
 * Builds the assigned and unassigned pick lists of credential groups, holidays and regions for one
 * WMS controller, and applies an operator's bulk assign or unassign choices to that controller.
 * Each list builder returns a deferred query filtered by a case-insensitive name match, by whether
 * a link row ties the item to the controller (input.Id), and by the shared _selectedList and
 * _deselectedList fields. Each Assign/Unassign method hooks a handler onto the current unit of
 * work's Completed event, stores the controller id in _controllerId and calls PrepareSelectedList.
 * The handler later starts the matching background method, which reads _controllerId,
 * _selectedList, _userId and the region fields from this same instance, so those fields must hold
 * the intended values when the unit of work completes. The SelectAll methods collect item ids for
 * the selection helpers, capped at 5000.
 */
using Abp.Domain.Repositories;
using quadavan.Entities.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using quadavan.Authorization;
using Abp.Application.Services.Dto;
using Abp.Collections.Extensions;
using Abp.Linq.Extensions;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;
using System.ComponentModel.Design;
using Abp.Auditing;
using Abp.Localization.Sources;
using Microsoft.EntityFrameworkCore;
using quadavan.Core.Shared;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.Services;

namespace quadavan.Entities
{
    public partial class WmsControllersAppService 
    {
        #region Cred Group

        /// <summary>
        /// The name filter is a case-insensitive substring match and drops groups whose Name is
        /// null, but only when a filter is given; a blank filter keeps every group.
        /// </summary>
        private async Task<IQueryable<CredGroupForViewDto>> GetAllCredGroupsAssignedQuery(ListCommonInput input)
        {
            var filteredCredGroups = _credentialGroupRepository.GetAll()
                    .AsNoTracking()
                        .WhereIf(!string.IsNullOrWhiteSpace(input.Filter), e => e.Name != null && e.Name.ToLower().Contains(input.Filter.ToLower()));

            // A group counts as assigned when a ControllerCredGroup map row links it, with
            // PrimaryId as the controller and ItemId as the group. Because the correlated Any
            // stays inside the expression, it becomes part of the same database query and is not
            // run per row in memory. A null or empty selected or deselected list adds no
            // restriction.
            filteredCredGroups = filteredCredGroups
                        .Where(e => _customMapRepository.GetAll().Any(c => c.MapType == MapType.ControllerCredGroup && c.PrimaryId == input.Id && c.ItemId == e.Id))
                        .WhereIf(_selectedList != null && _selectedList.Count > 0, p => _selectedList.Contains(p.Id)) // Allow _selectedList cred groups only if it's not empty.
                        .WhereIf(_deselectedList != null && _deselectedList.Count > 0, p => !_deselectedList.Contains(p.Id)); // Exclude _deselectedList cred groups only if it's not empty.

            // The projection keeps only Id, Name and Notes, so the query reads no other group
            // columns.
            var lists = from credGroup in filteredCredGroups
                select new CredGroupForViewDto()
                {
                    Id = credGroup.Id,
                    Name = credGroup.Name,
                    Notes = credGroup.Notes
                };

            // Task.FromResult wraps a query that has not been run; nothing reaches the database
            // until the caller enumerates, counts or pages it.
            return await Task.FromResult(lists);
        }
        
        /// <summary>
        /// Mirror of GetAllCredGroupsAssignedQuery with the link test negated: only groups that
        /// have no ControllerCredGroup map row for controller input.Id, under the same name filter
        /// and the same selected and deselected list rules.
        /// </summary>
        private async Task<IQueryable<CredGroupForViewDto>> GetAllCredGroupsUnassignedQuery(ListCommonInput input)
        {
            var filteredCredGroups = _credentialGroupRepository.GetAll()
                .AsNoTracking()
                .WhereIf(!string.IsNullOrWhiteSpace(input.Filter), e => e.Name != null && e.Name.ToLower().Contains(input.Filter.ToLower()));
            
            filteredCredGroups = filteredCredGroups
                .Where(e => !_customMapRepository.GetAll().Any(c => c.MapType == MapType.ControllerCredGroup && c.PrimaryId == input.Id && c.ItemId == e.Id))
                .WhereIf(_selectedList != null && _selectedList.Count > 0, p => _selectedList.Contains(p.Id)) // Allow _selectedList cred groups only if it's not empty.
                .WhereIf(_deselectedList != null && _deselectedList.Count > 0, p => !_deselectedList.Contains(p.Id)); // Exclude _deselectedList cred groups only if it's not empty.
            
            var lists = from credGroup in filteredCredGroups
                select new CredGroupForViewDto()
                {
                    Id = credGroup.Id,
                    Name = credGroup.Name,
                    Notes = credGroup.Notes
                };

            return await Task.FromResult(lists);
        }
        
        /// <summary>
        /// The handler captures this instance, so AssignSelectedCredGroupsBackground reads
        /// _controllerId, _regionId and _selectedList as they stand when the unit of work
        /// completes, not when the handler is added. Registering the handler before setting those
        /// fields is therefore harmless. The method returns true in every path that does not throw.
        /// </summary>
        private async Task<bool> AssignSelectedCredGroups(int controllerId)
        {
            // Do this after complete generate trigger for background (File task)
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                await Task.Factory.StartNew(AssignSelectedCredGroupsBackground);
            };

            _controllerId = controllerId;
            
            // _regionId becomes the internal generated region chosen from the current operator's
            // regions. The background step passes it to the operator events it raises.
            var regionIds = await GetRegionIdsByOperatorAsync(GetCurrentUser().Id);
            _regionId = await _regionsAppService.GetInternalGeneratedRegionAsync(regionIds);

            await PrepareSelectedList(DeviceType.CredentialGroup);
            return true;
        }

        /// <summary>
        /// Passes true for addOrRemove, which selects the add path of
        /// UpdateAssignedCredentialGroupsBackground.
        /// </summary>
        private async Task AssignSelectedCredGroupsBackground()
        {
            // Background task is a list of Ids (Maybe a huge list)
            await UpdateAssignedCredentialGroupsBackground(_controllerId, _userId, _tenantId, true, _regionId);
        }
        
        /// <summary>
        /// Same hook-then-prepare sequence as AssignSelectedCredGroups. This method does not set
        /// _regionId, so the background run uses whatever value the field already holds.
        /// </summary>
        private async Task<bool> UnassignSelectedCredGroups(int controllerId)
        {
            // Do this after complete generate trigger for background (File task)
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                await Task.Factory.StartNew(UnassignSelectedCredGroupsBackground);
            };

            _controllerId = controllerId;
            await PrepareSelectedList(DeviceType.CredentialGroup);
            return true;
        }
        
        /// <summary>
        /// Passes false for addOrRemove, which selects the delete path and leaves the add loop with
        /// nothing to do.
        /// </summary>
        private async Task UnassignSelectedCredGroupsBackground()
        {
            // Background task is a list of Ids (Maybe a huge list)
            await UpdateAssignedCredentialGroupsBackground(_controllerId, _userId, _tenantId, false, _regionId);
        }
        
        /// <summary>
        /// Hands the id collector and the query builder to SelectAllAssignedHelper, which uses both
        /// to produce the count that is returned.
        /// </summary>
        private async Task<int> SelectAllAssignedCredGroups(ListCommonInput input)
        {
            return await SelectAllAssignedHelper(input, GetAllAssignedCredGroupsQuery,
                GetAllCredGroupsAssignedQuery);
        }

        /// <summary>
        /// param must be a ListCommonInput. Otherwise the as-cast yields null and reading
        /// input.Sorting throws. The Sorting string is parsed by System.Linq.Dynamic.Core and
        /// defaults to "name asc". Only the first 5000 ids in that order are returned: with 7000
        /// matching groups, ids 5001 to 7000 in name order are left out.
        /// </summary>
        private async Task<IList<int>> GetAllAssignedCredGroupsQuery<T>(T param)
        {
            var input = param as ListCommonInput;
            var filteredCredGroups = (await GetAllCredGroupsAssignedQuery(input))
                .OrderBy(string.IsNullOrEmpty(input.Sorting) ? "name asc" : input.Sorting);

            PagedResultRequestDto pagedResultRequestDto = new PagedResultRequestDto { MaxResultCount = 5000, SkipCount = 0 };

            var listResults = await filteredCredGroups.PageBy(pagedResultRequestDto).ToListAsync();

            return listResults.Select(x => x.Id).ToList();
        }

        /// <summary>
        /// When UpdateSelectAll reports SelectedAll, the returned count is the controller's full
        /// unassigned total minus result.Count. For example, 120 unassigned groups and a
        /// result.Count of 20 return 100. The recount passes only Id, so the name filter is
        /// dropped, but the _selectedList and _deselectedList fields still narrow that query.
        /// </summary>
        private async Task<int> SelectAllUnassignedCredGroups(ListCommonInput input)
        {
            var result = await UpdateSelectAll(input, GetAllUnassignedCredGroupsQuery, true);
            if (result.SelectedAll == true)
            {
                var queryAll = await GetAllCredGroupsUnassignedQuery(new ListCommonInput()
                    { Id = input.Id });
                result.Count = queryAll.Count() - result.Count;
            }

            return result.Count;
        }
        
        /// <summary>
        /// Same cast precondition, default sort and 5000-id cap as GetAllAssignedCredGroupsQuery,
        /// applied to the unassigned query.
        /// </summary>
        private async Task<IList<int>> GetAllUnassignedCredGroupsQuery<T>(T param)
        {
            var input = param as ListCommonInput;
            var filteredCredGroups = (await GetAllCredGroupsUnassignedQuery(input))
                .OrderBy(string.IsNullOrEmpty(input.Sorting) ? "name asc" : input.Sorting);
            
            PagedResultRequestDto pagedResultRequestDto = new PagedResultRequestDto { MaxResultCount = 5000, SkipCount = 0 };

            var listResults = await filteredCredGroups.PageBy(pagedResultRequestDto).ToListAsync();
            
            return listResults.Select(x => x.Id).ToList();
        }
        
        /// <summary>
        /// Runs after the request's unit of work has completed, so it opens its own database
        /// context, and the using declaration disposes that context when the method ends. The
        /// controller lookup may return null; then no events or config messages are produced, but
        /// map rows are still added or deleted.
        /// </summary>
        private async Task UpdateAssignedCredentialGroupsBackground(int controllerId, int userId, int? tenantId, bool addOrRemove, int regionId)
        {
            using var db = quadavanServiceDbContext.CreateDbContext();
            await db.CustomMaps.Where(map => map.MapType == MapType.ControllerCredGroup && map.PrimaryId == controllerId).Select(map => map.ItemId).ToListAsync();
            var updateList = new List<SendConfigMsg>();
            var controller = await  db.Devices
                .FirstOrDefaultAsync(c => c.Id == controllerId);
            var newList = new List<int>();
            // On the add path, newList is the _selectedList object itself, not a copy.
            if (addOrRemove)
            {
                newList = _selectedList;
            }
            else
            {
                // Delete path: for each id, the raw SQL removes the controller-to-group map row.
                // An operator event and a Delete config message are queued only when both the
                // group and the controller exist. The operator's OperatorCredGroup row for that id
                // is removed as well. ExecuteSqlInterpolatedAsync sends the interpolated values as
                // parameters, not as text spliced into the SQL.
                var deSelectedAssignedList = _selectedList;
                if (deSelectedAssignedList.Any())
                {
                    foreach (var cmap in deSelectedAssignedList)
                    {
                        await db.Database.ExecuteSqlInterpolatedAsync(
                            $"delete from UmsCustomMap where MapType = {(int)MapType.ControllerCredGroup} and PrimaryId = {controllerId} and ItemId = {cmap}");
                        await db.SaveChangesAsync();
                        var credentialGroup = await db.CredentialGroups.FirstOrDefaultAsync(c => c.Id == cmap);
                        if (credentialGroup != null && controller != null)
                        {
                            await EventServiceClient.RaiseOperatorEventAsync(EventCode.Scheduling, _userId,
                                L("RemovedCredentialGroupFromController", credentialGroup.Name, controller.Name), regionId);

                            // The device UID combines the WiegandReader type, the controller id
                            // and the credential group id, so one message targets one group on one
                            // controller.
                            updateList.Add(new SendConfigMsg()
                            {
                                ConfigCommand = ConfigCommand.Delete,
                                DeviceUid = UidHelper.BuildDeviceUid(DeviceType.WiegandReader, controllerId, cmap)
                            });
                        }
                        // Delete from operator accessMap list
                        await db.Database.ExecuteSqlInterpolatedAsync(
                            $"delete from UmsCustomMap where PrimaryId = {userId} and MapType = {(int)MapType.OperatorCredGroup} and ItemId = {cmap}");
                        await db.SaveChangesAsync();
                    }
                }
            }
            
            // Add path: each id gets a new ControllerCredGroup map row carrying the tenant id.
            // SaveChangesAsync at the end of each pass writes that row before the next id is
            // handled. The event and the Add config message are again queued only when both the
            // group and the controller exist.
            foreach (var item in newList)
            {
                CustomMap cmap = new CustomMap()
                {
                    MapType = MapType.ControllerCredGroup,
                    ItemId = item,
                    PrimaryId = controllerId,
                    TenantId = tenantId
                };
                await db.CustomMaps.AddAsync(cmap);
                
                var credentialGroup = await db.CredentialGroups.FirstOrDefaultAsync(c => c.Id == item);
                if (credentialGroup != null && controller != null)
                {
                    await EventServiceClient.RaiseOperatorEventAsync(EventCode.Scheduling, _userId,
                        L("AssignedCredentialGroupToController", credentialGroup.Name, controller.Name),
                        regionId);
                    
                    updateList.Add(new SendConfigMsg()
                    {
                        ConfigCommand = ConfigCommand.Add,
                        DeviceUid = UidHelper.BuildDeviceUid(DeviceType.WiegandReader, controllerId, item)
                    });
                }
                
                // Delete from operator accessMap list
                await db.Database.ExecuteSqlInterpolatedAsync(
                    $"delete from UmsCustomMap where PrimaryId = {userId} and MapType = {(int)MapType.OperatorCredGroup} and ItemId = {item}");
                await db.SaveChangesAsync();
            }

            // Config messages go to the panel comms service one at a time, in the order they were
            // queued, and only after every database change above has been saved.
            if (!updateList.IsNullOrEmpty())
            {
                foreach (var msg in updateList)
                {
                    await PanelCommsServiceClient.SendConfigRequestAsync(msg);
                }
            }
            
            // Delete from operator accessMap list
            await db.Database.ExecuteSqlInterpolatedAsync(
                $"delete from UmsCustomMap where PrimaryId = {userId} and MapType = {(int)MapType.OperatorCredGroup}");
            await db.SaveChangesAsync();
        }
        
        #endregion
        
        #region Holidays
        
        /// <summary>
        /// A holiday counts as assigned when the controller's holiday table links it (a
        /// TimezoneHolidayLink of controller input.Id).
        /// </summary>
        private async Task<IQueryable<UmsDeviceConfigCommon>> GetAllHolidaysAssignedQuery(ListCommonInput input)
        {
            // Only devices of type Holidays are candidates. ConfigData takes the first related
            // device config's data, or null when the device has none.
            var filteredHolidays = _deviceRepository
                .GetAll()
                .WhereIf(!string.IsNullOrWhiteSpace(input.Filter),
                    e => e.Name != null && e.Name.ToLower().Contains(input.Filter.ToLower()))
                .Where(e => e.Type == DeviceType.Holidays)
                .Where(x => _tzLinkRepository.GetAll().Any(y => y.DeviceId == x.Id && y.ControllerId == input.Id))
                .WhereIf(_selectedList != null && _selectedList.Count > 0, p => _selectedList.Contains(p.Id)) // Allow _selectedList Holidays only if it's not empty.
                .WhereIf(_deselectedList != null && _deselectedList.Count > 0, p => !_deselectedList.Contains(p.Id)) // Exclude _deselectedList Holidays only if it's not empty.
                .Select(e => new UmsDeviceConfigCommon
                {
                    Id = e.Id,
                    Name = e.Name,
                    Address = e.Address,
                    DeviceType = e.Type,
                    RegionId = e.RegionId,
                    ConfigData = e.DeviceConfigs.Select(c => c.ConfigData).FirstOrDefault()
                });

            return await Task.FromResult(filteredHolidays);
        }
        
        private async Task<IQueryable<UmsDeviceConfigCommon>> GetAllHolidaysUnassignedQuery(ListCommonInput input)
        {
            // The holidays the controller's holiday table does not link.
            var filteredHolidays = _deviceRepository
                .GetAll()
                .WhereIf(!string.IsNullOrWhiteSpace(input.Filter),
                    e => e.Name != null && e.Name.ToLower().Contains(input.Filter.ToLower()))
                .Where(e => e.Type == DeviceType.Holidays)
                .Where(x => !_tzLinkRepository.GetAll().Any(y => y.DeviceId == x.Id && y.ControllerId == input.Id))
                .WhereIf(_selectedList != null && _selectedList.Count > 0, p => _selectedList.Contains(p.Id))
                .WhereIf(_deselectedList != null && _deselectedList.Count > 0, p => !_deselectedList.Contains(p.Id))
                .Select(e => new UmsDeviceConfigCommon
                {
                    Id = e.Id,
                    Name = e.Name,
                    Address = e.Address,
                    DeviceType = e.Type,
                    RegionId = e.RegionId,
                    ConfigData = e.DeviceConfigs.Select(c => c.ConfigData).FirstOrDefault()
                });

            return await Task.FromResult(filteredHolidays);
        }

        /// <summary>
        /// Same deferred sequence as the credential-group methods. The background step forwards
        /// _selectedList to the holidays service together with _userId and _operatorRegionId.
        /// </summary>
        private async Task<bool> AssignSelectedHolidays(int controllerId)
        {
            // Do this after complete generate trigger for background (File task)
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
               await Task.Factory.StartNew(AssignSelectedHolidaysBackground);
            };

            _controllerId = controllerId;

            await PrepareSelectedList(DeviceType.Holiday);
            return true;
        }

        /// <summary>
        /// The DTO's Devices property is the _selectedList object as it stands when the background
        /// task runs.
        /// </summary>
        private async Task AssignSelectedHolidaysBackground()
        {
            var controllerHolidaysForEdit = new ControllerHolidaysForEditDto()
            {
                ControllerId = _controllerId,
                Devices = _selectedList
            };
            // Background task is a list of Ids (Maybe a huge list)
            await _holidaysAppService.AssignSelectedHolidaysToDeviceBackground(controllerHolidaysForEdit, _userId, _operatorRegionId);
        }
        
        /// <summary>
        /// Mirror of AssignSelectedHolidays; the only difference is that its handler starts the
        /// unassign background method.
        /// </summary>
        private async Task<bool> UnassignSelectedHolidays(int controllerId)
        {
            // Do this after complete generate trigger for background (File task)
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
               await Task.Factory.StartNew(UnassignSelectedHolidaysBackground);
            };

            _controllerId = controllerId;

            await PrepareSelectedList(DeviceType.Holiday);
            return true;
        }

        /// <summary>
        /// Same DTO as the assign path; the holidays service's unassign method decides what happens
        /// to each listed holiday.
        /// </summary>
        private async Task UnassignSelectedHolidaysBackground()
        {
            var controllerHolidaysForEdit = new ControllerHolidaysForEditDto()
            {
                ControllerId = _controllerId,
                Devices = _selectedList
            };
            // Background task is a list of Ids (Maybe a huge list)
            await _holidaysAppService.UnassignSelectedHolidaysToDeviceBackground(controllerHolidaysForEdit, _userId, _operatorRegionId);
        }

        /// <summary>
        /// Uses the same helper pattern as the credential groups, with the holiday id collector and
        /// the holiday query builder.
        /// </summary>
        private async Task<int> SelectAllAssignedHolidays(ListCommonInput input)
        {
            return await SelectAllAssignedHelper(input, GetAllAssignedHolidaysQuery,
                GetAllHolidaysAssignedQuery);
        }

        /// <summary>
        /// Same cast precondition, "name asc" default and 5000 cap as the credential-group
        /// collectors. The paged query goes through ConvertToHolidayViewForDto before the ids are
        /// read.
        /// </summary>
        private async Task<IList<int>> GetAllAssignedHolidaysQuery<T>(T param)
        {
            var input = param as ListCommonInput;
            var filteredEntities = (await GetAllHolidaysAssignedQuery(input))
                .OrderBy(string.IsNullOrEmpty(input.Sorting) ? "name asc" : input.Sorting);

            PagedResultRequestDto pagedResultRequestDto = new PagedResultRequestDto { MaxResultCount = 5000, SkipCount = 0 };

            var listResults = await ConvertToHolidayViewForDto(filteredEntities.PageBy(pagedResultRequestDto));

            return listResults.Select(x => x.Id).ToList();
        }

        /// <summary>
        /// Before the recount, the current unit of work's pending changes are saved, so the count
        /// query runs against the saved state. The count then becomes the full unassigned total
        /// minus result.Count, as for credential groups.
        /// </summary>
        private async Task<int> SelectAllUnassignedHolidays(ListCommonInput input)
        {
            var result = await UpdateSelectAll(input, GetAllUnassignedHolidaysQuery, true);
            if (result.SelectedAll == true)
            {
                await _unitOfWorkManager.Current.SaveChangesAsync();
                var queryAll = await GetAllHolidaysUnassignedQuery(new ListCommonInput()
                    { Id = input.Id });
                result.Count = queryAll.Count() - result.Count;
            }

            return result.Count;
        }
        
        /// <summary>
        /// Unassigned counterpart of GetAllAssignedHolidaysQuery, with the same precondition,
        /// default sort and cap.
        /// </summary>
        private async Task<IList<int>> GetAllUnassignedHolidaysQuery<T>(T param)
        {
            var input = param as ListCommonInput;
            var filteredEntities = (await GetAllHolidaysUnassignedQuery(input))
                .OrderBy(string.IsNullOrEmpty(input.Sorting) ? "name asc" : input.Sorting);
            
            PagedResultRequestDto pagedResultRequestDto = new PagedResultRequestDto { MaxResultCount = 5000, SkipCount = 0 };

            var listResults = await ConvertToHolidayViewForDto(filteredEntities.PageBy(pagedResultRequestDto));
            
            return listResults.Select(x => x.Id).ToList();
        }
        
        #endregion
        
        #region Devices
        /// <summary>
        /// Shared setup for the region queries. _hasChildrenList holds the ids of regions that have
        /// children, loaded into memory once per call.
        /// </summary>
        private async Task PrepareDevicesQuery(ListCommonInput input)
        {
            await InitRegionFilterAndSelection();
            var hasChildrenList = await GetListRegionsHaveChildrenQuery(_regionMapRepository).ToListAsync();
            _hasChildrenList = hasChildrenList;
            
            // isActive filter
            if (!string.IsNullOrWhiteSpace(input.Filter))
            {
                // The check is whether the filter text is a substring of "true" or of "false", not
                // whether it equals either word. For example, "tr" sets _filterTrueFalse to true,
                // "fa" sets it to false, and "e" matches both, so the second check wins and the
                // value is false. Text matching neither word, such as "xyz", leaves the field
                // unchanged.
                if ("true".Contains(input.Filter.ToLower()))
                {
                    _filterTrueFalse = true;
                }

                if ("false".Contains(input.Filter.ToLower()))
                {
                    _filterTrueFalse = false;
                }
            }
        }
        #endregion
        
        #region Regions
        /// <summary>
        /// PrepareDevicesQuery must run first, because the projection below reads _hasChildrenList.
        /// A region counts as assigned when a WmsControllerMap region-map row has RegionId as the
        /// region and PrimaryId as the controller. A null _fitleredRegionIds means no region
        /// restriction.
        /// </summary>
        private async Task<IQueryable<DeviceDto>> GetAllRegionsAssignedQuery(ListCommonInput input)
        {
            await PrepareDevicesQuery(input);

            // An operator without full access sees only the regions InitRegionFilterAndSelection
            // loaded for them.
            var filteredRegions = _regionRepository.GetAll()
                .AsNoTracking()
                .WhereIf(!string.IsNullOrWhiteSpace(input.Filter),
                    e => e.Name != null && e.Name.ToLower().Contains(input.Filter.ToLower()))
                .WhereIf(_fitleredRegionIds != null, p => _fitleredRegionIds!.Contains(p.Id))
                .Where(e => _regionMapRepository.GetAll().Any(c => c.MapType == RegionMapType.WmsControllerMap && c.RegionId == e.Id && c.PrimaryId == input.Id))
                .WhereIf(_selectedList != null && _selectedList.Count > 0, p => _selectedList.Contains(p.Id)) // Allow _selectedList regions only if it's not empty.
                .WhereIf(_deselectedList != null && _deselectedList.Count > 0, p => !_deselectedList.Contains(p.Id)); // Exclude _deselectedList regions only if it's not empty.

            // HasSubDevice is tested against the id list already loaded by PrepareDevicesQuery,
            // not against a fresh lookup.
            var lists = (from region in filteredRegions
                       select new DeviceDto()
                       {
                           Id = region.Id,
                           Name = region.Name,
                           Description = region.Notes,
                           Type = DeviceType.Region,
                           RegionId = region.Id,
                           HasSubDevice = _hasChildrenList.Contains(region.Id)
                       });


            return await Task.FromResult(lists);
        }

        /// <summary>
        /// Same preparation and the same operator region restriction as the assigned query, with
        /// the map test negated.
        /// </summary>
        private async Task<IQueryable<DeviceDto>> GetAllRegionsUnassignedQuery(ListCommonInput input)
        {
            await PrepareDevicesQuery(input);

            // Unlike the assigned list, candidates are limited to regions an operator made (not
            // the internal generated ones).
            var filteredRegions = _regionRepository.GetAll().Where(e => !e.Internal)
                .AsNoTracking()
                .WhereIf(!string.IsNullOrWhiteSpace(input.Filter),
                    e => e.Name != null && e.Name.ToLower().Contains(input.Filter.ToLower()))
                .WhereIf(_fitleredRegionIds != null, p => _fitleredRegionIds!.Contains(p.Id))
                .Where(e => !_regionMapRepository.GetAll().Any(c => c.MapType == RegionMapType.WmsControllerMap && c.RegionId == e.Id && c.PrimaryId == input.Id))
                .WhereIf(_selectedList != null && _selectedList.Count > 0, p => _selectedList.Contains(p.Id)) // Allow _selectedList regions only if it's not empty.
                .WhereIf(_deselectedList != null && _deselectedList.Count > 0, p => !_deselectedList.Contains(p.Id)); // Exclude _deselectedList regions only if it's not empty.

            var lists = (from region in filteredRegions
                         select new DeviceDto()
                         {
                             Id = region.Id,
                             Name = region.Name,
                             Description = region.Notes,
                             Type = DeviceType.Region,
                             RegionId = region.Id,
                             HasSubDevice = _hasChildrenList.Contains(region.Id)
                         });

            return await Task.FromResult(lists);
        }
        
        /// <summary>
        /// Same deferred sequence as the other assign methods, preparing the selection for
        /// DeviceType.Region.
        /// </summary>
        private async Task<bool> AssignSelectedRegions(int controllerId)
        {
            // Do this after complete generate trigger for background (File task)
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
               await Task.Factory.StartNew(AssignSelectedRegionsBackground);
            };

            _controllerId = controllerId;
            
            await PrepareSelectedList(DeviceType.Region);
            return true;
        }

        /// <summary>
        /// Region permissions are refreshed for the selected ids only after the regions service has
        /// finished the assignment.
        /// </summary>
        private async Task AssignSelectedRegionsBackground()
        {
            var assignInput = new AssignRegionsDto()
            {
                RegionIds = _selectedList,
                Id = _controllerId,
            };
                
            await _regionsAppService.AssignSelectedRegionsToDeviceBackground(assignInput, _userId);
            _servicePermissionManager.RefreshRegionsPermission(_selectedList);
        }
        
        /// <summary>
        /// Mirror of AssignSelectedRegions; its handler starts the unassign background method.
        /// </summary>
        private async Task<bool> UnassignSelectedRegions(int controllerId)
        {
            // Do this after complete generate trigger for background (File task)
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
               await Task.Factory.StartNew(UnassignSelectedRegionsBackground);
            };

            _controllerId = controllerId;

            await PrepareSelectedList(DeviceType.Region);
            return true;
        }

        /// <summary>
        /// As in the assign path, permissions are refreshed after the unassignment completes, for
        /// the same _selectedList ids.
        /// </summary>
        private async Task UnassignSelectedRegionsBackground()
        {
            var unAssignInput = new AssignRegionsDto()
            {
                RegionIds = _selectedList,
                Id = _controllerId,
            };
            await _regionsAppService.UnassignSelectedRegionsToDeviceBackground(unAssignInput, _userId);
            _servicePermissionManager.RefreshRegionsPermission(_selectedList);
        }

        /// <summary>
        /// Whatever repository type is requested, this override always builds the base selection
        /// query from _regionRepository. The argument is ignored, so every selection query in this
        /// class is region based.
        /// </summary>
        protected override IQueryable<int> GetSelectedItemsQuery<U>(IRepository<U> _) => base.GetSelectedItemsQuery(_regionRepository);

        /// <summary>
        /// Public entry point for regions, built on the same helper pattern as the private
        /// credential-group and holiday versions.
        /// </summary>
        public async Task<int> SelectAllAssignedRegions(ListCommonInput input)
        {
            return await SelectAllAssignedHelper(input, GetAllAssignedRegionsQuery,
                GetAllRegionsAssignedQuery);
        }

        #endregion
    }
}
