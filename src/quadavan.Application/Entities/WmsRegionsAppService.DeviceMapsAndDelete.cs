/*
 * Keeps the region-to-device mapping rows and each device's single RegionId consistent, and
 * handles region update and deletion. A device mapped to one region points straight at it. A
 * device mapped to several regions points at an internal region whose Name holds the JSON list of
 * those region ids, and a device with no mapping left falls back to the system default region. The
 * repository-based methods work inside the ambient unit of work. The Background variants take an
 * explicit quadavanDbContext and call SaveChangesAsync themselves. Delete checks every kind of
 * dependency through GetRegionInUseType, then clears device regions in a separate transaction and
 * removes the region.
 */
using quadavan.Auditing;
using quadavan.Authorization;
using quadavan.Dto;
using quadavan.Entities.Dtos;
using quadavan.EntityFrameworkCore;
using quadavan.Services;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Shared;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.Extensions;
using Abp.UI;
using Abp.Runtime.Session;
using Abp.Domain.Uow;
using Microsoft.EntityFrameworkCore;
using System.Linq.Dynamic.Core;
using System.Text.Json;
using Abp.UI.Inputs;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Converters;
using System.Transactions;

namespace quadavan.Entities
{
    public partial class WmsRegionsAppService : quadavanOperationListAppServiceBase<DeviceDto>, IWmsRegionsAppService
    {
        /// <summary>
        /// PrimaryId holds a device id on Device-type map rows, so this returns the devices mapped
        /// to the region.
        /// </summary>
        private async Task<List<int>> GetAssignedDeviceIds(int regionId)
        {
            return await _regionMapRepository.GetAll().Where(sub => sub.MapType == RegionMapType.Device && sub.RegionId == regionId).Select(sub => sub.PrimaryId).ToListAsync();
        }

        /// <summary>
        /// On Region-type map rows PrimaryId holds another region's id, so this returns region ids,
        /// not devices.
        /// </summary>
        private async Task<List<int>> GetAssignedRegionIds(int regionId)
        {
            return await _regionMapRepository.GetAll().Where(sub => sub.MapType == RegionMapType.Region && sub.RegionId == regionId).Select(sub => sub.PrimaryId).ToListAsync();
        }

        /// <summary>
        /// Diffs the requested device list against the current Device mappings of the region. For
        /// example, existing [1,2] and requested [2,3] adds 3 and removes 1. Permissions are
        /// refreshed at most once, and only if something was added or removed.
        /// </summary>
        private async Task SyncDevicesToRegion(SyncDevicesRegionDto input)
        {
            bool reloadUserSPermission = false;
            // Loaded once before any additions, so devices added in the loop below are not in this
            // list.
            var existDevices = await _regionMapRepository.GetAll().Where(regionMap =>
                regionMap.MapType == RegionMapType.Device && regionMap.RegionId == input.RegionId).Select(regionMap => regionMap.PrimaryId).ToListAsync();

            if (input.DeviceIds != null)
            {
                foreach (var device in input.DeviceIds)
                {
                    if (!existDevices.Contains(device))
                    {
                        await AddDeviceToRegionAsync(input.RegionId, device);
                        reloadUserSPermission = true;
                    }
                }
            }

            // Leaves only the mapped devices that were not requested. When DeviceIds is null the
            // predicate is false for every entry, so every existing device of the region is
            // removed.
            existDevices.RemoveAll(x => input.DeviceIds != null && input.DeviceIds.Contains(x));

            foreach (var remove in existDevices)
            {
                await RemoveDeviceFromRegionAsync(input.RegionId, remove);
                reloadUserSPermission = true;
            }
            // A single refresh after the whole sync, rather than one per added or removed device.
            if(reloadUserSPermission)
            {
                _servicePermissionManager.RefreshUserPermission();
            }
        }

        /// <summary>
        /// A device id with no device row is skipped and gets no map row. If the device is already
        /// mapped to this region, no row is added, but its cache is still cleared.
        /// </summary>
        private async Task AddDeviceToRegionAsync(int regionId, int deviceId)
        {
            var umsDevice = await _deviceRepository.FirstOrDefaultAsync(deviceId);

            if (umsDevice != null)
            {
                // These are all regions the device is already mapped to; they decide whether the
                // device can point straight at the new region.
                var deviceRegions = await _regionMapRepository.GetAll().Where(regionMap =>
                regionMap.MapType == RegionMapType.Device && regionMap.PrimaryId == deviceId).Select(regionMap => regionMap.RegionId).ToListAsync();
                if (!deviceRegions.Contains(regionId))
                {
                    // Example: the device is mapped to [4] and region 7 is added, so [4,7] goes to
                    // GetInternalGeneratedRegionAsync and the device's RegionId becomes the region
                    // it returns.
                    if (deviceRegions.Count > 0)
                    {
                        deviceRegions.Add(regionId);
                        umsDevice.RegionId = await GetInternalGeneratedRegionAsync(deviceRegions);
                    }
                    else
                    {
                        umsDevice.RegionId = regionId;
                    }
                    await _regionMapRepository.InsertAsync(new RegionMap()
                    {
                        RegionId = regionId,
                        MapType = RegionMapType.Device,
                        PrimaryId = deviceId
                    });
                }
                await EventServiceClient.ClearDeviceCacheAsync(umsDevice.DeviceUid);
            }
        }

        /// <summary>
        /// Undoes one device mapping while keeping the device's RegionId valid. When the device's
        /// RegionId is a regular region other than this one, or the device is missing or has no
        /// RegionId, only the map row is deleted.
        /// </summary>
        private async Task RemoveDeviceFromRegionAsync(int regionId, int deviceId)
        {
            var defaultRegionId = CachedManager.Instance.GetSystemDefaultRegionId();
            var removeDeviceFromRegionMap = true;
            if (await _deviceRepository.FirstOrDefaultAsync(deviceId) is var umsDevice && umsDevice != null && umsDevice.RegionId != null)
            {
                // The device points straight at this region: it moves to the default region, and
                // its map row is retargeted to the default region instead of being deleted, so the
                // device stays mapped somewhere.
                if (umsDevice.RegionId == regionId)
                {
                    if (regionId != defaultRegionId)
                    {
                        umsDevice.RegionId = defaultRegionId;
                        var assignedDeviceToRegion = await _regionMapRepository.FirstOrDefaultAsync(x => x.MapType == RegionMapType.Device && x.PrimaryId == deviceId && x.RegionId == regionId);
                        assignedDeviceToRegion.RegionId = defaultRegionId;
                    }
                    // Also applies when the region already is the default: the row is kept, so a
                    // device cannot be unmapped from the default region this way.
                    removeDeviceFromRegionMap = false;
                }
                else
                {
                    var umsRegion = await _regionRepository.FirstOrDefaultAsync((int)umsDevice.RegionId);
                    // Only internal combined regions carry an id list in Name; "FullAccessRegion"
                    // is internal too but is excluded from parsing.
                    if (umsRegion != null && umsRegion.Internal && umsRegion.Name != "FullAccessRegion")
                    {
                        try
                        {
                            // Example: Name "[3,5]" and regionId 5 leaves [3], so the device
                            // points straight at region 3. A Name that is not a JSON int list
                            // raises JsonException, which is rethrown as a user-facing error.
                            var umsRegionIds = JsonSerializer.Deserialize<List<int>>(umsRegion.Name);
                            umsRegionIds.RemoveAll(x => x == regionId);
                            if (umsRegionIds.Count == 0)
                            {
                                umsDevice.RegionId = defaultRegionId;
                                var assignedDeviceToRegion = await _regionMapRepository.FirstOrDefaultAsync(x => x.MapType == RegionMapType.Device && x.PrimaryId == deviceId && x.RegionId == regionId);
                                assignedDeviceToRegion.RegionId = defaultRegionId;
                                removeDeviceFromRegionMap = false;
                            }
                            else if (umsRegionIds.Count > 1)
                            {
                                umsDevice.RegionId = await GetInternalGeneratedRegionAsync(umsRegionIds);
                            }
                            else if (umsRegionIds.Count == 1)
                            {
                                umsDevice.RegionId = umsRegionIds[0];
                            }
                            // The device itself is excluded because its RegionId was just changed
                            // in memory; if no other device still uses the old combined region,
                            // that region is deleted.
                            if (await _deviceRepository.FirstOrDefaultAsync(x => x.RegionId == umsRegion.Id && x.Id != umsDevice.Id) == null)
                            {
                                await _regionRepository.DeleteAsync(umsRegion.Id);
                            }
                        }
                        catch (JsonException jsonEx)
                        {
                            throw new UserFriendlyException((int)StatusCode.Error, jsonEx.Message);
                        }
                    }
                }
                // Runs whenever a device with a RegionId was found, whether or not anything
                // changed.
                await EventServiceClient.ClearDeviceCacheAsync(umsDevice.DeviceUid);
            }
            if (removeDeviceFromRegionMap)
            {
                await _regionMapRepository.DeleteAsync(x => x.MapType == RegionMapType.Device && x.PrimaryId == deviceId && x.RegionId == regionId);
            }
        }

        /// <summary>
        /// Background form of AddDeviceToRegionAsync for an explicit DbContext that can also write
        /// other map types. The device must exist in Devices whatever the map type. Only
        /// Device-type maps change the device's RegionId.
        /// </summary>
        private async Task AddDeviceToRegionBackground(int regionId, int deviceId, quadavanDbContext db, RegionMapType regionMapType = RegionMapType.Device)
        {
            var umsDevice = await db.Devices.FirstOrDefaultAsync(dev => dev.Id == deviceId);
            if (umsDevice != null)
            {
                // The duplicate check and the list of regions are limited to rows of the requested
                // map type.
                var deviceRegions = await db.RegionMaps.Where(regionMap => regionMap.MapType == regionMapType && regionMap.PrimaryId == deviceId).Select(regionMap => regionMap.RegionId).ToListAsync();
                if (!deviceRegions.Contains(regionId))
                {
                    if (regionMapType == RegionMapType.Device)
                    {
                        if (deviceRegions.Count > 0)
                        {
                            deviceRegions.Add(regionId);
                            umsDevice.RegionId = await GetInternalGeneratedRegionBackground(deviceRegions, db);
                        }
                        else
                        {
                            umsDevice.RegionId = regionId;
                        }
                    }
                    await db.RegionMaps.AddAsync(new RegionMap()
                    {
                        RegionId = regionId,
                        MapType = regionMapType,
                        PrimaryId = deviceId
                    });
                    // Saving and clearing the cache happen only when a new row was added; an
                    // existing mapping leaves the context untouched.
                    await db.SaveChangesAsync();
                    await EventServiceClient.ClearDeviceCacheAsync(umsDevice.DeviceUid);
                }
            }
        }

        /// <summary>
        /// Background form of RemoveDeviceFromRegionAsync. For Device maps it follows the same
        /// cases, but the rows are removed only inside the device branch, so a missing device or a
        /// null RegionId leaves its rows in place. Other map types just have their matching rows
        /// deleted.
        /// </summary>
        private async Task RemoveDeviceFromRegionBackground(int regionId, int deviceId, quadavanDbContext db, RegionMapType regionMapType = RegionMapType.Device)
        {
            var defaultRegionId = CachedManager.Instance.GetSystemDefaultRegionId();
            var removeDeviceFromRegionMap = true;
            if (regionMapType == RegionMapType.Device)
            {
                if (await db.Devices.FirstOrDefaultAsync(dev => dev.Id == deviceId) is var umsDevice && umsDevice != null && umsDevice.RegionId != null)
                {
                    if (umsDevice.RegionId == regionId)
                    {
                        if (regionId != defaultRegionId)
                        {
                            umsDevice.RegionId = defaultRegionId;
                            // Every matching row is retargeted, not just the first; the tracked
                            // changes are written by the SaveChangesAsync further down.
                            foreach (var assignedDeviceToRegion in db.RegionMaps.Where(x => x.MapType == regionMapType && x.PrimaryId == deviceId && x.RegionId == regionId))
                            {
                                assignedDeviceToRegion.RegionId = defaultRegionId;
                            }
                        }
                        removeDeviceFromRegionMap = false;
                    }
                    else
                    {
                        var umsRegion = await db.Regions.FirstOrDefaultAsync(reg => reg.Id == umsDevice.RegionId);
                        if (umsRegion != null && umsRegion.Internal && umsRegion.Name != "FullAccessRegion")
                        {
                            try
                            {
                                // Same parsing as the repository version: an empty remainder means
                                // the default region, one id means that region, and more ids mean
                                // a newly generated combined region.
                                var umsRegionIds = JsonSerializer.Deserialize<List<int>>(umsRegion.Name);
                                umsRegionIds.RemoveAll(x => x == regionId);
                                if (umsRegionIds.Count == 0)
                                {
                                    umsDevice.RegionId = defaultRegionId;
                                    foreach (var assignedDeviceToRegion in db.RegionMaps.Where(x => x.MapType == regionMapType && x.PrimaryId == deviceId && x.RegionId == regionId))
                                    {
                                        assignedDeviceToRegion.RegionId = defaultRegionId;
                                    }
                                    removeDeviceFromRegionMap = false;
                                }
                                else if (umsRegionIds.Count > 1)
                                {
                                    umsDevice.RegionId = await GetInternalGeneratedRegionBackground(umsRegionIds, db);
                                }
                                else if (umsRegionIds.Count == 1)
                                {
                                    umsDevice.RegionId = umsRegionIds[0];
                                }
                                if (await db.Devices.FirstOrDefaultAsync(x => x.RegionId == umsRegion.Id && x.Id != umsDevice.Id) == null)
                                {
                                    // The orphaned combined region is saved away at once; the
                                    // device and map changes follow in the later save.
                                    db.Regions.Remove(umsRegion);
                                    await db.SaveChangesAsync();
                                }
                            }
                            catch (JsonException jsonEx)
                            {
                                throw new UserFriendlyException((int)StatusCode.Error, jsonEx.Message);
                            }
                        }
                    }

                    if (removeDeviceFromRegionMap)
                    {
                        db.RegionMaps.RemoveRange(db.RegionMaps.Where(x => x.MapType == regionMapType && x.PrimaryId == deviceId && x.RegionId == regionId));
                    }
                    await db.SaveChangesAsync();
                    await EventServiceClient.ClearDeviceCacheAsync(umsDevice.DeviceUid);
                }
            }
            else
            {
                // Non-device map types carry no RegionId on the device, so the rows are simply
                // deleted and saved.
                db.RegionMaps.RemoveRange(db.RegionMaps.Where(x => x.MapType == regionMapType && x.PrimaryId == deviceId && x.RegionId == regionId));
                await db.SaveChangesAsync();
            }
        }

        /// <summary>
        /// The audit log is sent from the unit of work's Completed event, so it goes out only after
        /// the surrounding unit of work finishes successfully.
        /// </summary>
        [AbpAuthorize("Pages.Administration.Regions.Edit")]
        protected virtual async Task Update(CreateOrEditRegionDto input)
        {
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                await _regionAuditHelper.SendAuditLog();
            };
            var item = await _regionRepository.FirstOrDefaultAsync((int)input.Id);
            if (item != null)
            {
                // Both audit calls run before ObjectMapper.Map, so they compare the input against
                // the stored values; calling them after the map would see no difference.
                _regionAuditHelper.InitRegionAudit(input, item, (int)AbpSession.UserId);
                _regionAuditHelper.AddChangeLog(input, item);
                ObjectMapper.Map(input, item);
            }
        }

        [AbpAuthorize("Pages.Administration.Regions.Delete")]
        public async Task<ApiResponse> Delete(EntityDto input)
        {
            // A missing region returns DataNotExist with the id in the message instead of
            // throwing.
            var itemInDb = await _regionRepository.FirstOrDefaultAsync(input.Id);
            ApiResponse response = new();
            if (itemInDb != null)
            {
                var inUseType = await GetRegionInUseType(input.Id);
                // GetRegionInUseType returns an empty string only when nothing references the
                // region; any other value is the name of the blocking dependency, shown in the
                // localized message.
                if (inUseType != string.Empty)
                {
                    throw new UserFriendlyException((int)StatusCode.UnexpectedCondition, L("CannotDeleteInUseRecordFriendlyMsg", inUseType));
                }
                // This runs in its own RequiresNew transaction and commits on its own, so its
                // changes stay even if the deletion that follows fails.
                await ResetInternalDeviceRegionsAsync(input.Id);
                // The name is captured before the delete so the Deleted event can still report it.
                var itemName = itemInDb.Name;
                await _regionRepository.DeleteAsync(input.Id);
                await RaiseDbActionEventAsync(DeviceType.Region, DbActionType.Deleted, input.Id, itemName);
                response.StatusCode = StatusCode.Success;
            }
            else
            {
                response.StatusCode = StatusCode.DataNotExist;
                response.Message = string.Format("{0} ({1})", L("RecordNotExist"), input.Id);
            }
            return response;
        }

        /// <summary>
        /// Yes/no form of GetRegionInUseType, with the same checks in the same order. A read-only
        /// region counts as in use, and a region id that does not exist counts as not in use.
        /// </summary>
        private async Task<bool> IsRegionInUse(int regionId)
        {
            if (await _regionRepository.FirstOrDefaultAsync(regionId) is var item && item != null)
            {
                if (item.ReadOnly == true)
                {
                    return true;
                }
                // Elevator devices keep a JSON list of action parameters in Identity. Their ElevId
                // parameter is compared with the region id, so an elevator whose ElevId equals
                // this id blocks the region. Deserialization errors are not caught here.
                var elevatorSourceIds = _deviceRepository.GetAll().Where(dev => dev.Type == DeviceType.Elevator).Select(dev => dev.Identity);
                foreach (var sourceId in elevatorSourceIds)
                {
                    if (sourceId != null)
                    {
                        var sourceParams = JsonSerializer.Deserialize<IList<ActionParameter>>(sourceId);
                        if (ControlHelper.ParseParameterNumber(sourceParams, ActionParameterType.ElevId) is var id && id != null)
                        {
                            if (id == regionId)
                            {
                                return true;
                            }
                        }
                    }
                }
                if (await _cardHolderRepository.FirstOrDefaultAsync(x => x.RegionId == regionId) != null)
                {
                    return true;
                }
                // Only these device types block the region through their own RegionId; devices of
                // other types are handled by ResetInternalDeviceRegionsAsync during Delete.
                if (await _deviceRepository.FirstOrDefaultAsync(x => x.RegionId == regionId && (
                  x.Type == DeviceType.Acu || x.Type == DeviceType.AcuOutput || x.Type == DeviceType.AcuInput
                    || x.Type == DeviceType.SamsungDevice111 || x.Type == DeviceType.SamsungDevice112
                    || x.Type == DeviceType.CiscoDevice121 || x.Type == DeviceType.CardReader)) != null)
                {
                    return true;
                }
                if (await _alarmResponseRepository.FirstOrDefaultAsync(x => x.RegionId == regionId) != null)
                {
                    return true;
                }
                // Device, ElementDefaultRole and Region map rows that point at the region block
                // it.
                if (await _regionMapRepository.FirstOrDefaultAsync(x =>
                     x.RegionId == regionId && (x.MapType == RegionMapType.Device || x.MapType == RegionMapType.ElementDefaultRole || x.MapType == RegionMapType.Region)) != null)
                {
                    return true;
                }
                // All SmartTableCctvRegion rows are loaded, and the region id is then searched in
                // memory.
                var cctvMonitorRegionIds = (await _regionMapRepository.GetAll().Where(x =>
                     x.MapType == RegionMapType.SmartTableCctvRegion).ToListAsync()).Select(x => x.RegionId).ToList();
                if (cctvMonitorRegionIds != null && cctvMonitorRegionIds.Contains(regionId))
                {
                    return true;
                }
                if (await _uagRepository.FirstOrDefaultAsync(x => x.RegionId == regionId) != null)
                {
                    return true;
                }
                if (await _mellalioRepository.FirstOrDefaultAsync(x => x.RegionId == regionId) != null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the label of the first dependency found, checked in a fixed order: read-only,
        /// elevator, user, device type, alarm response, map type, smart table, unified access
        /// group, access group. Only the first match is reported even when several apply.
        /// </summary>
        private async Task<string> GetRegionInUseType(int regionId)
        {
            if (await _regionRepository.FirstOrDefaultAsync(regionId) is var item && item != null)
            {
                if (item.ReadOnly == true)
                {
                    return L("Readonly");
                }
                var elevatorSourceIds = _deviceRepository.GetAll().Where(dev => dev.Type == DeviceType.Elevator).Select(dev => dev.Identity);
                foreach (var sourceId in elevatorSourceIds)
                {
                    if (sourceId != null)
                    {
                        var sourceParams = JsonSerializer.Deserialize<IList<ActionParameter>>(sourceId);
                        if (ControlHelper.ParseParameterNumber(sourceParams, ActionParameterType.ElevId) is var id && id != null)
                        {
                            if (id == regionId)
                            {
                                return $"{DeviceType.Elevator}";
                            }
                        }
                    }
                }
                if (await _cardHolderRepository.FirstOrDefaultAsync(x => x.RegionId == regionId) != null)
                {
                    return $"{DeviceType.User}";
                }
                if (await _deviceRepository.FirstOrDefaultAsync(x => x.RegionId == regionId && (
                     x.Type == DeviceType.Acu || x.Type == DeviceType.AcuOutput || x.Type == DeviceType.AcuInput
                    || x.Type == DeviceType.SamsungDevice111 || x.Type == DeviceType.SamsungDevice112
                    || x.Type == DeviceType.CiscoDevice121 || x.Type == DeviceType.CardReader)) is var reader && reader != null)
                {
                    // The label is the type of the device actually found, such as CardReader,
                    // rather than a fixed label.
                    return $"{reader.Type}";
                }
                if (await _alarmResponseRepository.FirstOrDefaultAsync(x => x.RegionId == regionId) != null)
                {
                    return $"{DeviceType.AlarmResponseProcedure}";
                }
                if (await _regionMapRepository.FirstOrDefaultAsync(x =>
                     x.RegionId == regionId && (x.MapType == RegionMapType.Device || x.MapType == RegionMapType.ElementDefaultRole || x.MapType == RegionMapType.Region)) is var map && map != null)
                {
                    // Reports which of the three map types was hit.
                    return $"{map.MapType}";
                }
                var smartTableMonitors = await _regionMapRepository.GetAll().Where(x =>
                     x.MapType == RegionMapType.SmartTableCctvRegion).ToListAsync();
                var cctvMonitorRegionIds = smartTableMonitors.Select(x => x.RegionId).ToList();
                if (cctvMonitorRegionIds != null && cctvMonitorRegionIds.Contains(regionId))
                {
                    return $"{DeviceType.SmartTable}";
                }
                if (await _uagRepository.FirstOrDefaultAsync(x => x.RegionId == regionId) != null)
                {
                    return $"{DeviceType.UnifiedAccessGroup}";
                }
                if (await _mellalioRepository.FirstOrDefaultAsync(x => x.RegionId == regionId) != null)
                {
                    return $"{DeviceType.AccessGroup}";
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Detaches the devices that point at the region before it is deleted. Their RegionId is
        /// set to null, and their Device map rows for this region are removed. The devices are
        /// loaded synchronously; all the changes are written when the inner unit of work completes.
        /// </summary>
        private async Task ResetInternalDeviceRegionsAsync(int regionId)
        {
            using (var uow = _unitOfWorkManager.Begin(new UnitOfWorkOptions { IsTransactional = true, Scope = TransactionScopeOption.RequiresNew }))
            {
                // The Type filter relies on the numeric order of the DeviceType values: types
                // above NotSet, plus Convertor and Dvr, are selected.
                var devices = _deviceRepository.GetAll().Where(x =>
                        x.RegionId == regionId
                            && (x.Type > DeviceType.NotSet || x.Type == DeviceType.Convertor || x.Type == DeviceType.Dvr))
                        .ToList();
                var deviceIds = new List<int>();
                foreach (var device in devices)
                {
                    device.RegionId = null;
                    deviceIds.Add(device.Id);
                }
                // Limited to the devices just reset; Device rows of this region for other devices
                // are left in place. An empty id list deletes nothing.
                await _regionMapRepository.DeleteAsync(x => x.RegionId == regionId && x.MapType == RegionMapType.Device && deviceIds.Contains(x.PrimaryId));
                await uow.CompleteAsync();
            }
        }
    }
}
