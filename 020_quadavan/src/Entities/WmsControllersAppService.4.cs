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
        private static SemaphoreSlim _semaphoreSlim = new SemaphoreSlim(1, 1);

        #region Regions

        private async Task<IList<int>> GetAllAssignedRegionsQuery<T>(T param)
        {
            // If param is not a ListCommonInput, input is null and reading input.Sorting throws
            // NullReferenceException.
            var input = param as ListCommonInput;

            var queryableRegions = await GetAllRegionsAssignedQuery(input);

            // Sorting is a System.Linq.Dynamic.Core expression string. A null or empty value sorts
            // by name ascending.
            var sortableRegions = queryableRegions
                .OrderBy(string.IsNullOrEmpty(input.Sorting) ? "name asc" : input.Sorting ?? "name asc");


            // Only the first 5000 rows in sort order are taken, so a larger set is truncated.
            var pagedAndFilteredRegions = sortableRegions
                .PageBy(new PagedResultRequestDto { MaxResultCount = 5000, SkipCount = 0 });

            var regions = await pagedAndFilteredRegions.ToListAsync();
            var resultList = regions.Select(x => x.Id).ToList();
            return resultList;
        }

        public async Task<int> SelectAllUnassignedRegions(ListCommonInput input)
        {
            var result = await UpdateSelectAll(input, GetAllUnassignedRegionsQuery, true);

            if (result.SelectedAll)
            {
                var queryableRegions = await GetAllRegionsUnassignedQuery(new ListCommonInput { Id = input.Id });

                // When everything is selected, the reported count is the full unassigned total for
                // the controller, less result.Count. Only Id is copied, so the caller's filter is
                // ignored here. Example: 120 unassigned and result.Count 5 gives 115.
                result.Count = await queryableRegions.CountAsync() - result.Count;
            }

            return result.Count;
        }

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
        /// Assigned timezones are filtered by the timezone permission prefix. Unassigned ones are
        /// filtered by device type.
        /// </summary>
        private async Task<IQueryable<DeviceDto>> GetAllTimezonesAssignedQuery(ListCommonInput input)
        {
            return await GetAllAssignedQuery(input, Core.Shared.PermissionChecker.TimezonePermissionPrefix);
        }

        private async Task<IQueryable<UmsDeviceConfigCommon>> GetAllTimezonesUnassignedQuery(ListCommonInput input)
        {
            return await GetAllUnassignedQuery(input, DeviceType.WmsTimezone);
        }

        private async Task<bool> AssignSelectedTimezones(int controllerId)
        {
            var mainDevice = await _operationalDeviceRepository.GetAsync(controllerId);

            // Encrypted and IO controllers take the path without the UmsLd foreign key. The device
            // command and the licence check are skipped for them.
            if (mainDevice.IsUmsLdControllerEncrypted || mainDevice.UmsLdControllerType == UmsLdControllerType.IO)
            {
                return await AssignSelectedDevicesWithoutUmsLdForeignKey(controllerId);
            }

            // && short-circuits, so no command reaches the device when the licence check fails.
            // The check counts WmsController entries against a limit of 4.
            return await CheckForLimit(DeviceType.WmsController, 4) && await _commandAppService.SendTimezonesToTheDeviceCommandMultiple(controllerId, _selectedList);
        }

        private async Task<bool> CheckForLimit(DeviceType deviceType, int limit)
        {
            // Reads the _controllerId field, not the controllerId passed to
            // AssignSelectedTimezones, so callers must set both to the same controller first.
            var values = await _controllerDeviceRepository.GetAllListAsync(x => x.ControllerId == _controllerId);

            var alreadyAssignedTimezones = new List<int>();
            foreach (var item in values)
            {
                alreadyAssignedTimezones.Add(item.DeviceId);
            }

            var timezoneIdList = new List<int>();
            foreach (var item in _selectedList)
            {
                // One lookup query per selected id. Ids that are not WmsTimezone icon lookups are
                // dropped. An id that is already assigned and also selected appears twice in the
                // request.
                var timezones = _lookupRepository.GetAllList(x => x.DeviceType == DeviceType.WmsTimezone && x.Type == LookupType.Icon && x.Id == item);
                timezoneIdList.AddRange(timezones.Select(x => x.Id));
            }
            alreadyAssignedTimezones.AddRange(timezoneIdList);

            var request = new GetLoginInfoRequest
            {
                Devices = alreadyAssignedTimezones
            };

            var response = await _reportAppService.GetTimezoneNacLoginsQuery(request);

            var nacDevices = response.Devices;

            var total = nacDevices.Count(x => x.DeviceType == deviceType);
            // The limit is inclusive: 4 matching entries with limit 4 passes, and 5 fails.
            bool result = total <= limit;
            return result;
        }

        /// <summary>
        /// No licence check runs on this path. It relies on _controllerId, _selectedList, _userId
        /// and _operatorRegionId being set beforehand.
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
            var mainDevice = await _operationalDeviceRepository.GetAsync(controllerId);

            if (mainDevice.IsUmsLdControllerEncrypted || mainDevice.UmsLdControllerType == UmsLdControllerType.IO)
            {
                return await UnassignSelectedDevicesWithoutUmsLdForeignKey(controllerId);
            }

            return await _commandAppService.DeleteTimezonesFromTheDeviceCommandMultiple(controllerId, _selectedList);
        }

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
            return await SelectAllAssignedHelper(input, GetAllAssignedTimezonesQuery, GetAllTimezonesAssignedQuery);
        }

        private async Task<IList<int>> GetAllAssignedTimezonesQuery<T>(T param)
        {
            var input = param as ListCommonInput;

            var queryableTimezones = await GetAllTimezonesAssignedQuery(input);

            var sortableTimezones = queryableTimezones
                .OrderBy(string.IsNullOrEmpty(input.Sorting) ? "name asc" : input.Sorting ?? "name asc");

            var pagedAndFilteredTimezones = sortableTimezones
                .PageBy(new PagedResultRequestDto { MaxResultCount = 5000, SkipCount = 0 });

            var devices = await pagedAndFilteredTimezones.ToListAsync();
            var resultList = devices.Select(x => x.Id).ToList();
            return resultList;
        }

        private async Task<int> SelectAllUnassignedTimezones(ListCommonInput input)
        {
            var result = await UpdateSelectAll(input, GetAllUnassignedTimezonesQuery, true);

            if (result.SelectedAll)
            {
                // Saves the unit of work's pending changes so the count query below runs against
                // the database after they are written.
                await _unitOfWorkManager.Current.SaveChangesAsync();

                var queryableTimezones = await GetAllTimezonesUnassignedQuery(new ListCommonInput { Id = input.Id });

                result.Count = queryableTimezones.Count() - result.Count;
            }

            return result.Count;
        }

        private async Task<IList<int>> GetAllUnassignedTimezonesQuery<T>(T param)
        {
            var input = param as ListCommonInput;

            var queryableTimezones = await GetAllTimezonesUnassignedQuery(input);

            var sortableTimezones = queryableTimezones
                .OrderBy(string.IsNullOrEmpty(input.Sorting) ? "name asc" : input.Sorting ?? "name asc");

            var pagedAndFilteredTimezones = sortableTimezones
                .PageBy(new PagedResultRequestDto { MaxResultCount = 5000, SkipCount = 0 });

            var devices = await pagedAndFilteredTimezones.ToListAsync();
            var resultList = devices.Select(x => x.Id).ToList();
            return resultList;
        }

        #endregion Timezones
    }
}
