/*
 * Device administration service code that lists devices in pages, builds device lists for the
 * control screen, and deletes a device together with the records that hang off it. Listing methods
 * share one pattern: build a query, sort it with a Dynamic LINQ string that falls back to "Type
 * asc", count the whole query and then take one page. Deletion branches on the device type,
 * removes sub-devices, links and related rows, then clears map elements and automations and
 * finally calls DeleteConfigRecord. The _configUid field is shared state written by Delete and
 * ValidateAndDeleteLinking; the value written last is the one in place when DeleteConfigRecord
 * runs.
 */
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.AutoMapper;
using Abp.BackgroundJobs;
using Abp.Domain.Repositories;
using Abp.Linq.Extensions;
using Abp.UI;
using Abp.Web.Models;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Castle.Core.Logging;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.DeviceControls;
using quadavan.DeviceControls.Dtos;
using quadavan.Entities.Dtos;
using quadavan.EntityFrameworkCore;
using quadavan.Notifications;
using quadavan.ServiceCore.Shared;
using quadavan.Services;

namespace quadavan.Entities
{
    public partial class WmsDevicesAppService : quadavanOperationListAppServiceBase<DeviceDto>, IWmsDevicesAppService
    {
        #region Private methods
        /// <summary>
        /// Counts the unpaged query, so the total covers every match and not just the returned
        /// page; Count and ToList run synchronously.
        /// </summary>
        private async Task<PagedResultDto<DeviceDto>> GetDevicesInfo(GetWmsDevicesInput input, bool excludeControllers = false)
        {
            var query = await GetDevicesQuery(input, false, excludeControllers);

            var sorting = string.IsNullOrEmpty(input.Sorting) ? "Type asc" : input.Sorting;

            var pagedAndFilteredDevices = query.OrderBy(sorting).PageBy(input);

            var totalCount = query.Count();

            var devices = pagedAndFilteredDevices.ToList();

            return new PagedResultDto<DeviceDto>(totalCount, devices);
        }
        #endregion
        public virtual async Task<int> SelectAll(GetWmsDevicesInput input)
        {
            // The second argument is true only when the filter holds some non-whitespace text.
            return await UpdateSelectAll(input, !string.IsNullOrWhiteSpace(input.Filter));
        }

        [HttpPost]
        public async Task<PagedResultDto<DeviceControlDto>> GetDevicesForControl(GetWmsDevicesForControlInput input)
        {
            return await GetDevicesForControlHelper(input);
        }
        [HttpPost]
        public async Task<PagedResultDto<DeviceControlDto>> GetFavouritesForControl(GetWmsDevicesForControlInput input)
        {
            // Replaces whatever type filter the caller sent, so this endpoint always lists devices
            // of type Start.
            input.DeviceTypeFilter = DeviceType.Start;
            return await GetDevicesForControlHelper(input);
        }

        /// <summary>
        /// Fills one control row in place: it copies the supported commands from the device control
        /// service and adds a BadgeManagement entry for wireless locks.
        /// </summary>
        private async Task AddSupportCommands(DeviceControlDto deviceControl)
        {
            var supportedCommands = await _deviceControlAppService.GetSupportCommands(new StatusControlRequestDto { DeviceUid = deviceControl.DeviceUid });
            deviceControl.SupportCommands = supportedCommands.SupportCommands;
            if (UidHelper.GetDeviceType(deviceControl.DeviceUid) == DeviceType.WirelessLock)
                deviceControl.SupportCommands.Add(new SupportCommandInfo
                {
                    CommandText = $"{ControlCommand.BadgeManagement}",
                    ControlCommand = ControlCommand.BadgeManagement
                });

            // ExtraInfo holds a JSON CommandAction. After it is parsed into SelectedCommand it is
            // set to null, so the raw JSON is not sent back as well.
            if (deviceControl.ExtraInfo != null)
            {
                deviceControl.SelectedCommand = JsonSerializer.Deserialize<CommandAction>(deviceControl.ExtraInfo);
                deviceControl.ExtraInfo = null;
            }
        }

        [HttpPost]
        public async Task<PagedResultDto<DeviceControlDto>> GetAllDevicesForControlOld(GetWmsDevicesInput input)
        {
            var query = await GetDeviceForControlQuery(input);
            var sorting = string.IsNullOrEmpty(input.Sorting) ? "Type asc" : input.Sorting;
            var pagedAndFilteredDevices = query.OrderBy(sorting).PageBy(input);

            // Count and page are built from the same query, so the total matches the paging.
            var totalCount = await query.CountAsync();
            var output = await pagedAndFilteredDevices.ToListAsync();

            // Calls the device control service once per row, so a page of N rows makes N awaited
            // calls, one after another.
            foreach (var item in output)
            {
                var supportedCommands = await _deviceControlAppService.GetSupportCommands(new StatusControlRequestDto { DeviceUid = item.DeviceUid });
                item.SupportCommands = supportedCommands.SupportCommands;

                if (item.ExtraInfo != null)
                {
                    item.SelectedCommand = JsonSerializer.Deserialize<CommandAction>(item.ExtraInfo);
                    item.ExtraInfo = null;
                }
            }

            return new PagedResultDto<DeviceControlDto>(totalCount, output);
        }

        public async Task Delete(EntityDto input)
        {
            // An unknown id does nothing: no exception, and no related rows are deleted.
            var umsDevice = await _deviceRepository.FirstOrDefaultAsync(input.Id);
            if (null != umsDevice)
            {
                // Default config uid. ValidateAndDeleteLinking may overwrite it for holidays,
                // timezones and schedules.
                _configUid = umsDevice.DeviceUid;
                if (umsDevice.Type == DeviceType.Controller || umsDevice.Type == DeviceType.CcmsController)
                {
                    // Controller cleanup runs as raw SQL on a separate DbContext that is disposed
                    // as soon as the deletes finish.
                    using (var db = quadavanServiceDbContext.CreateDbContext())
                    {
                        await DeleteControllerDevicesAsync(db, umsDevice.Id);
                    }
                }
                else if (umsDevice.Type == DeviceType.Nac)
                {
                    await DeleteSubDeviceAsync(umsDevice, DeviceType.InputReader);
                    await DeleteSubDeviceAsync(umsDevice, DeviceType.OutputWiegand);
                    await DeleteSubDeviceAsync(umsDevice, DeviceType.NacReaderInput);
                    await DeleteSubDeviceAsync(umsDevice, DeviceType.NacRexInput);
                    await DeleteSubDeviceAsync(umsDevice, DeviceType.NacDoorSensor);
                    await DeleteSubDeviceAsync(umsDevice, DeviceType.NacInputModule);
                    await DeleteSubDeviceAsync(umsDevice, DeviceType.NacOutputModule);

                    // The door range depends on whether another door, REX or reader device sits at
                    // Address + 1 under the same parent. If one does, only 4 doors belong to this
                    // NAC; if not, 8. Example: with a start door of 5 and a free next address,
                    // doors 5 to 12 are checked.
                    int startDoorNo = ServiceCoreConsts.NacStartDoorNo((int)umsDevice.Address);
                    int doorCount = 4;
#pragma warning disable CS0618
                    if (await _deviceRepository.FirstOrDefaultAsync(x =>
                        x.ParentId == umsDevice.ParentId &&
                        x.Address == umsDevice.Address + 1 &&
                        (x.Type == DeviceType.DoorRelay ||
                         x.Type == DeviceType.NacRex ||
                         x.Type == DeviceType.NacReader)) == null)
                    {
                        doorCount = 8;
                    }

                    // Each door lift or lift found in the range loses its sub-devices first and is
                    // then deleted itself.
                    for (int doorNo = startDoorNo; doorNo < startDoorNo + doorCount; doorNo++)
                    {
                        var doorLift = await _deviceRepository.FirstOrDefaultAsync(x => (x.Type == DeviceType.NacDoorLift ||
                                 x.Type == DeviceType.NacLift) &&
                                x.ParentId == umsDevice.ParentId &&
                                x.Address == doorNo);
                        if (doorLift != null)
                        {
                            await DeleteNacDoorLiftSubDeviceAsync(doorLift);

                            await _deviceRepository.DeleteAsync(doorLift.Id);
                        }
                    }
                }
                else if (umsDevice.Type == DeviceType.DoorRelay ||
                         umsDevice.Type == DeviceType.NacRex)
                {
                    //Door/REX have same address for 4 sets, it needs clearance for all devices.
                    int startDoorNo = ServiceCoreConsts.NacStartDoorNo((int)umsDevice.Address);
                    int endDoorNo = startDoorNo + 4;

                    await _deviceRepository.DeleteAsync(x =>
                    (x.Type == DeviceType.NacDoorExitButton ||
                     x.Type == DeviceType.NacDoorExitButtonSecondary) &&
                    x.ParentId == umsDevice.ParentId &&
                    x.Address >= startDoorNo && x.Address < endDoorNo);
                }
                else if (umsDevice.Type == DeviceType.NacDoorLift ||
                         umsDevice.Type == DeviceType.NacLift)
                {
                    await DeleteNacDoorLiftSubDeviceAsync(umsDevice);
                }
                else if (umsDevice.Type == DeviceType.Holiday ||
                         umsDevice.Type == DeviceType.Timezone ||
                         umsDevice.Type == DeviceType.Schedule)
                {
                    // May throw before the map, automation and config deletes below it run.
                    await ValidateAndDeleteLinking(umsDevice); 
                }
                else if(umsDevice.Type == DeviceType.Sla)
                {
                    // Removes the read buttons that share this device's parent and address.
                    await _deviceRepository.DeleteAsync(x => x.Type == DeviceType.SlaReadButton &&
                                    x.ParentId == umsDevice.ParentId &&
                                    x.Address == umsDevice.Address);
                }

                // These deletes run for every device type, keyed on the DeviceUid.
                await _mapElementRepository.DeleteAsync(x => x.DeviceUid == umsDevice.DeviceUid);
                await _automationActionRepository.DeleteAsync(x => x.DeviceUid == umsDevice.DeviceUid);
                await _automationTriggerRepository.DeleteAsync(x => x.DeviceUid == umsDevice.DeviceUid);

                await DeleteConfigRecord(input.Id);
            }
        }

        private async Task ValidateAndDeleteLinking(Device umsDevice)
        {
            // A schedule uses its Identity as the config uid and skips the link count check.
            if (umsDevice.Type == DeviceType.Schedule )
            {
                _configUid = umsDevice.Identity;
            }
            else
            {
                var linkedApplicationId = await _tzLinkRepository.GetAll().Where(x => x.DeviceId == umsDevice.Id).ToListAsync();
                // A holiday or timezone must have exactly one link row. Its uid is rebuilt from
                // that link's controller and record number. Zero links or several links throw
                // DeviceIsInUsedByOtherControllers.
                if (linkedApplicationId.Count == 1)
                {
                    _configUid = quadavan.ServiceCore.Shared.UidHelper.BuildDeviceUid(umsDevice.Type, linkedApplicationId[0].ControllerId, linkedApplicationId[0].RecordNo);
                }
                else
                {
                    if (umsDevice.Type != DeviceType.Schedule)
                    {
                        throw new UserFriendlyException((int)ErrorCode.DeviceIsInUsedByOtherControllers, L("DeviceInUsedByOtherControllers"));
                    }
                }
            }

            // Runs only when nothing above threw, and then removes every link row for the device.
            await _tzLinkRepository.DeleteAsync(x => x.DeviceId == umsDevice.Id);
        }

        /// <summary>
        /// Lift sensors are removed for both door lifts and lifts; floor relays and floor inputs
        /// only for lifts.
        /// </summary>
        private async Task DeleteNacDoorLiftSubDeviceAsync(Device umsDevice)
        {
            await DeleteSubDeviceAsync(umsDevice, DeviceType.NacDoorLiftSensor);
            if (umsDevice.Type == DeviceType.NacLift)
            {
                await DeleteSubDeviceAsync(umsDevice, DeviceType.NacFloorRelay);
                await DeleteSubDeviceAsync(umsDevice, DeviceType.NacFloorInput);
            }
        }
        private async Task DeleteSubDeviceAsync(Device umsDevice, DeviceType deviceType)
        {
            var uidPrefix = $"{(int)deviceType}.{umsDevice.ParentId}.{umsDevice.Address}.";
            await _deviceRepository.DeleteAsync(x => x.DeviceUid.StartsWith(uidPrefix));
        }

        /// <summary>
        /// ExecuteSqlInterpolatedAsync turns each interpolated value into a SQL parameter. Nested
        /// strings such as $"1.0.{controllerId}" become one parameter each.
        /// </summary>
        protected async Task DeleteControllerDevicesAsync(quadavanDbContext db, int controllerId)
        {

            //Delete CustomEvents
            await db.Database.ExecuteSqlInterpolatedAsync($"delete from UmsMELLALIO where controllerid={controllerId}");

            //Delete Timezone/Schedule/Holiday linking
            await db.Database.ExecuteSqlInterpolatedAsync($"delete from UmsTzHolidayLink where controllerid={controllerId}");

            //Delete Element on map
            await db.Database.ExecuteSqlInterpolatedAsync($"delete from UmsRegionMap where PrimaryId in (select Id from UmsDevice where ParentId={controllerId}) and MapType = {(int)quadavan.ServiceCore.Shared.MapType.Site}");
            // The first delete removes site map regions of the child devices, this one the
            // controller's own.
            await db.Database.ExecuteSqlInterpolatedAsync($"delete from UmsRegionMap where PrimaryId = {controllerId} and MapType = {(int)quadavan.ServiceCore.Shared.MapType.Site}");
            // Map element and automation deletes find their rows through UmsDevice by ParentId.
            // They must run before the UmsDevice rows are deleted, or the EXISTS check would find
            // nothing.
            await db.Database.ExecuteSqlInterpolatedAsync($"delete from UmsMapElement WHERE EXISTS (SELECT 1 FROM UmsDevice d WHERE d.DeviceUid = UmsMapElement.DeviceUid AND d.ParentId = {controllerId})");

            //Delete Automations
            await db.Database.ExecuteSqlInterpolatedAsync($"delete from UmsAutomationAction WHERE EXISTS (SELECT 1 FROM UmsDevice d WHERE d.DeviceUid = UmsAutomationAction.DeviceUid AND d.ParentId = {controllerId})");
            await db.Database.ExecuteSqlInterpolatedAsync($"delete from UmsAutomationTrigger WHERE EXISTS (SELECT 1 FROM UmsDevice d WHERE d.DeviceUid = UmsAutomationTrigger.DeviceUid AND d.ParentId = {controllerId})");

            //Delete Controller devices
            await db.Database.ExecuteSqlInterpolatedAsync($"delete from UmsDevice where ParentId={controllerId}");

            //Delete Device Status
            await db.Database.ExecuteSqlInterpolatedAsync($"delete from UmsDeviceStatus where StatusUid like {$"1.0.{controllerId}"}");
            // Looks for ".{id}." starting at the first dot. Example: controllerId 7 matches
            // "5.7.2" but not "5.17.2". The LIKE above has no wildcards, so it acts as an exact
            // match on "1.0.{id}".
            await db.Database.ExecuteSqlInterpolatedAsync($"delete from UmsDeviceStatus where charindex({$".{controllerId}."}, StatusUid, charindex('.', StatusUid)) > 0");

            //Delete Request Queue
            await db.Database.ExecuteSqlInterpolatedAsync($"delete from UmsRequestQueue where DeviceUid like {$"1.0.{controllerId}"}");
            // The request queue is cleared with the same two matches, applied to DeviceUid.
            await db.Database.ExecuteSqlInterpolatedAsync($"delete from UmsRequestQueue where charindex({$".{controllerId}."}, DeviceUid, charindex('.', DeviceUid)) > 0");

            //Delete Custom Map
            await db.Database.ExecuteSqlInterpolatedAsync($"delete from UmsCustomMap where PrimaryId = {controllerId} and MapType = {(int)quadavan.ServiceCore.Shared.MapType.Controller}");

            // User number rows are removed by ControllerId.
            await db.Database.ExecuteSqlInterpolatedAsync($"delete from UmsUserNumber where ControllerId={controllerId}");
        }

        #region Import/Export
        [HttpPost]
        public async Task<PagedResultDto<DeviceDto>> GetAllDevicesForRegion(GetAllWmsCommonsInput param)
        {
            // Copies the paging, filter and selection fields into a device input. DeviceTypeFilter
            // keeps its default value.
            var input = new GetWmsDevicesInput()
            {
                Filter = param.Filter,
                MaxResultCount = param.MaxResultCount,
                SkipCount = param.SkipCount,
                Sorting = param.Sorting,
                OnlySelected = param.OnlySelected
            };

            // Uses the same sort fallback, count and paging steps as GetDevicesInfo.
            var query = await GetDevicesQuery(input: input, excludeControllersFromAllDevice: true);
            var sorting = string.IsNullOrEmpty(input.Sorting) ? "Type asc" : input.Sorting;
            var pagedAndFilteredDevices = query.OrderBy(sorting).PageBy(input);

            var totalCount = query.Count();
            var devices = pagedAndFilteredDevices.ToList();

            return new PagedResultDto<DeviceDto>(totalCount, devices);
        }

        public Task<int> SelectAllForRegion(GetAllWmsCommonsInput input)
        {
            var dummyInput = new GetWmsDevicesInput()
            {
                DeviceTypeFilter = DeviceType.AllDevice
            };
            dummyInput.Filter = input.Filter;
            dummyInput.OnlySelected = input.OnlySelected;
            return UpdateSelectAll(input, !string.IsNullOrWhiteSpace(input.Filter));
        }
        #endregion
    
        /// <summary>
        /// Counts the devices for a device input. For AllDevice it counts a fresh input whose only
        /// setting is DeviceTypeFilter Invalid, so the caller's filter text is not applied to that
        /// count. Devices in rooms are included unless the filter is Controller.
        /// </summary>
        protected override async Task<int> GetAllQueryCount<T>(T param)
        {
            GetWmsDevicesInput queryParam = param as GetWmsDevicesInput;
            var excludeControllersFromAllDevice = queryParam.DeviceTypeFilter == DeviceType.AllDevice;
            var includeDevicesInRooms = queryParam.DeviceTypeFilter != DeviceType.Controller;
            IQueryable<DeviceDto> allDevices;
            if (queryParam.DeviceTypeFilter == DeviceType.AllDevice)
            {
                allDevices = await GetDevicesQuery(new() { DeviceTypeFilter = DeviceType.Invalid }, excludeControllersFromAllDevice, includeDevicesInRooms);
            }else
            {
                allDevices = await GetDevicesQuery(queryParam, excludeControllersFromAllDevice, includeDevicesInRooms);
            }
            return await allDevices.CountAsync();
        }
    }
}
