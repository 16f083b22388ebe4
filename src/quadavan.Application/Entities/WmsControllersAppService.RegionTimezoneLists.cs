/*
 * Builds the region and timezone lists for a controller and queues changes to the controller's
 * timezone assignments. The list builders filter devices by name, by whether the controller's
 * timezone table links them, and by the instance's selected and deselected id lists. They then
 * sort by the caller's Sorting or by name and keep the first 5000 ids for the select-all helpers.
 * Assigning or unassigning first stores the controller id, current user id, operator region and
 * selected ids in instance fields. It then hooks the unit of work's Completed event, so the
 * background call reads those fields only after the request's unit of work completes.
 */
using Abp.Application.Services.Dto;
using Abp.Linq.Extensions;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading;
using System.Threading.Tasks;
using quadavan;
using quadavan.Entities.Common;
using quadavan.Entities.Dtos;
using quadavan.EntityFrameworkCore;
using quadavan.Service;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public partial class WmsControllersAppService : WmsDevicesAppService, IWmsControllersAppService
    {
        /// <summary>
        /// Static, so every instance of the service shares one semaphore that admits a single
        /// holder at a time.
        /// </summary>
        private static SemaphoreSlim _semaphoreSlim = new SemaphoreSlim(1, 1);

        #region Regions

        /// <summary>
        /// Casts the generic argument to ListCommonInput and sorts the assigned regions by its
        /// Sorting string through Dynamic LINQ, using name ascending when Sorting is null or empty.
        /// It returns the ids of at most the first 5000 rows.
        /// </summary>
        private async Task<IList<int>> GetAllAssignedRegionsQuery<T>(T param)
        {
            var input = param as ListCommonInput;

            var queryableRegions = await GetAllRegionsAssignedQuery(input);

            var sortableRegions = queryableRegions
                .OrderBy(string.IsNullOrEmpty(input.Sorting) ? "name asc" : input.Sorting ?? "name asc");


            var pagedAndFilteredRegions = sortableRegions
                .PageBy(new PagedResultRequestDto { MaxResultCount = 5000, SkipCount = 0 });

            var regions = await pagedAndFilteredRegions.ToListAsync();
            return regions.Select(x => x.Id).ToList();
        }

        /// <summary>
        /// When UpdateSelectAll reports SelectedAll, the result becomes the controller's full
        /// unassigned region count less the count UpdateSelectAll returned, for example 40 and 3
        /// give 37. That query gets only the controller id, so the caller's filter and sorting are
        /// dropped. Otherwise the count from UpdateSelectAll is returned unchanged.
        /// </summary>
        public async Task<int> SelectAllUnassignedRegions(ListCommonInput input)
        {
            var result = await UpdateSelectAll(input, GetAllUnassignedRegionsQuery, true);

            if (result.SelectedAll)
            {
                var queryableRegions = await GetAllRegionsUnassignedQuery(new ListCommonInput { Id = input.Id });

                result.Count = await queryableRegions.CountAsync() - result.Count;
            }

            return result.Count;
        }

        /// <summary>
        /// Applies the same sort, 5000-row cap and id projection as the assigned region list, but
        /// over the unassigned regions; this is the id source handed to UpdateSelectAll.
        /// </summary>
        private async Task<IList<int>> GetAllUnassignedRegionsQuery<T>(T param)
        {
            var input = param as ListCommonInput;

            var queryableRegions = await GetAllRegionsUnassignedQuery(input);

            var sortableRegions = queryableRegions
                .OrderBy(string.IsNullOrEmpty(input.Sorting) ? "name asc" : input.Sorting ?? "name asc");


            var pagedAndFilteredRegions = sortableRegions
                .PageBy(new PagedResultRequestDto { MaxResultCount = 5000, SkipCount = 0 });

            var regions = await pagedAndFilteredRegions.ToListAsync();
            var resultList = regions.Select(x => x.Id).ToList();

            return resultList;
        }

        #endregion Regions

        #region Timezones

        /// <summary>
        /// Assigned timezones are the ones the controller's timezone table links. Unassigned ones
        /// are filtered by device type.
        /// </summary>
        private async Task<IQueryable<DeviceDto>> GetAllTimezonesAssignedQuery(ListCommonInput input)
        {
            // Both sides are lowercased, so the name filter ignores case. The selected list
            // narrows the result and the deselected list removes ids, and each applies only when
            // it holds at least one id.
            var timezones = _deviceRepository.GetAll()
                .WhereIf(!string.IsNullOrWhiteSpace(input.Filter),
                    e => e.Name != null && e.Name.ToLower().Contains(input.Filter.ToLower()))
                .Where(e => e.Type == DeviceType.Timezone)
                .Where(x => _tzLinkRepository.GetAll().Any(y => y.DeviceId == x.Id && y.ControllerId == input.Id))
                .WhereIf(_selectedList != null && _selectedList.Count > 0, p => _selectedList.Contains(p.Id))
                .WhereIf(_deselectedList != null && _deselectedList.Count > 0, p => !_deselectedList.Contains(p.Id))
                .Select(e => new DeviceDto { Id = e.Id, Name = e.Name, Type = e.Type, Address = e.Address, RegionId = e.RegionId });

            // Nothing runs against the database here; the query executes when a caller enumerates,
            // counts or pages it.
            return await Task.FromResult(timezones);
        }

        /// <summary>
        /// Projects to UmsDeviceConfigCommon and takes the first of the device's config records as
        /// ConfigData, which stays at its default when the device has none.
        /// </summary>
        private async Task<IQueryable<UmsDeviceConfigCommon>> GetAllTimezonesUnassignedQuery(ListCommonInput input)
        {
            // The timezones the controller's timezone table does not link.
            var timezones = _deviceRepository.GetAll()
                .WhereIf(!string.IsNullOrWhiteSpace(input.Filter),
                    e => e.Name != null && e.Name.ToLower().Contains(input.Filter.ToLower()))
                .Where(e => e.Type == DeviceType.Timezone)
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

            return await Task.FromResult(timezones);
        }

        private async Task<bool> AssignSelectedTimezones(int controllerId)
        {
            // The controller's model decides the timezone limit; a null model is read as 0 before
            // the cast to PanelModel.
            var mainDevice = await _deviceRepository.GetAsync(controllerId);

            // These fields carry the request's context to AssignSelectedTimezonesBackground, which
            // runs later and reads them instead of taking parameters.
            _controllerId = controllerId;
            _userId = (int)GetCurrentUser().Id;
            await SetOperatorRegionId(_userId);
            await PrepareSelectedList(DeviceType.Timezone);

            // Nothing is queued when the controller's timezone table cannot take the selection.
            if (!await CheckForLimit(DeviceType.Timezone, WmsTimezonesAppService.GetMaxTimezoneAllowed((PanelModel)(mainDevice.Model ?? 0))))
            {
                return false;
            }

            // The background assignment starts on a separate task only when the current unit of
            // work completes, so a true return means the work was queued, not that it finished.
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                await Task.Factory.StartNew(AssignSelectedTimezonesBackground);
            };
            return true;
        }

        /// <summary>
        /// Counts the distinct device ids of the given type already linked to _controllerId
        /// together with the selected ids; a null selection counts as empty.
        /// </summary>
        private async Task<bool> CheckForLimit(DeviceType deviceType, int limit)
        {
            var alreadyAssigned = await (from link in _tzLinkRepository.GetAll()
                                         join dev in _deviceRepository.GetAll() on link.DeviceId equals dev.Id
                                         where link.ControllerId == _controllerId && dev.Type == deviceType
                                         select link.DeviceId).ToListAsync();

            // An id that is already assigned and also selected counts once.
            var total = alreadyAssigned.Union(_selectedList ?? new List<int>()).Count();
            // For example, assigned {1,2,3} and selected {3,4} give 4, which passes a limit of 4
            // and fails a limit of 3.
            bool result = total <= limit;
            return result;
        }

        /// <summary>
        /// Hands the controller id and the selected device ids to the timezone service, together
        /// with the user and operator region saved before the unit of work completed.
        /// </summary>
        private async Task AssignSelectedTimezonesBackground()
        {
            var deviceAssignInput = new ControllerTimezonesForEditDto
            {
                ControllerId = _controllerId,
                Devices = _selectedList
            };

            await _timezonesAppService.AssignSelectedTimezonesToDeviceBackground(deviceAssignInput, _userId, _operatorRegionId);
        }

        private async Task<bool> UnassignSelectedTimezones(int controllerId)
        {
            // Registering the handler before the fields are set is harmless, since it fires only
            // when the unit of work completes, after this method has filled them. Unlike
            // assigning, no limit is checked and the result is always true.
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                await Task.Factory.StartNew(UnassignSelectedTimezonesBackground);
            };

            _controllerId = controllerId;
            _userId = (int)GetCurrentUser().Id;
            await SetOperatorRegionId(_userId);
            await PrepareSelectedList(DeviceType.Timezone);
            return true;
        }

        /// <summary>
        /// Mirrors the assign background step, sending the same controller id and selection to the
        /// timezone service's unassign call.
        /// </summary>
        private async Task UnassignSelectedTimezonesBackground()
        {
            var deviceAssignInput = new ControllerTimezonesForEditDto
            {
                ControllerId = _controllerId,
                Devices = _selectedList
            };

            await _timezonesAppService.UnassignSelectedTimezonesToDeviceBackground(deviceAssignInput, _userId, _operatorRegionId);
        }

        private async Task<int> SelectAllAssignedTimezones(ListCommonInput input)
        {
            // Passes the 5000-id list builder and the underlying assigned query to
            // SelectAllAssignedHelper.
            return await SelectAllAssignedHelper(input, GetAllAssignedTimezonesQuery, GetAllTimezonesAssignedQuery);
        }

        /// <summary>
        /// Follows the same pattern as the region lists: sort by Sorting or by name ascending, keep
        /// the first 5000 rows and return only their ids.
        /// </summary>
        private async Task<IList<int>> GetAllAssignedTimezonesQuery<T>(T param)
        {
            var input = param as ListCommonInput;

            var queryableTimezones = await GetAllTimezonesAssignedQuery(input);

            var sortableTimezones = queryableTimezones
                .OrderBy(string.IsNullOrEmpty(input.Sorting) ? "name asc" : input.Sorting ?? "name asc");

            var pagedAndFilteredTimezones = sortableTimezones
                .PageBy(new PagedResultRequestDto { MaxResultCount = 5000, SkipCount = 0 });

            var devices = await pagedAndFilteredTimezones.ToListAsync();
            return devices.Select(x => x.Id).ToList();
        }

        private async Task<int> SelectAllUnassignedTimezones(ListCommonInput input)
        {
            var result = await UpdateSelectAll(input, GetAllUnassignedTimezonesQuery, true);

            if (result.SelectedAll)
            {
                // Writes the current unit of work's pending changes before the count query runs
                // against the database.
                await _unitOfWorkManager.Current.SaveChangesAsync();

                // Only the controller id is passed, so the name filter is dropped, while the
                // instance's selected and deselected lists still apply inside the query. The total
                // minus result.Count is returned, for example 25 and 5 give 20.
                var queryableTimezones = await GetAllTimezonesUnassignedQuery(new ListCommonInput { Id = input.Id });

                result.Count = queryableTimezones.Count() - result.Count;
            }

            return result.Count;
        }

        /// <summary>
        /// Serves as the id source for UpdateSelectAll when selecting all unassigned timezones,
        /// capped at the first 5000 after sorting.
        /// </summary>
        private async Task<IList<int>> GetAllUnassignedTimezonesQuery<T>(T param)
        {
            var input = param as ListCommonInput;

            var queryableTimezones = await GetAllTimezonesUnassignedQuery(input);

            var sortableTimezones = queryableTimezones
                .OrderBy(string.IsNullOrEmpty(input.Sorting) ? "name asc" : input.Sorting ?? "name asc");

            var pagedAndFilteredTimezones = sortableTimezones
                .PageBy(new PagedResultRequestDto { MaxResultCount = 5000, SkipCount = 0 });

            var devices = await pagedAndFilteredTimezones.ToListAsync();
            return devices.Select(x => x.Id).ToList();
        }

        #endregion Timezones
    }
}
