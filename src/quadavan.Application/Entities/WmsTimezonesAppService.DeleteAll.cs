/*
 * Deletes the current user's mapped timezone records and their timezone–holiday links, then queues
 * one config message per deleted link for the panel comms service. Map rows give item ids, and
 * each id is looked up in Devices. Found rows and their links are removed, and messages collect in
 * the shared _configMsgs field. Every ten ids, ClearInProgessList runs and changes are saved.
 */
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Collections.Extensions;
using Abp.Domain.Repositories;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using quadavan.Services;

namespace quadavan.Entities
{
    public partial class WmsTimezonesAppService : quadavanHolidaysTimezonesCommonList, IWmsTimezonesAppService
    {
        public async Task DeleteAllTimezone()
        {
            using var context = quadavanServiceDbContext.CreateDbContext();

            var recordNos = await context.CustomMaps.Where(x => (int)x.MapType == (int)MapType.Timezone && x.PrimaryId == _userId).Select(x => x.ItemId).ToListAsync();
            _configMsgs = new List<SendConfigMsg>();
            var inProgGroupIDList = new List<int>();
            foreach (var id in recordNos)
            {
                var device = await context.Devices.FirstOrDefaultAsync(x => x.Id == id);

                if (device != null)
                {
                    // The join keeps only links whose DeviceId matches an existing Devices row.
                    var query = await (from link in context.TimezoneHolidayLinks
                                       join dev in context.Devices on link.DeviceId equals dev.Id
                                       where link.DeviceId == id
                                       select link).ToListAsync();

                    foreach (var item in query)
                    {
                        // Messages are built before RemoveRange, from each link's ControllerId and
                        // RecordNo.
                        _configMsgs.Add(new SendConfigMsg
                        {
                            ConfigCommand = ConfigCommand.SendSingleItem,
                            DeviceUid = UidHelper.BuildDeviceUid(DeviceType.Timezone, item.ControllerId, item.RecordNo)
                        });
                    }

                    context.TimezoneHolidayLinks.RemoveRange(query);

                    context.Devices.Remove(device);
                    await RaiseDbActionEventAsync(DeviceType.Cp, DbActionType.Trunc, device.Id, device.Name, _userId, _tenantId, _operatorRegionId);
                }

                // Ids count toward the batch even when no device row was found.
                inProgGroupIDList.Add(id);

                // With 25 ids, saves follow the 10th and 20th; the last 5 removals are saved at
                // the final SaveChangesAsync.
                if (inProgGroupIDList.Count == 10)
                {
                    await ClearInProgessList(context, inProgGroupIDList);
                    inProgGroupIDList.Clear();

                    await context.SaveChangesAsync();
                }
            }

            // This raw SQL runs immediately, bypassing change tracking, and removes all the user's
            // timezone map rows.
            await context.Database.ExecuteSqlInterpolatedAsync($"delete from UmsCustomMap where PrimaryId = {_userId} and MapType = {(int)MapType.Timezone}");
            await context.SaveChangesAsync();

            // Nothing is sent when no links were found.
            if (!_configMsgs.IsNullOrEmpty())
            {
                await PanelCommsServiceClient.SendMultipleConfigRequestAsync(_configMsgs);
            }
        }
    }

    internal class SendUagParam
    {
        public ConfigCommand ConfigCommand { get; set; }

        public string Uid { get; set; }
    }
}
