using Abp.Application.Services.Dto;
using Abp.Collections.Extensions;
using Abp.Dependency;
using Abp.Linq.Extensions;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Authorization;
using quadavan.Auditing;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Shared;
using quadavan.Authorization;
using quadavan.Services;
using Abp.Application.Services;
using quadavan.ServiceCore.Messages;

namespace quadavan.Entities
{
    public partial class WmsTimezonesAppService : quadavanHolidaysTimezonesCommonList, IWmsTimezonesAppService
    {
        public async Task UpdateControllerTimezones(ControllerTimezonesForEditDto input,
            bool addOrRemove, int userId, int operatorRegionId)
        {
            using var context = quadavanServiceDbContext.CreateDbContext();

            // Reset on each call so commands queued by an earlier call are not sent again.
            _configMsgs = new List<SendConfigMsg>();

            //look up device being looked at
            var device = await context.Devices
                .FirstOrDefaultAsync(x => x.Id == input.ControllerId);

            // The device must exist and have a model; the model sets the highest record number a
            // link may use.
            var mod = (PanelModel)device.Model.Value;

            int MaxTimezoneAllowed = GetMaxTimezoneAllowed(mod);

            //get list of available recordNos
            var availableTimezones = new HashSet<int>();
            // Despite its name, this set holds record numbers that are taken. Starting it with 25
            // to 41 means those numbers are never handed out.
            for (int i = 25; i <= 41; i++)
            {
                availableTimezones.Add(i);
            }

            int controller = input.ControllerId;

            //get the timezones currently linked to the device
            var currentTimezones = await GetTimezoneHollidayLinkListAsync(controller, context);

            //get a list of the device ids of all timezones already linked to the device
            var allTz = new List<int>();
            foreach (var rec in currentTimezones)
            {
                allTz.Add(rec.DeviceId);
            }

            //holds device ids to link
            List<int> tzList = new List<int>();

            //if adding timezones
            if (addOrRemove)
            {
                //for each timezone desired create a new timezone
                tzList = input.Devices.ToList();

                //create a list of all current records to keep them in the list
                foreach (var rec in currentTimezones)
                {
                    //record numbers to keep (timezones already linked to this device)
                    availableTimezones.Add(rec.RecordNo);
                }
            }
            else
            {
                //just remove the ones currently there
                tzList = allTz.Except(input.Devices).ToList();

                //record numbers to keep (timezones already linked to this device)
                foreach (var rec in currentTimezones)
                {
                    if (allTz.Contains(rec.DeviceId))
                    {
                        availableTimezones.Add(rec.RecordNo);
                    }
                }

                //remove the linked timezones that were asked for
                foreach (var link in currentTimezones)
                {
                    if (!input.Devices.Contains(link.DeviceId))
                    {
                        continue;
                    }

                    // Each removal queues a Remove command and writes its own audit entry, keyed
                    // by the record number the link held.
                    context.TimezoneHolidayLinks.Remove(link);

                    var timezoneUid = UidHelper.BuildDeviceUid(DeviceType.Timezone, input.ControllerId, link.RecordNo);

                    _configMsgs.Add(new SendConfigMsg { ConfigCommand = ConfigCommand.Remove, DeviceUid = timezoneUid });

                    var removedDevice = await context.Devices
                        .FirstOrDefaultAsync(d => d.Id == link.DeviceId);

                    _umsAuditInfo = await AuditHelper.CreateUmsAuditInfoBackground(removedDevice, timezoneUid, DbActionType.Deleted, context, userId, operatorRegionId);

                    await SendAuditLog();
                }
            }

            string deviceUid = "";

            //the caller may supply the first record number to use via the address field
            int? nextRecordNo = input.Address;

            // New links are only created for timezone devices that are not already linked; any
            // other id is skipped without error.
            foreach (var deviceToAdd in tzList)
            {
                //for each device to link, see if there is already a Timezone link between them
                if (currentTimezones.Any(x => x.DeviceId == deviceToAdd))
                {
                    continue;
                }

                int newId = deviceToAdd;
                var newdevice = await context.Devices.FirstOrDefaultAsync(x => x.Id == newId && (int)x.Type == (int)DeviceType.Timezone);

                if (newdevice is null)
                {
                    continue;
                }

                TimezoneHolidayLink newtimezone = new TimezoneHolidayLink();
                newtimezone.ControllerId = input.ControllerId;
                newtimezone.DeviceId = newId;

                //use the supplied record number if there is one within range and free, otherwise the first free one
                if (nextRecordNo.HasValue && nextRecordNo.Value != 0
                    && nextRecordNo.Value >= 1 && nextRecordNo.Value <= MaxTimezoneAllowed
                    && !availableTimezones.Contains(nextRecordNo.Value))
                {
                    newtimezone.RecordNo = nextRecordNo.Value;
                    // Consecutive devices get consecutive numbers. For example, an address of 3
                    // with 3 and 4 free gives the first device 3 and the second 4.
                    nextRecordNo = nextRecordNo.Value + 1;
                }
                else
                {
                    for (int i = 1; i <= MaxTimezoneAllowed; i++)
                    {
                        if (!availableTimezones.Contains(i))
                        {
                            newtimezone.RecordNo = i;
                            break;
                        }
                    }
                }

                // If no slot is free, the record number stays at its default and the device is not
                // linked.
                if (newtimezone.RecordNo > 0)
                {
                    // Marks the slot taken so later devices in this loop cannot get the same
                    // number.
                    availableTimezones.Add(newtimezone.RecordNo);

                    await context.TimezoneHolidayLinks.AddAsync(newtimezone);

                    deviceUid = UidHelper.BuildDeviceUid(DeviceType.Timezone, input.ControllerId, newtimezone.RecordNo);

                    _configMsgs.Add(new SendConfigMsg { ConfigCommand = ConfigCommand.Insert, DeviceUid = deviceUid });

                    var deviceForAudit = await context.Devices
                        .FirstOrDefaultAsync(d => d.Id == newId);

                    _umsAuditInfo = await AuditHelper.CreateUmsAuditInfoBackground(deviceForAudit, deviceUid, input.DbActionType, context, userId, operatorRegionId);

                    await SendAuditLog();

                    deviceUid = null;
                }

                List<int> idToAdd = new List<int> { newId };

                // Clears this device's pending marker and saves after each device.
                await ClearInProgessList(context, userId, idToAdd);

                await context.SaveChangesAsync();
            }

            if (!_configMsgs.IsNullOrEmpty())
            {
                // All Insert and Remove commands go to the panel in a single batch once every link
                // has been processed.
                await PanelCommsServiceClient.SendMultipleConfigRequestAsync(_configMsgs);
            }

            await ClearInProgessList(context, userId, null);

            await context.SaveChangesAsync();
        }
    }
}
