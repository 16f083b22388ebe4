/*
 * Copies and edits the links between timezone devices and a controller's numbered timezone
 * records, and queues a config message for each record added or removed. Each public method resets
 * the shared _configMsgs list, changes TimezoneHolidayLink rows, and appends an Add or Delete
 * message whose device uid is built from the controller id and the record number. The two
 * interactive methods hook the current unit of work's Completed event, so the queued messages go
 * out only after it completes; the bulk method fills the list without hooking it. Record numbers
 * come either from GetNextAvailableNumber or, in EditController, from a local search that skips
 * reserved numbers.
 */
using Abp.Authorization;
using Abp.Collections.Extensions;
using Abp.Domain.Repositories;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Abp.Runtime.Session;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using quadavan.Authorization;
using quadavan.Core;
using quadavan.Entities.Dtos;
using Abp.AutoMapper;
using quadavan.Auditing;
using AutoMapper;
using Abp.Application.Services.Dto;
using System.Linq.Dynamic.Core;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using quadavan.EntityFrameworkCore;
using quadavan.Services;

namespace quadavan.Entities;

[AbpAuthorize(AppPermissions.Pages_Timezones, AppPermissions.Pages_Controllers)]
public partial class WmsTimezonesAppService : quadavanHolidaysTimezonesCommonList, IWmsTimezonesAppService
{
    public async Task AddTimezoneFromControllerToAnother(int sourceId, int destId)
    {
        // The handler reads the _configMsgs field when the unit of work completes, so it sends the
        // list assigned below with everything the loop adds to it, and sends nothing if that list
        // is empty.
        _unitOfWorkManager.Current.Completed += async (sender, args) =>
        {
            if (!_configMsgs.IsNullOrEmpty())
            {
                await PanelCommsServiceClient
                    .SendMultipleConfigRequestAsync(_configMsgs);
            }
        };
        _configMsgs = [];
        // Finds each controller link of the source timezone device; the inner join keeps only
        // links whose device row exists.
        var links = await _tzLinkRepository.GetAll()
            .Join(_deviceRepository.GetAll(), link => link.DeviceId, dev => dev.Id, (link, dev) => new { link, dev })
            .Where(h => h.link.DeviceId == sourceId)
            .Select(h => h.link)
            .ToListAsync();

        foreach (var curr in links)
        {
            // Each controller's free number is looked up through a freshly created context that is
            // disposed at the end of the iteration.
            using var db = quadavanServiceDbContext.CreateDbContext();
            int recordNo = await GetNextAvailableNumber(db, curr.ControllerId);
            // A non-positive number means the controller has no free record, so the destination is
            // not linked there and the shared flag records the failure.
            if (recordNo > 0)
            {
                _logger.LogInformation($"Add timezone {destId} from controller {curr.ControllerId}");
                await _tzLinkRepository.InsertOrUpdateAsync(new TimezoneHolidayLink
                {
                    RecordNo = recordNo,
                    ControllerId = curr.ControllerId,
                    DeviceId = destId,
                });
                _configMsgs.Add(new SendConfigMsg
                {
                    ConfigCommand = ConfigCommand.Add,
                    DeviceUid = UidHelper.BuildDeviceUid(DeviceType.Timezone, curr.ControllerId, recordNo)
                });
            }
            else
            {
                _unableToAssignToControllers = true;
                _logger.LogWarning($"Unable to add timezone {destId} from controller {curr.ControllerId}");
            }
        }
    }

    public async Task EditController(ControllerTimezonesForEditDto input)
    {
        _unitOfWorkManager.Current.Completed += AsyncCompleted;
        _configMsgs = [];
        var device = await _deviceRepository.GetAsync(input.ControllerId);
        var model = device.Model;
        // The panel model sets the highest record number that the free-number search below may
        // hand out.
        var tzMax = GetMaxTimezoneAllowed((PanelModel)model.Value);
        var usedTzs = new HashSet<int>();
        //24/7 is excluded!
        for (int i = 25; i <= 41; i++)
        {
            // Numbers 25 through 41 are marked as used up front, so the free-number search never
            // chooses them.
            usedTzs.Add(i);
        }

        var controllerId = input.ControllerId;

        _userId = (int)GetCurrentUser().Id;
        var currTzs = await GetTimezoneHollidayLinkListAsync(controllerId);
        foreach (var curr in currTzs)
        {
            // A link stays when its device is still selected, when its record is 0 or 25, or when
            // its number falls outside IsTimezoneRange. Every kept number is marked as used, and
            // only the remaining links are deleted.
            if (input.Devices.Contains(curr.DeviceId) || curr.RecordNo == 0 || curr.RecordNo == 25 || !TcUtility.IsTimezoneRange(curr.RecordNo))
            {
                usedTzs.Add(curr.RecordNo);
            }
            else
            {
                // Deleting a link also queues a Delete message for that controller record and
                // builds an audit entry for the device, always marked Deleted whatever
                // input.DbActionType holds.
                await _tzLinkRepository.DeleteAsync(curr.Id);

                var uid = UidHelper.BuildDeviceUid(DeviceType.Timezone, input.ControllerId, curr.RecordNo);
                _configMsgs.Add(new SendConfigMsg
                {
                    ConfigCommand = ConfigCommand.Delete,
                    DeviceUid = uid
                });
                var device1 = await _deviceRepository
                    .FirstOrDefaultAsync(d => d.Id == curr.DeviceId);
                _umsAuditInfo = await AuditHelper.CreateUmsAuditInfoBackground(device1, uid, DbActionType.Deleted,
                    _deviceRepository, _userId, input.RegionIdInAuditLog);
            }
        }

        var address = input.Address;

        foreach (var newId in input.Devices)
        {
            // A device is added only if it has no link on this controller yet and exists as a
            // Timezone device; ids that fail either test are skipped without a message.
            var exists = currTzs.Any(x => x.DeviceId == newId);
            var device1 = await _deviceRepository
                .FirstOrDefaultAsync(x => x.Id == newId && x.Type == DeviceType.Timezone);
            if (!exists && device1 != null)
            {
                var newTz = new TimezoneHolidayLink();
                newTz.ControllerId = input.ControllerId;
                newTz.DeviceId = newId;
                // With a nonzero starting address, new devices take consecutive numbers from it
                // without checking usedTzs, so address 5 gives 5 and 6 to two new devices.
                if (address.HasValue && address != 0)
                {
                    newTz.RecordNo = address.Value;
                    address++;
                }
                else
                {
                    // Otherwise the lowest number from 1 to tzMax not yet used is taken; with 1, 2
                    // and 25 to 41 used and tzMax 50, the result is 3.
                    for (int i = 1; i <= tzMax; i++)
                    {
                        if (!usedTzs.Contains(i))
                        {
                            newTz.RecordNo = i;
                            break;
                        }
                    }
                }

                // If no free number was found, RecordNo keeps its initial value and the device is
                // skipped unless that value is positive.
                if (newTz.RecordNo > 0)
                {
                    // Marking the number as used keeps the next device in this loop from receiving
                    // the same one.
                    usedTzs.Add(newTz.RecordNo);
                    await _tzLinkRepository.InsertOrUpdateAsync(newTz);
                    var uid = UidHelper.BuildDeviceUid(DeviceType.Timezone, input.ControllerId, newTz.RecordNo);
                    _configMsgs.Add(new SendConfigMsg
                    {
                        ConfigCommand = ConfigCommand.Add,
                        DeviceUid = uid
                    });
                    var device2 = await _deviceRepository
                        .FirstOrDefaultAsync(d => d.Id == newId);
                    _umsAuditInfo = await AuditHelper.CreateUmsAuditInfoBackground(device2, uid, input.DbActionType,
                        _deviceRepository, _userId, input.RegionIdInAuditLog);
                }
            }
        }
    }

    public async Task SaveControllerTimezoneHolidaysFromBulk(ControllerTimezonesForEditDto input, bool addOrRemove,
        int userId, int operatorRegionId)
    {
        // Unlike the other methods, this one takes the user and region as arguments and registers
        // no Completed handler, so the messages it queues stay in _configMsgs.
        var controllerId = input.ControllerId;
        var currTzs = await GetTimezoneHollidayLinkListAsync(controllerId);
        using quadavanDbContext _context =
            quadavanServiceDbContext.CreateDbContext();
        // All Timezone device ids are loaded into memory once, so each input id is checked against
        // this list instead of being queried separately.
        var deviceIds = _context.Devices
            .Where(d => d.Type == DeviceType.Timezone)
            .Select(d => d.Id)
            .ToList();

        _configMsgs = [];
        // When addOrRemove is true, links are added for the listed devices; when it is false,
        // their links are removed.
        if (addOrRemove)
        {
            foreach (var newId in input.Devices)
            {
                var exists = currTzs.Any(x => x.DeviceId == newId);
                if (!exists && deviceIds.Contains(newId))
                {
                    var newTz = new TimezoneHolidayLink();
                    newTz.ControllerId = input.ControllerId;
                    newTz.DeviceId = newId;
                    // The number is the controller's lowest free record number, so links at 1 and
                    // 3 give 2; a device is skipped when none is free. The save on the next lines
                    // puts the new row in the database before the following device's lookup runs,
                    // so each device gets a different number.
                    newTz.RecordNo = await GetNextAvailableNumber(_context, input.ControllerId);
                    if (newTz.RecordNo <= 0) continue;
                    _context.TimezoneHolidayLinks.Add(newTz);
                    await _context.SaveChangesAsync();
                    var uid = UidHelper.BuildDeviceUid(DeviceType.Timezone, input.ControllerId, newTz.RecordNo);
                    _configMsgs.Add(new SendConfigMsg
                    {
                        ConfigCommand = ConfigCommand.Add,
                        DeviceUid = uid
                    });
                    _umsAuditInfo = await AuditHelper.CreateUmsAuditInfoBackground(await _context.Devices.FirstOrDefaultAsync(d => d.Id == newId), uid, DbActionType.Added,
                        _context, userId, operatorRegionId);
                }
            }
        }
        else
        {
            // Only links with a nonzero record inside IsTimezoneRange are removed, the same filter
            // used for the audit entries and Delete messages below.
            currTzs.Where(c => c.RecordNo != 0 && TcUtility.IsTimezoneRange(c.RecordNo)).ToList().ForEach(x =>
            {
                if (input.Devices.Contains(x.DeviceId))
                {
                    _context.TimezoneHolidayLinks.Remove(x);
                }
            });
            await _context.SaveChangesAsync();
            //remove wirh audit start
            var filteredTzs = currTzs.Where(c => input.Devices.Contains(c.DeviceId) &&
                                                 c.RecordNo != 0 && TcUtility.IsTimezoneRange(c.RecordNo))
                .ToList();
            if(!filteredTzs.IsNullOrEmpty())
            {
                // The controller id fills the {0} placeholder, which FromSqlRaw passes as a
                // database parameter instead of pasting it into the SQL text.
                const string sql = @"SELECT * FROM timezone_holiday_link AS t 
            INNER JOIN device AS d ON t.device_id = d.id 
            WHERE t.controller_id = {0} ORDER BY record_no";
                // Each matching link and device pair yields one Deleted audit entry. The final
                // Select is lazy, so each entry is created and sent one at a time inside the
                // foreach.
                var auditInfoList = _context.TimezoneHolidayLinks.FromSqlRaw(sql, input.ControllerId)
                    .Join(_context.Devices, t => t.DeviceId, dev => dev.Id, (t, dev) => new { t, dev })
                    .Where(o => input.Devices.Contains(o.dev.Id) && o.t.DeviceId != 0 && 
                                o.t.RecordNo != 0 && TcUtility.IsTimezoneRange(o.t.RecordNo))
                    .Select(i=> new { i.t, i.dev })
                    .ToList()
                    .Select(x => AuditHelper.CreateUmsAuditInfoBackground(x.dev, UidHelper.BuildDeviceUid(DeviceType.Timezone, input.ControllerId, x.t.RecordNo), DbActionType.Deleted,
                        _context, userId, operatorRegionId));
                foreach (var auditInfo in auditInfoList) await AuditHelper.SendAuditLog(await auditInfo);
                await _context.SaveChangesAsync();
            }
            //remove with audit end
            _configMsgs.AddRange(filteredTzs.Select(x =>
            {
                var uid = UidHelper.BuildDeviceUid(DeviceType.Timezone, input.ControllerId, x.RecordNo);
                return new SendConfigMsg
                {
                    ConfigCommand = ConfigCommand.Delete,
                    DeviceUid = uid
                };
            }));
        }
    }
}
