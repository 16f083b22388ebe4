/*
 * Lists site devices for paged display, for control screens and for holiday–timezone links, and
 * deletes a device along with what depends on it. The listing methods build a filtered device
 * query, sort and page it, and then add detail to the returned page only. Controller rows get a
 * status text, and control rows get their supported commands fetched one device at a time. Delete
 * branches on the device type to remove child devices, matched by parent and address or by a uid
 * prefix. It then clears map elements, automation rows and the config record of the device itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text.Json;
using System.Threading.Tasks;
using Abp;
using Abp.Application.Services.Dto;
using Abp.Linq.Extensions;
using Abp.UI;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using quadavan.Entities.Dtos;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Shared;
using quadavan.Services;

namespace quadavan.Entities;

/// <summary>
/// Site device services.
/// </summary>
public partial class WmsDevicesAppService : quadavanOperationListAppServiceBase<DeviceDto>, IWmsDevicesAppService
{
    /// <summary>
    /// Calls InitRegionFilterAndSelection before building the query, so the region ids passed on
    /// reflect this request's RegionIdFilter. The final true is passed to the shared query builder;
    /// this overload never lets the caller change it.
    /// </summary>
    private async Task<IQueryable<DeviceDto>> GetDevicesQuery(GetWmsDevicesInput input, bool excludeLiftFloorNPanelFloor = false, bool excludeControllers = false)
    {
        await InitRegionFilterAndSelection(input.RegionIdFilter);
        var deviceTypes = GetMatchedDeviceTypes(new GetDevicesInput() { Filter = input.Filter, DeviceTypeFilter = input.DeviceTypeFilter });
        return await GetDevicesQuery(input, deviceTypes, _deviceRepository, _deviceConfigRepository, _siteRepository, _customMapRepository, _listAppService, _fitleredRegionIds, _userId, excludeLiftFloorNPanelFloor, excludeControllers, true);
    }

    private async Task PopulateControllerStatus(List<DeviceDto> output)
    {
        // Only UmsC rows are looked up, and only those on the current page, so the status query is
        // bounded by the page size.
        var controllerUids = output.Where(d => d.Type == DeviceType.UmsC).Select(d => d.DeviceUid).ToList();
        if (controllerUids.Count > 0)
        {
            // A controller can have several matching status rows. FirstOrDefault below keeps
            // whichever comes first in the list as returned, in no sorting set here.
            var statusList = await _deviceStatusRepository.GetAll()
                .Where(s => controllerUids.Contains(s.StatusUid)
                    && (s.EventCode == 2 || s.EventCode == 1 || s.EventCode == 135))
                .ToListAsync();

            foreach (var dev in output.Where(d => d.Type == DeviceType.UmsC))
            {
                var status = statusList.FirstOrDefault(s => s.StatusUid == dev.DeviceUid);
                // This overwrites any ExtraInfo the query produced for controller rows. With no
                // status row it becomes null.
                dev.ExtraInfo = status?.ResourceText;
                // A controller with no status text that is also disabled is marked "EDisabled". An
                // enabled one with no status keeps null.
                if (dev.ExtraInfo == null && dev.Enabled == false)
                {
                    dev.ExtraInfo = "EDisabled";
                }
            }
        }
    }

    private async Task<PagedResultDto<DeviceDto>> GetDevicesInfo(GetWmsDevicesInput input, bool excludeControllers = false)
    {
        var devices = await GetDevicesQuery(input, excludeControllers: excludeControllers);
        // The caller's Sorting string is mapped through BuildDeviceSorting before Dynamic LINQ's
        // OrderBy applies it.
        var sorting = BuildDeviceSorting(input.Sorting);
        var pagedAndFilteredDevices = devices.OrderBy(sorting).PageBy(input);
        // The total is counted on the unpaged query, so it is the full match count and not the
        // page size.
        var totalCount = devices.Count();
        var output = pagedAndFilteredDevices.ToList();

        await PopulateControllerStatus(output);

        return new PagedResultDto<DeviceDto>(totalCount, output);
    }

    /// <summary>
    /// Lists the holidays linked to a timezone: the controller's holidays whose types the segments
    /// of the timezone record taken from TimezoneUid name.
    /// </summary>
    private async Task<PagedResultDto<DeviceDto>> GetHolidayDevicesInfo(GetWmsDevicesInput input)
    {
        await Task.Yield();
        // Check.NotNull throws when TimezoneUid is missing, before any uid parsing.
        Check.NotNull(input.TimezoneUid, nameof(input.TimezoneUid));
        // The controller id and the record number are both taken from the one TimezoneUid.
        var ctrlid = UidHelper.GetControllerId(input.TimezoneUid);
        var tzrecordno = UidHelper.GetDeviceNumber(input.TimezoneUid);
        // Finds the Timezone device that has a link row with this controller and record number.
        var tz = await _deviceRepository.FirstOrDefaultAsync(d => _tzLinkRepository.GetAll().Any(l => l.DeviceId == d.Id && l.ControllerId == ctrlid && l.RecordNo == tzrecordno) && d.Type == DeviceType.Timezone);
        // A missing record, or a timezone whose segments name no holiday type, is rejected with error 8.
        if (tz == null || await GetHolidayTypes(tz) == 0)
        {
            throw new UserFriendlyException(8, L("InvalidHolidayTimezone"));
        }
        // Links are looked up through the holiday types the timezone holds, not the timezone itself.
        var holidayIds = await GetLinkedIdsOfHolidayTypes(ctrlid, DeviceType.Holidays, await GetHolidayTypes(tz));
        var query = _tzLinkRepository.GetAll().Where(x => x.ControllerId == ctrlid && holidayIds.Contains(x.DeviceId));
        var output = await query.Select(x => new DeviceDto { Type = DeviceType.Holiday, RecordNo = x.RecordNo, Name = x.Name }).ToListAsync();
        // Filtering and sorting run on the in-memory list, so paging is also done in memory.
        PreFilterAndSort(output);
        var pagedAndFilteredParticipants = output.AsQueryable().PageBy(input);
        // The total is the list's count after PreFilterAndSort, taken before paging.
        return new PagedResultDto<DeviceDto>(output.Count, pagedAndFilteredParticipants.ToList());
    }

    /// <summary>
    /// This is the reverse of the holiday listing. Each timezone record of the controller holding the
    /// holiday's types comes back as a Door-typed row whose RecordNo and Address are both its record number.
    /// </summary>
    private async Task<PagedResultDto<DeviceDto>> GetTimezoneDevicesInfo(GetWmsDevicesInput input)
    {
        await Task.Yield();
        // Check.NotNull throws when HolidayUid is missing.
        Check.NotNull(input.HolidayUid, nameof(input.HolidayUid));
        var ctrlid = UidHelper.GetControllerId(input.HolidayUid);
        var holidayrecordno = UidHelper.GetDeviceNumber(input.HolidayUid);
        var holiday = await _deviceRepository.FirstOrDefaultAsync(d => _tzLinkRepository.GetAll().Any(l => l.DeviceId == d.Id && l.ControllerId == ctrlid && l.RecordNo == holidayrecordno) && d.Type == DeviceType.Holidays);
        // Unlike the holiday listing, a holiday record that is not found raises no error. It
        // passes 0 holiday types instead.
        var timezoneIds = await GetLinkedIdsOfHolidayTypes(ctrlid, DeviceType.Timezone, holiday == null ? 0 : await GetHolidayTypes(holiday));
        var query = _tzLinkRepository.GetAll().Where(x => x.ControllerId == ctrlid && timezoneIds.Contains(x.DeviceId));
        var output = await query.Select(x => new DeviceDto { Type = DeviceType.Door, RecordNo = x.RecordNo, Name = x.Name, Address = x.RecordNo, ParentId = x.ControllerId }).ToListAsync();
        PreFilterAndSort(output);
        var pagedAndFilteredParticipants = output.AsQueryable().PageBy(input);
        return new PagedResultDto<DeviceDto>(output.Count, pagedAndFilteredParticipants.ToList());
    }

    public virtual async Task<int> SelectAll(GetWmsDevicesInput input)
    {
        // The second argument is true only when Filter holds non-whitespace text.
        return await UpdateSelectAll(input, !string.IsNullOrWhiteSpace(input.Filter));
    }

    private async Task<PagedResultDto<DeviceControlDto>> GetDevicesForControlHelper(GetWmsDevicesForControlInput input)
    {
        // Reuses the standard paged listing, so controller status text is already in ExtraInfo,
        // then converts each row to a DeviceControlDto.
        var output = (await GetDevicesInfo(input)).ToDerived<DeviceControlDto>();
        // One call per row: GetSupportCommands answers for one DeviceUid (a batched request of the
        // page's uids, with a reset of the last event for white-listing, is not served).
        foreach (var item in output.Items)
        {
            var resp = await _deviceControlAppService.GetSupportCommands(new DeviceControls.Dtos.StatusControlRequestDto() { DeviceUid = item.DeviceUid });
            // A null SupportCommands in the response is treated as an empty list.
            var supportCmds = resp.SupportCommands?.ToList() ?? new List<SupportCommandInfo>();
            item.SupportCommands = new List<SupportCommandInfo>();
            foreach (var cmd in supportCmds)
            {
                // Each fetched command is copied with its text from DeclaredName(). The extra
                // commands added below use the enum's plain name instead.
                item.SupportCommands.Add(new SupportCommandInfo() { CommandText = cmd.ControlCommand.DeclaredName(), ControlCommand = cmd.ControlCommand });
            }
            // Door groups, with or without relay, always get KeepOpen on top of the commands the
            // control service reports.
            if ((UidHelper.GetDeviceType(item.DeviceUid) == DeviceType.DoorGroup) || (UidHelper.GetDeviceType(item.DeviceUid) == DeviceType.DoorGroupAndRelay))
            {
                item.SupportCommands.Add(new SupportCommandInfo() { CommandText = $"{ControlCommand.KeepOpen}", ControlCommand = ControlCommand.KeepOpen });
            }

            if (UidHelper.GetDeviceType(item.DeviceUid) == DeviceType.Appliance)
            {
                // Appliances end up with no commands at all, whatever the control service
                // returned.
                item.SupportCommands.Clear();
            }

            if (UidHelper.GetDeviceType(item.DeviceUid) == DeviceType.UvclZone)
            {
                // false.ToString() is "False", so only that exact ExtraInfo text offers UV_No_Run.
                // Any other value, null included, offers UV_Force_Run.
                if (item.ExtraInfo == false.ToString())
                {
                    item.SupportCommands.Add(new SupportCommandInfo() { CommandText = $"{ControlCommand.UV_No_Run}", ControlCommand = ControlCommand.UV_No_Run });

                }
                else
                {
                    item.SupportCommands.Add(new SupportCommandInfo() { CommandText = $"{ControlCommand.UV_Force_Run}", ControlCommand = ControlCommand.UV_Force_Run });
                }
            }
        }
        return output;
    }

    [HttpPost]
    public async Task<PagedResultDto<DeviceControlDto>> GetDevicesForControl(GetWmsDevicesForControlInput input)
    {
        return await GetDevicesForControlHelper(input);
    }

    [HttpPost]
    public async Task<PagedResultDto<DeviceControlDto>> GetFavouritesForControl(GetWmsDevicesForControlInput input)
    {
        // Overwrites whatever device type filter the caller sent.
        input.DeviceTypeFilter = DeviceType.Favorites;
        return await GetDevicesForControlHelper(input);
    }

    private async Task AddSupportCommands(DeviceControlDto deviceControl)
    {
        var statusControl =
            await _deviceControlAppService.GetSupportCommands(
                new DeviceControls.Dtos.StatusControlRequestDto
                {
                    DeviceUid = deviceControl.DeviceUid
                });
        // The response's list is used as is, so the Favorites KeepOpen entry below is appended to
        // that same list object.
        deviceControl.SupportCommands = statusControl.SupportCommands;
        if (UidHelper.GetDeviceType(deviceControl.DeviceUid) == DeviceType.Favorites)
        {
            deviceControl.SupportCommands.Add(new SupportCommandInfo()
            {
                CommandText = $"{ControlCommand.KeepOpen}",
                ControlCommand = ControlCommand.KeepOpen

            });
        }

        // ExtraInfo here holds a CommandAction as JSON. It is moved into SelectedCommand and
        // cleared so the raw JSON is not returned as well.
        if (deviceControl.ExtraInfo != null)
        {
            deviceControl.SelectedCommand = JsonSerializer.Deserialize<CommandAction>(deviceControl.ExtraInfo);
            deviceControl.ExtraInfo = null;
        }
    }

    public async Task<IQueryable<DeviceControlDto>> GetDeviceForControlQuery(GetWmsDevicesInput input)
    {
        var deviceTypes = GetMatchedDeviceTypes(new GetDevicesInput() { Filter = input.Filter, DeviceTypeFilter = input.DeviceTypeFilter });
        // Does not call InitRegionFilterAndSelection, so it uses _fitleredRegionIds and _userId as
        // they currently stand. Lift floor and panel floor devices are excluded.
        var devicequery = await GetDevicesQuery(input, deviceTypes, _deviceRepository, _deviceConfigRepository, _siteRepository, _customMapRepository, _listAppService, _fitleredRegionIds, _userId, excludeLiftFloorNPanelFloor: true);
        return devicequery.ToDerived<DeviceControlDto>();
    }

    [HttpPost]
    public async Task<PagedResultDto<DeviceControlDto>> GetAllDevicesForControlOld(GetWmsDevicesInput input)
    {
        var derivedDevice = await GetDeviceForControlQuery(input);
        // With no Sorting given, rows come back ordered by Type ascending.
        var sortMenus = string.IsNullOrEmpty(input.Sorting) ? "Type asc" : BuildDeviceSorting(input.Sorting);
        var pagedAndFilteredDevices = derivedDevice.OrderBy(sortMenus).PageBy(input);
        // Counted on the unpaged query, as in GetDevicesInfo.
        var totalCount = await derivedDevice.CountAsync();
        var output = await pagedAndFilteredDevices.ToListAsync();
        // Commands are fetched per row. Unlike AddSupportCommands, no Favorites KeepOpen entry is
        // added.
        foreach (var item in output)
        {
            var statusControl =
                await _deviceControlAppService.GetSupportCommands(
                    new DeviceControls.Dtos.StatusControlRequestDto
                    {
                        DeviceUid = item.DeviceUid
                    });
            item.SupportCommands = statusControl.SupportCommands;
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
        // An id with no device makes Delete do nothing, without an error.
        var umsDevice = await _deviceRepository.FirstOrDefaultAsync(input.Id);
        if (umsDevice != null)
        {
            // Set first so that ValidateAndDeleteLinking can replace it, for holiday types, before
            // DeleteConfigRecord runs at the end.
            _configUid = umsDevice.DeviceUid;
            if (umsDevice.Type == DeviceType.UmsC || (int)umsDevice.Type == (int)DeviceType.WhitelistCached)
            {
                // The raw SQL deletes run on their own context, created here and disposed right
                // after. The config rows are then removed through the repository.
                using (var db = quadavanServiceDbContext.CreateDbContext())
                {
                    await DeleteControllerDevicesAsync(db, umsDevice.Id);
                }
                await _deviceConfigRepository.DeleteAsync(x => x.DeviceId == umsDevice.Id);
            }
            else if (umsDevice.Type == DeviceType.UmsNAC)
            {
                // Sub devices are matched by the NAC's own "{type}.{parent}.{address}." uid
                // prefix, one call per device type.
                await DeleteSubDeviceAsync(umsDevice, DeviceType.DoorGroup);
                await DeleteSubDeviceAsync(umsDevice, DeviceType.DoorGroupAndRelay);
                await DeleteSubDeviceAsync(umsDevice, DeviceType.PeripheralCameraDevice);
                await DeleteSubDeviceAsync(umsDevice, DeviceType.PeripheralDevice);
                await DeleteSubDeviceAsync(umsDevice, DeviceType.PeripheralCounterDevice);
                await DeleteSubDeviceAsync(umsDevice, DeviceType.PeripheralInputDevice);
                await DeleteSubDeviceAsync(umsDevice, DeviceType.PeripheralOutputDevice);

                var startDoorNo = ServiceCoreConsts.NacStartDoorNo(umsDevice.Address!.Value);
                var DoorCount = 4;

                // Any lift-type device under the same parent at Address + 1 limits the range to 4 doors; otherwise 8.
                // For example, if NacStartDoorNo returns 5, doors 5–8 or 5–12 are removed.
                if (await _deviceRepository.FirstOrDefaultAsync(x => x.ParentId == umsDevice.ParentId && x.Address == umsDevice.Address + 1 && ((int)x.Type == (int)DeviceType.Lift || (int)x.Type == (int)DeviceType.LiftOneDev || (int)x.Type == (int)DeviceType.PeripheralLift || (int)x.Type == (int)DeviceType.PeripheralLiftOneDev)) == null)
                {
                    DoorCount = 8;
                }
                // Doors are matched by parent and address, not by uid prefix. Each door found has
                // its sub devices removed before the door row itself.
                for (int doorNo = startDoorNo; doorNo < startDoorNo + DoorCount; doorNo++)
                {
                    var doorLift = await _deviceRepository.FirstOrDefaultAsync(x => ((int)x.Type == (int)DeviceType.Door || (int)x.Type == (int)DeviceType.PeripheralDoor) && x.ParentId == umsDevice.ParentId && x.Address == doorNo);
                    if (doorLift != null)
                    {
                        await DeleteNacDoorLiftSubDeviceAsync(doorLift);
                        await _deviceRepository.DeleteAsync(doorLift.Id);
                    }
                }
            }
            else if (umsDevice.Type == DeviceType.Lift || umsDevice.Type == DeviceType.LiftOneDev)
            {
                // Removes sensors and peripheral inputs under the same parent with addresses in
                // [start, start + 4). For example, a start of 5 covers addresses 5, 6, 7 and 8.
                var startDoorNo = ServiceCoreConsts.NacStartDoorNo(umsDevice.Address!.Value);
                var endDoorNo = startDoorNo + 4;
                await _deviceRepository.DeleteAsync(x => ((int)x.Type == (int)DeviceType.Sensor || (int)x.Type == (int)DeviceType.PeripheralInput)
                                                     && x.ParentId == umsDevice.ParentId
                                                     && x.Address >= startDoorNo
                                                     && x.Address < endDoorNo);
            }
            else if (umsDevice.Type == DeviceType.Door || umsDevice.Type == DeviceType.PeripheralDoor)
            {
                // Only the door's sub devices are removed here. The door row itself goes in
                // DeleteConfigRecord.
                await DeleteNacDoorLiftSubDeviceAsync(umsDevice);
            }
            else if (umsDevice.Type == DeviceType.Holiday || (int)umsDevice.Type == (int)DeviceType.PeripheralHoliday || umsDevice.Type == DeviceType.HolidayGroup)
            {
                await ValidateAndDeleteLinking(umsDevice);
            }
            else if (umsDevice.Type == DeviceType.ReaderSetGate)
            {
                // The gate's ReaderSet is the one with the same parent and address.
                await _deviceRepository.DeleteAsync(x => (int)x.Type == (int)DeviceType.ReaderSet
                                                    && x.ParentId == umsDevice.ParentId
                                                    && x.Address == umsDevice.Address);
            }
            else if (umsDevice.Type == DeviceType.LiftFloor)
            {
                // Floors are found by a ReaderSet-typed uid prefix built from the floor's own
                // parent and address.
                string liftFloorPrefix = $"{(int)DeviceType.ReaderSet}.{umsDevice.ParentId}.{umsDevice.Address}.";
                await _deviceRepository.DeleteAsync(x => x.DeviceUid.StartsWith(liftFloorPrefix));
            }
            // These three deletes run for every device type, keyed by the deleted device's uid.
            await _mapElementRepository.DeleteAsync(x => x.DeviceUid == umsDevice.DeviceUid);
            await _automationActionRepository.DeleteAsync(x => x.DeviceUid == umsDevice.DeviceUid);
            await _automationTriggerRepository.DeleteAsync(x => x.DeviceUid == umsDevice.DeviceUid);
            await DeleteConfigRecord(input.Id);
        }
    }

    private async Task ValidateAndDeleteLinking(Device umsDevice)
    {
        if ((int)umsDevice.Type == (int)DeviceType.PeripheralHoliday)
        {
            // Peripheral holidays skip the link check and use their Identity as the config uid.
            _configUid = umsDevice.Identity!;
        }
        else
        {
            var linkedievices = await _tzLinkRepository.GetAll().Where(x => x.DeviceId == umsDevice.Id).ToListAsync();
            // Exactly one link means the holiday belongs to one controller. Its uid is rebuilt
            // from that link's controller and record number.
            if (linkedievices.Count == 1)
            {
                _configUid = UidHelper.BuildDeviceUid(umsDevice.Type, linkedievices[0].ControllerId, linkedievices[0].RecordNo);
            }
            else
            {
                // Zero links or several links both raise error 8, before anything has been
                // deleted.
                throw new UserFriendlyException(8, L("DeviceInUsedByOtherControllers"));
            }
        }
        // Runs only when no exception was thrown above, and removes every link of the device.
        await _tzLinkRepository.DeleteAsync(x => x.DeviceId == umsDevice.Id);
    }

    private async Task DeleteNacDoorLiftSubDeviceAsync(Device umsDevice)
    {
        // Input sub devices are removed for any device passed in. Output and auxiliary ones are
        // removed only for peripheral doors.
        await DeleteSubDeviceAsync(umsDevice, DeviceType.InputDevice);
        if (umsDevice.Type == DeviceType.PeripheralDoor)
        {
            await DeleteSubDeviceAsync(umsDevice, DeviceType.OutputDevice);
            await DeleteSubDeviceAsync(umsDevice, DeviceType.PeripheralAuxilaryDevice);
        }
    }

    private async Task DeleteSubDeviceAsync(Device umsDevice, DeviceType deviceType)
    {
        // The trailing dot keeps address 2 from matching address 20. With parent 3 and address 2
        // the prefix is "T.3.2.", where T is the type's number.
        string uidPrefix = $"{(int)deviceType}.{umsDevice.ParentId}.{umsDevice.Address}.";
        await _deviceRepository.DeleteAsync(x => x.DeviceUid.StartsWith(uidPrefix));
    }

    protected async Task DeleteControllerDevicesAsync(quadavanDbContext db, int controllerId)
    {
        // Has no wildcard characters, so the LIKE below acts as an exact match on the controller's
        // uid.
        var controllerUid = $"1.0.{controllerId}";
        var controllerUidPart = $".{controllerId}.";
        await db.Database.ExecuteSqlInterpolatedAsync($@"delete from UmsMELLALIO where controllerid={controllerId}");
        await db.Database.ExecuteSqlInterpolatedAsync($@"delete from UmsTzHolidayLink where controllerid={controllerId}");
        // Region maps of the child devices are removed while the UmsDevice rows are still there,
        // because the subquery reads them.
        await db.Database.ExecuteSqlInterpolatedAsync($@"delete from UmsRegionMap where PrimaryId in (select Id from UmsDevice where ParentId={controllerId}) and MapType = {(int)RegionMapType.Device}");
        await db.Database.ExecuteSqlInterpolatedAsync($@"delete from UmsRegionMap where PrimaryId = {controllerId} and MapType = {(int)RegionMapType.Device}");
        // Map elements and automation rows of child devices are also matched through UmsDevice.
        // That is why these deletes must run before the UmsDevice delete.
        await db.Database.ExecuteSqlInterpolatedAsync($@"delete from UmsMapElement WHERE EXISTS (SELECT 1 FROM UmsDevice d WHERE d.DeviceUid = UmsMapElement.DeviceUid AND d.ParentId = {controllerId})");
        await db.Database.ExecuteSqlInterpolatedAsync($@"delete from UmsAutomationAction WHERE EXISTS (SELECT 1 FROM UmsDevice d WHERE d.DeviceUid = UmsAutomationAction.DeviceUid AND d.ParentId = {controllerId})");
        await db.Database.ExecuteSqlInterpolatedAsync($@"delete from UmsAutomationTrigger WHERE EXISTS (SELECT 1 FROM UmsDevice d WHERE d.DeviceUid = UmsAutomationTrigger.DeviceUid AND d.ParentId = {controllerId})");
        await db.Database.ExecuteSqlInterpolatedAsync($@"delete from UmsDevice where ParentId={controllerId}");
        await db.Database.ExecuteSqlInterpolatedAsync($@"delete from UmsDeviceStatus where StatusUid like {controllerUid}");
        // The search starts at the first dot, so a row matches when any segment after the first
        // equals the controller id and is followed by a dot. For example, "5.12.3" matches
        // controller 12 but "12.5.3" does not.
        await db.Database.ExecuteSqlInterpolatedAsync($@"delete from UmsDeviceStatus where charindex({controllerUidPart}, StatusUid, charindex('.', StatusUid)) > 0");
        await db.Database.ExecuteSqlInterpolatedAsync($@"delete from UmsRequestQueue where DeviceUid like {controllerUid}");
        // Uses the same segment matching as the status delete, applied to queued requests.
        await db.Database.ExecuteSqlInterpolatedAsync($@"delete from UmsRequestQueue where charindex({controllerUidPart}, DeviceUid, charindex('.', DeviceUid)) > 0");
        await db.Database.ExecuteSqlInterpolatedAsync($@"delete from UmsCustomMap where PrimaryId = {controllerId} and MapType = {(int)MappingType.LIFTFLOOR}");
        await db.Database.ExecuteSqlInterpolatedAsync($@"delete from UmsUserNumber where ControllerId={controllerId}");
    }
}
