/*
 * Reconciles which controllers a timezone device is linked to against the set of controllers
 * staged for the current user in custom map rows. Links to controllers outside that set are
 * removed, and each staged controller that has no link yet gets a new link with a free record
 * number. Each change is logged, raised as an operator event and queued as a config message.
 * Database changes are saved in batches and again at the end, the staged rows are marked done, and
 * the queued messages are then sent to the panels in one call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Authorization;
using Abp.Collections.Extensions;
using Microsoft.EntityFrameworkCore;
using quadavan.Authorization;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCore.Api;
using Microsoft.Extensions.Logging;
using quadavan.ServiceCore;
using quadavan.Services;

namespace quadavan.Entities
{
    public partial class WmsTimezonesAppService
        : quadavanHolidaysTimezonesCommonList, IWmsTimezonesAppService
    {
        public async Task DeleteTimezoneHolidaysLinks()
        {
            // The context is created per call and disposed when the method returns, so every query
            // and save below shares it.
            using var _context = quadavanServiceDbContext.CreateDbContext();
            var timezone = await _context.Devices
                .FirstOrDefaultAsync(x => x.Id == _timezoneId);
            // If no device matches the timezone id, nothing is changed and no messages are sent.
            if (timezone != null)
            {
                // These controller ids are the wanted set; the loops below compare the existing
                // links against it in both directions.
                var itemIds = await _context.CustomMaps.Where(x => x.MapType == CustomMapType.TimezoneControllerMap && x.PrimaryId == _userId).Select(x => x.ItemId).ToListAsync();
                // The list is replaced on each call, so it holds only this run's Remove and Update
                // commands.
                _configMsgs = new List<SendConfigMsg>();
                // The join with Devices keeps only links whose timezone device row exists.
                var timezoneHols = await (from link in _context.TimezoneHolidayLinks
                                    join dev in _context.Devices on link.DeviceId equals dev.Id
                                    where link.DeviceId == _timezoneId
                                    select link).ToListAsync();
                foreach (var link in timezoneHols)
                {
                    if (!itemIds.Contains(link.ControllerId))
                    {
                        _logger.LogInformation("Delete timezone {id} from controller {cid}", _timezoneId, link.ControllerId);
                        string content = $"{L("Deleted")} {timezone.Name} from {L("Controller")} {GetDeviceNameBackground(link.ControllerId, _context)}";
                        await EventServiceClient.RaiseOperatorEventAsync(EventCode.DataChange, _userId, content, _operatorRegionId);

                        _context.TimezoneHolidayLinks.Remove(link);
                        _configMsgs.Add(new SendConfigMsg
                        {
                            ConfigCommand = ConfigCommand.Remove,
                            DeviceUid = UidHelper.BuildDeviceUid(DeviceType.tnaTimezone, link.ControllerId, link.RecordNo),
                        });
                    }
                }
                
                List<int> updateControllerIds = new List<int>();
                foreach (var id in itemIds)
                {
                    // Controllers that already have a link are left alone; only unlinked ones get
                    // a new record.
                    if (timezoneHols.Find(x => x.ControllerId == id) == null)
                    {
                        var controllerRecordNo = await GetNextAvailableNumber(_context, id);
                        // A result of zero or less means no record number was available, so that
                        // controller gets no link, though its id still counts toward the batch
                        // below.
                        if (controllerRecordNo > 0)
                        {
                            _logger.LogInformation("Add timezone {id} to controller {cid}", _timezoneId, id);
                            await EventServiceClient.RaiseOperatorEventAsync(EventCode.DataChange, _userId,
                        $"{L("Added")} {timezone.Name} {L("To")} {L("Controller")} {GetDeviceNameBackground(id, _context)}", _operatorRegionId);

                            await _context.TimezoneHolidayLinks.AddAsync(new TimezoneHolidayLink
                            {
                                RecordNo = controllerRecordNo,
                                ControllerId = id,
                                DeviceId = _timezoneId,
                            });
                            _configMsgs.Add(new SendConfigMsg
                            {
                                ConfigCommand = ConfigCommand.Update,
                                DeviceUid = UidHelper.BuildDeviceUid(DeviceType.tnaTimezone, id, controllerRecordNo),
                            });
                        }
                    }
                    updateControllerIds.Add(id);
                    // Every tenth id triggers a flush; with 23 ids, this runs after the 10th and
                    // the 20th.
                    if (updateControllerIds.Count == 10)
                    {
                        await UpdateCustomMapList(_context, updateControllerIds);
                        updateControllerIds.Clear();
                        await _context.SaveChangesAsync();
                    }
                }
                //update the custom map list
                await _context.Database.ExecuteSqlInterpolatedAsync($"update UmsCustomMap set MapType = {(int)CustomMapType.TimezoneControllerMapDone} where PrimaryId = {_userId} and MapType = {(int)CustomMapType.TimezoneControllerMap}");
                // The raw SQL update runs at once, outside the change tracker; this save then
                // stores the removals and additions still pending. Marking the rows done keeps the
                // next run from treating them as pending.
                await _context.SaveChangesAsync();
                if (!_configMsgs.IsNullOrEmpty())
                {
                    // Messages go out only after the save, so the panels get commands for links
                    // already stored.
                    await PanelCommsServiceClient.SendMultipleConfigRequestAsync(_configMsgs);
                }
            };
        }
    }
}
