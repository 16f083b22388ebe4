/*
 * Deletes each device whose id appears in the current user's holiday id map rows, along with its
 * timezone-holiday links, saving every ten ids and then removing those map rows. Each removed link
 * queues a holiday-delete message in _configHolidays. The queued messages are sent to the panel
 * comms service in one call after the final save.
 */
using Abp.Authorization;
using Abp.UI;
using Abp.Collections.Extensions;
using Abp.Linq.Extensions;
using Abp.Extensions;
using Microsoft.EntityFrameworkCore;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using quadavan.Services;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Shared;
using quadavan.Entities;
using quadavan.Entities.Dtos;

namespace quadavan.Entities
{
    public partial class WmsHolidaysAppService : quadavanHolidaysTimezonesCommonList, IWmsHolidaysAppService
    {
        public async Task DeleteHolidaysAsync()
        {
            using var db = quadavanServiceDbContext.CreateDbContext();


            // These are map rows of type HolidayIdMap owned by _userId, and each ItemId is looked
            // up as a device id below.
            var ids = await db.CustomMaps.Where(x => x.MapType == CustomMapTypes.HolidayIdMap && x.PrimaryId == _userId).Select(x => x.ItemId).ToListAsync();

            var processedIds = new List<int>();

            // The list is reset on each call so that messages from an earlier run are not sent
            // again.
            _configHolidays = new List<SendConfigMsg>();

            foreach (var id in ids)
            {
                var dev = await db.Devices.FirstOrDefaultAsync(x => x.Id == id);

                if (dev != null)
                {
                    // The join keeps only links whose device row exists, and each link produces
                    // one message addressed by its ControllerId and RecordNo.
                    var updateTimezones = await db.TimezoneHolidayLinks.Join(db.Devices, link => link.DeviceId, device => device.Id, (link, device) => new { link, device }).Where(x => x.link.DeviceId == id).Select(x => x.link).ToListAsync();

                    foreach (var item in updateTimezones)
                    {
                        _configHolidays.Add(new SendConfigMsg()
                        {
                           ConfigCommand = ConfigCommand.HolidayDelete,
                           DeviceUid = UidHelper.BuildDeviceUid(DeviceType.Controller, item.ControllerId, item.RecordNo)
                        });
                    }

                    db.TimezoneHolidayLinks.RemoveRange(updateTimezones);

                    db.Devices.Remove(dev);

                    await RaiseDbActionEventAsync(DeviceType.Controller, DbActionType.Deleted, dev.Id, dev.Name, _userId, _tenantId, _operatorRegionId);
                }

                processedIds.Add(id);

                // Ids with no matching device still count here, so every tenth id triggers
                // ClearInProgessList and a save.
                if (processedIds.Count == 10)
                {
                    await ClearInProgessList(db, processedIds);

                    processedIds.Clear();
                    await db.SaveChangesAsync();
                }
            }

            // This SQL runs immediately, outside change tracking, so it executes before the final
            // SaveChangesAsync.
            await db.Database.ExecuteSqlInterpolatedAsync($@"delete from UmsCustomMap where PrimaryId = {_userId} and MapType = {(int)CustomMapTypes.HolidayIdMap}");

            await db.SaveChangesAsync();

            if (!_configHolidays.IsNullOrEmpty())
            {
                await PanelCommsServiceClient.SendMultipleConfigRequestAsync(_configHolidays);
            }
        }
    }
}
