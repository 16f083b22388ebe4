/*
 * Adds controller enrolment, teardown of a user's controller mappings, and overrides of the shared
 * assign/unassign list plumbing for regions, timezones, holidays and credential groups. Activation
 * turns a pending device into an active controller, rewrites its stored enrolment config, adds
 * credential-group and region mappings, creates defaults and raises events. The list overrides
 * switch on DeviceType and hand off to per-type helpers. Assign and Unassign set the
 * _assignSelectedItems flag, and GetSelectedItemsQuery later reads it to choose between unassigned
 * and assigned queries in select-all mode. Instance fields such as _userId, _tenantId, _configUid,
 * _controllerId and _semaphoreSlim carry state between these calls, so the order in which they are
 * set matters.
 */
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.Linq.Extensions;
using Abp.UI;
using Castle.Core.Logging;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan;
using quadavan.Authorization;
using quadavan.Authorization.Roles;
using quadavan.Entities;
using quadavan.Entities.Common;
using quadavan.Entities.Dtos;
using quadavan.EntityFrameworkCore;
using quadavan.Services;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public partial class WmsControllersAppService : WmsDevicesAppService, IWmsControllersAppService
    {
        /// <summary>
        /// Tears down every controller mapped to the current _userId, which must already be set.
        /// For each one it deletes its devices, notifies the panel comms service of a socket change
        /// and clears cached device info. Controller ids are collected in batches of ten for
        /// ClearInProgessList.
        /// </summary>
        private async Task DeleteControllerReferences()
        {
            // A context of its own is created here, so the raw SQL delete and both
            // SaveChangesAsync calls run on it, and it is disposed when the block ends.
            using (var _db = quadavanServiceDbContext.CreateDbContext())
            {
                // Controller ids are the ItemId values of WmsController maps whose PrimaryId is
                // the user.
                var controllerIds = await _db.CustomMaps.Where(x => x.MapType == MappingType.WmsController && x.PrimaryId == _userId).Select(x => x.ItemId).ToListAsync();
                List<int> mapList = new List<int>();
                foreach (int controllerId in controllerIds)
                {
                    await DeleteControllerDevicesAsync(_db, controllerId);
                    {
                        // _configUid is a shared field, overwritten on each pass; the uid is built
                        // from DeviceType.Controller, a zero second argument and the controller
                        // id.
                        _configUid = UidHelper.BuildDeviceUid(DeviceType.Controller, 0, controllerId);
                        await PanelCommsServiceClient.SendControlActionAsync(ControlCommand.NotifyControllerSocketChange, _configUid, null);
                    }
                    {
                        var uid = UidHelper.BuildDeviceUid(DeviceType.Controller, 0, controllerId);
                        CachedManager.Instance.ClearDeviceInfo(uid);
                    }
                    mapList.Add(controllerId);
                    // With 23 controllers, the batch is cleared and saved after the 10th and the
                    // 20th id, and mapList is emptied each time.
                    if (mapList.Count == 10)
                    {
                        await ClearInProgessList(_db, mapList);
                        mapList.Clear();
                        await _db.SaveChangesAsync();
                    }
                }
                // The mapping rows are removed in one statement after the loop; EF Core turns the
                // interpolated values into SQL parameters, with the enum sent as its integer
                // value.
                await _db.Database.ExecuteSqlInterpolatedAsync($"delete from UmsCustomMap where PrimaryId = {_userId} and MapType = {(int)MappingType.WmsController}");
                await _db.SaveChangesAsync();
            }
        }

        /// <summary>
        /// The deviceType argument is ignored; the call only forwards to the async licence check.
        /// </summary>
        public async Task CheckWmsPlusControllerLicenseCount(DeviceType deviceType)
        {
            await CheckWmsPlusControllerLicenseCountAsync();
        }

        /// <summary>
        /// Counts only PendingController devices; PendingNacController devices, which activation
        /// also accepts, are not counted.
        /// </summary>
        public async Task<int> GetPendingControllerCount()
        {
            return await _deviceRepository.CountAsync(x => x.Type == DeviceType.PendingController);
        }

        /// <summary>
        /// Only region lists are handled, and any other device type throws NotImplementedException.
        /// The list is initialised and saved, then every existing WmsControllerMap region for
        /// RecordId is marked Checked so that current assignments show as selected.
        /// </summary>
        public async Task InitialiseRegionList(InitListDto initListDto)
        {
            if (DeviceType.Region == initListDto.DeviceType)
            {
                await _listAppService.InitialiseAssignedList(initListDto);
                await _unitOfWorkManager.Current.SaveChangesAsync();
                var selectedList = await _regionMapRepository.GetAll().Where(map => map.MapType == RegionMapType.WmsControllerMap && map.PrimaryId == initListDto.RecordId).Select(map => new ListItem() { Id = map.RegionId, Checked = true }).ToListAsync();
                var selection = new ListSelectionDto() { ListItems = selectedList };
                await _listAppService.UpdateSelection(selection);
                return;
            }

            throw new NotImplementedException();
        }

        /// <summary>
        /// Same pattern for credential groups: only UmsCredentialGroup is handled, and the checked
        /// items come from the ItemId of UmsCredentialGroupMap rows for RecordId.
        /// </summary>
        public async Task InitialiseCredentialGroupList(InitListDto initListDto)
        {
            if (DeviceType.UmsCredentialGroup == initListDto.DeviceType)
            {
                await _listAppService.InitialiseAssignedList(initListDto);
                await _unitOfWorkManager.Current.SaveChangesAsync();
                var selectedList = await _customMapRepository.GetAll().Where(map => map.MapType == MappingType.UmsCredentialGroupMap && map.PrimaryId == initListDto.RecordId).Select(map => new ListItem() { Id = map.ItemId, Checked = true }).ToListAsync();
                var selection = new ListSelectionDto() { ListItems = selectedList };
                await _listAppService.UpdateSelection(selection);
                return;
            }

            throw new NotImplementedException();
        }

        [AbpAuthorize("Pages.Controllers.Create")]
        public async Task ActivateSingleController(EnrolControllerDto enrollControllerDto)
        {
            // The semaphore taken below stays held until the unit of work completes, which
            // serialises concurrent activations; the handler releases it only when its count is
            // zero.
            _unitOfWorkManager.Current.Completed += (sender, args) =>
            {
                if (_semaphoreSlim.CurrentCount == 0)
                {
                    _semaphoreSlim.Release();
                }
            };

            // The user and tenant are stored in fields that the mapping rows and the enrolment
            // event read later.
            _userId = (int)GetCurrentUser().Id;
            _tenantId = AbpSession.TenantId;
            try
            {
                // Without a ControllerId, or when the device is not PendingController or
                // PendingNacController, the method makes no changes.
                if (enrollControllerDto.ControllerId.HasValue)
                {
                    await _semaphoreSlim.WaitAsync();
                    var umsDevice = await _deviceRepository.GetAsync(enrollControllerDto.ControllerId.Value);
                    if (umsDevice != null)
                    {
                        if (umsDevice.Type == DeviceType.PendingController || umsDevice.Type == DeviceType.PendingNacController)
                        {
                            // Duplicate and licence checks run before any field is changed, so a
                            // failure leaves the device as it was.
                            await CheckForDuplicateController(umsDevice.Identity);
                            await CheckWmsPlusControllerLicenseCountAsync();
                            umsDevice.Type = DeviceType.Controller;
                            umsDevice.SiteId = enrollControllerDto.SiteId;
                            // If no region is supplied, the cached system default region is used.
                            umsDevice.RegionId = enrollControllerDto.RegionId ?? CachedManager.Instance.GetSystemDefaultRegionId();
                            umsDevice.Enabled = true;
                            // NAC serial numbers get a model code, chosen by whether
                            // TcUtility.IsTS1067NacSerialNumber matches.
                            if (TcUtility.IsNacSerialNumber(umsDevice.Identity))
                            {
                                umsDevice.Model = TcUtility.IsTS1067NacSerialNumber(umsDevice.Identity) ? (short)20 : (short)18;
                            }

                            var deviceConfig = await _deviceConfigRepository.FirstOrDefaultAsync(x => x.DeviceId == enrollControllerDto.ControllerId.Value);
                            // The stored config is changed only when it exists and is non-empty:
                            // the JSON is read into EnrollmentConfig, EncryptionKey is replaced
                            // with the encrypted supplied key, and the object is written back.
                            if (deviceConfig != null && !string.IsNullOrEmpty(deviceConfig.ConfigData))
                            {
                                var enrollmentConfig = JsonSerializer.Deserialize<EnrollmentConfig>(deviceConfig.ConfigData);
                                enrollmentConfig.EncryptionKey = CryptoPrivate.Encrypt(enrollControllerDto.EncryptionKey);
                                deviceConfig.ConfigData = JsonSerializer.Serialize(enrollmentConfig);
                            }

                            // Up to two credential-group maps may be written: one for
                            // CredentialTypeId when it is positive, and one for the first group
                            // whose Technology equals 16, if there is one.
                            if (enrollControllerDto.CredentialTypeId > 0)
                            {
                                var credentialTypeMap = new CustomMap() { MapType = MappingType.UmsCredentialGroupMap, PrimaryId = enrollControllerDto.ControllerId.Value, ItemId = enrollControllerDto.CredentialTypeId, TenantId = _tenantId };
                                await _customMapRepository.InsertOrUpdateAsync(credentialTypeMap);
                            }

                            var credentialGroup = await _credentialGroupRepository.FirstOrDefaultAsync(x => x.Technology == 16);
                            if (credentialGroup != null)
                            {
                                var credentialGroupMap = new CustomMap() { MapType = MappingType.UmsCredentialGroupMap, PrimaryId = enrollControllerDto.ControllerId.Value, ItemId = credentialGroup.Id, TenantId = _tenantId };
                                await _customMapRepository.InsertOrUpdateAsync(credentialGroupMap);
                            }

                            await _alarmGroupsAppService.CreateDefaultAlarmGroups(enrollControllerDto.ControllerId.Value);
                            await CreateDefaultConfigurations(umsDevice);
                            // The operator's regions decide which internally generated region the
                            // enrolment event is raised against.
                            var regionIds = await GetRegionIdsByOperatorAsync(AbpSession.UserId.Value);
                            var regionId = await _regionsAppService.GetInternalGeneratedRegionAsync(regionIds);
                            await EventServiceClient.RaiseOperatorEventAsync(EventCode.ControllerEnrolled, _userId, umsDevice.Name + " " + L("SuccessfullyEnrolled"), regionId);
                            await EventServiceClient.UpdateStatusAsync(umsDevice.DeviceUid, new List<int>() { 135 });

                            // The enrolled controller is unchecked in the list selection.
                            var selection = new ListSelectionDto() { ListItems = new List<ListItem>() { new ListItem() { Checked = false, Id = enrollControllerDto.ControllerId.Value } } };
                            await _listAppService.UpdateSelection(selection);

                            // This WmsControllerMap row links the controller to its assigned
                            // region, and InitialiseRegionList reads it back.
                            var regionMap = new RegionMap() { RegionId = umsDevice.RegionId.Value, MapType = RegionMapType.WmsControllerMap, PrimaryId = enrollControllerDto.ControllerId.Value };
                            await _regionMapRepository.InsertAsync(regionMap);
                        }
                    }
                }
            }
            catch
            {
                // The Completed handler runs only when the unit of work completes, so on an
                // exception the semaphore is released here before rethrowing.
                _semaphoreSlim.Release();
                throw;
            }
        }

        protected override async Task<PagedResultDto<DeviceDto>> GetAssignedList(ListCommonInput input)
        {
            // Holiday lists return an empty page at once.
            if (input.DeviceType == DeviceType.WmsHoliday)
            {
                return await Task.FromResult(new PagedResultDto<DeviceDto>());
            }

            // UmsCredentialGroup and any unhandled type keep this empty queryable.
            var assignedQuery = Enumerable.Empty<DeviceDto>().AsQueryable();
            switch (input.DeviceType)
            {
                case DeviceType.Region:
                    assignedQuery = await GetAllRegionsAssignedQuery(input);
                    break;

                case DeviceType.WmsTimezone:
                    assignedQuery = await GetAllTimezonesAssignedQuery(input);
                    break;

                case DeviceType.UmsCredentialGroup:
                    break;
            }

            // Calling through base is non-virtual, so it skips this class's ProcessResponseAsync
            // override.
            return await base.ProcessResponseAsync(input, assignedQuery);
        }

        /// <summary>
        /// In select-all mode, the selected ids are built from the controller's assigned or
        /// unassigned query, depending on _assignSelectedItems, using _controllerId with
        /// OnlySelected. The .Result calls block on the async query builders. Outside select-all
        /// mode, regions use the one-argument overload with the region repository.
        /// </summary>
        protected override IQueryable<int> GetSelectedItemsQuery(IRepository<Device> repo, DeviceType checkDeviceType)
        {
            if (_allSelected)
            {
                var input = new ListCommonInput() { Id = _controllerId, OnlySelected = true };
                if (checkDeviceType == DeviceType.Region)
                {
                    // Get all the selected item ids, unassigned from model
                    return _assignSelectedItems ?
                        GetAllRegionsUnassignedQuery(input).Result.Select(x => x.Id) :
                        GetAllRegionsAssignedQuery(input).Result.Select(x => x.Id);
                }

                if (checkDeviceType == DeviceType.WmsTimezone)
                {
                    // Get all the selected item ids, unassigned from model
                    return _assignSelectedItems ?
                        GetAllTimezonesUnassignedQuery(input).Result.Select(x => x.Id) :
                        GetAllTimezonesAssignedQuery(input).Result.Select(x => x.Id);
                }

                if (checkDeviceType == DeviceType.WmsHoliday)
                {
                    // Get all the selected item ids, unassigned from model
                    return _assignSelectedItems ?
                        GetAllHolidaysUnassignedQuery(input).Result.Select(x => x.Id) :
                        GetAllHolidaysAssignedQuery(input).Result.Select(x => x.Id);
                }

                return base.GetSelectedItemsQuery(repo);
            }

            if (checkDeviceType == DeviceType.Region)
            {
                return GetSelectedItemsQuery(_regionRepository);
            }

            return base.GetSelectedItemsQuery(repo);
        }

        /// <summary>
        /// Matches Controller devices whose SiteId differs from input.Id.
        /// </summary>
        private IQueryable<quadavan.Entities.Device> GetAllControllersUnassignedQuery(ListCommonInput input)
        {
            return _deviceRepository.GetAll().Where(dev => dev.Type == DeviceType.Controller && dev.SiteId != input.Id);
        }

        /// <summary>
        /// Setting _assignSelectedItems true makes any later select-all GetSelectedItemsQuery draw
        /// from the unassigned queries. Unhandled device types return false.
        /// </summary>
        protected override async Task<bool> AssignSelectedItems(int controllerId, DeviceType deviceType)
        {
            var result = false;
            _assignSelectedItems = true;
            switch (deviceType)
            {
                case DeviceType.Region:
                    result = await AssignSelectedRegions(controllerId);
                    break;

                case DeviceType.WmsHoliday:
                    result = await AssignSelectedHolidays(controllerId);
                    break;

                case DeviceType.WmsTimezone:
                    result = await AssignSelectedTimezones(controllerId);
                    break;

                case DeviceType.UmsCredentialGroup:
                    result = await AssignSelectedCredGroups(controllerId);
                    break;
            }

            return result;
        }

        /// <summary>
        /// The mirror of AssignSelectedItems: the flag is cleared, so select-all draws from the
        /// assigned queries. Unhandled types return false.
        /// </summary>
        protected override async Task<bool> UnassignSelectedItems(int controllerId, DeviceType deviceType)
        {
            var result = false;
            _assignSelectedItems = false;
            switch (deviceType)
            {
                case DeviceType.Region:
                    result = await UnassignSelectedRegions(controllerId);
                    break;

                case DeviceType.WmsHoliday:
                    result = await UnassignSelectedHolidays(controllerId);
                    break;

                case DeviceType.WmsTimezone:
                    result = await UnassignSelectedTimezones(controllerId);
                    break;

                case DeviceType.UmsCredentialGroup:
                    result = await UnassignSelectedCredGroups(controllerId);
                    break;
            }

            return result;
        }

        /// <summary>
        /// Returns the count reported by the per-type helper, or 0 for types not listed.
        /// </summary>
        protected override async Task<int> SelectAllAssigned(ListCommonInput input)
        {
            int result = 0;
            switch (input.DeviceType)
            {
                case DeviceType.Region:
                    result = await SelectAllAssignedRegions(input);
                    break;

                case DeviceType.WmsHoliday:
                    result = await SelectAllAssignedHolidays(input);
                    break;

                case DeviceType.WmsTimezone:
                    result = await SelectAllAssignedTimezones(input);
                    break;

                case DeviceType.UmsCredentialGroup:
                    result = await SelectAllAssignedCredGroups(input);
                    break;
            }

            return result;
        }

        /// <summary>
        /// Returns the count reported by the per-type helper, or 0 for types not listed.
        /// </summary>
        protected override async Task<int> SelectAllUnassigned(ListCommonInput input)
        {
            int result = 0;
            switch (input.DeviceType)
            {
                case DeviceType.Region:
                    result = await SelectAllUnassignedRegions(input);
                    break;

                case DeviceType.WmsHoliday:
                    result = await SelectAllUnassignedHolidays(input);
                    break;

                case DeviceType.WmsTimezone:
                    result = await SelectAllUnassignedTimezones(input);
                    break;

                case DeviceType.UmsCredentialGroup:
                    result = await SelectAllUnassignedCredGroups(input);
                    break;
            }

            return result;
        }

        /// <summary>
        /// Holidays and credential groups are sorted with a dynamic LINQ string, "Name asc" by
        /// default, paged with PageBy, and counted over the unpaged query. For example, an empty
        /// Sorting with SkipCount 20 and MaxResultCount 10 gives rows 21 to 30 by name, with the
        /// total covering every filtered row. The queries run synchronously and are wrapped in a
        /// completed task.
        /// </summary>
        protected override async Task<PagedResultDto<TDto>> ProcessResponseAsync<TDto>(ListCommonInput input, IQueryable<TDto> filteredDevices)
        {
            if (input.DeviceType == DeviceType.WmsHoliday || input.DeviceType == DeviceType.UmsCredentialGroup)
            {
                var sortString = string.IsNullOrEmpty(input.Sorting) ? "Name asc" : input.Sorting;
                var unpagedData = filteredDevices.OrderBy(sortString).PageBy(input);
                var dataList = unpagedData.ToList();
                var count = filteredDevices.Count();
                return await Task.FromResult(new PagedResultDto<TDto>(count, dataList));
            }

            return await base.ProcessResponseAsync(input, filteredDevices);
        }

        /// <summary>
        /// Hidden from the API explorer; no conversion takes place, and only a MigrationDto built
        /// from deviceId is returned.
        /// </summary>
        [ApiExplorerSettings(IgnoreApi = true)]
        public override Task<MigrationDto> Convert4DC2NAC(int deviceId, ConvertDeviceType targetType)
        {
            return Task.FromResult(new MigrationDto(deviceId));
        }

        /// <summary>
        /// Hidden from the API explorer; it returns a MigrationDto for deviceId and does nothing
        /// with step.
        /// </summary>
        [ApiExplorerSettings(IgnoreApi = true)]
        public override Task<MigrationDto> ConvertCh2Discovery(int deviceId, ConvertDeviceStep step)
        {
            return Task.FromResult(new MigrationDto(deviceId));
        }
    }
}
