/*
 * Copies a source device's holiday links onto a destination holiday, one controller at a time.
 * MirrorHoliday reads the TimezoneHolidayLink rows for the source device, asks each link's
 * controller for a free record number, inserts a link for the destination and queues a SetData
 * message. Queued messages are sent by a handler registered on the current unit of work, which
 * reads the shared _configHolidays field when the unit of work completes.
 * CheckControllerAssignments runs the same number lookup for _holidayId without inserting
 * anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Microsoft.Extensions.Logging;
using quadavan.Entities.Dtos;
using Abp.Authorization;
using static quadavan.AppConsts;
using Microsoft.EntityFrameworkCore;
using Abp.Collections.Extensions;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Shared;
using Abp.Runtime.Validation;
using Abp.Domain.Uow;

namespace quadavan.Entities
{

    public partial class WmsHolidaysAppService : quadavanHolidaysTimezonesCommonList, IWmsHolidaysAppService
    {
        /// <summary>
        /// Mirrors holidays from source to destination devices.
        /// </summary>
        /// <param name="sourceId">Id of source holiday</param>
        /// <param name="destId">Id of destination holiday</param>
        public async Task MirrorHoliday(int sourceId, int destId)
        {
            // The handler reads _configHolidays when the unit of work completes, not when it is
            // registered, so it sends the list built below once the inserted links have been
            // committed.
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                // A send failure is only logged, so the saved links stay in place even if no panel
                // receives them.
                try
                {
                    if(!_configHolidays.IsNullOrEmpty())
                        await PanelCommsServiceClient.SendMultipleConfigRequestAsync(_configHolidays);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Unable to send holiday configuration to panels");
                }
            };

            _configHolidays = new List<SendConfigMsg>();

            var list = await (from link in _tzLinkRepository.GetAll()
                              join dev in _deviceRepository.GetAll() on link.DeviceId equals dev.Id
                              where link.DeviceId == sourceId
                              select link).ToListAsync();

            foreach (var link in list)
            {
                // A result of zero or less means this controller has no free holiday record left.
                var newId = await GetNextAvailableNumber(link.ControllerId);

                if (newId > 0)
                {
                    _logger.LogInformation($"Add holiday {destId} from controller {link.ControllerId}");

                    // The same newId is used for RecordNo and for the device uid below, so the
                    // message addresses the record just stored.
                    await _tzLinkRepository.InsertOrUpdateAsync(new TimezoneHolidayLink
                    {
                        RecordNo = newId,
                        ControllerId = link.ControllerId,
                        DeviceId = destId
                    });

                    _configHolidays.Add(
                        new SendConfigMsg
                        {
                            ConfigCommand = ConfigCommand.SetData,
                            DeviceUid = UidHelper.BuildDeviceUid(DeviceType.HOLIDAYS, link.ControllerId, newId)
                        });
                }
                else
                {
                    // This flag is only ever set here, never cleared, so one failing controller
                    // marks the whole mirror call.
                    _unableToAssignToControllers = true;
                    _logger.LogWarning($"Unable to add holiday {destId} from controller {link.ControllerId}");
                }
            }
        }

        /// <summary>
        /// Check if controllers are assignable to a holiday
        /// </summary>
        /// <param name="selectedList">List of controller ids to asign a holiday</param>
        /// <returns>True if controllers are assignable</returns>
        private async Task<bool> CheckControllerAssignments(List<int> selectedList)
        {
            var list = await (from link in _tzLinkRepository.GetAll()
                              join dev in _deviceRepository.GetAll() on link.DeviceId equals dev.Id
                              where link.DeviceId == _holidayId
                              select link).ToListAsync();

            foreach (var id in selectedList)
            {
                // Controllers already linked to _holidayId keep their record and need no new
                // number.
                var item = list.Find(item => item.ControllerId == id);

                if (item == null)
                {
                    // Example: for selectedList [3, 7] with a link only for controller 3, only
                    // controller 7 is checked, and a result of 0 returns false.
                    var newId = await GetNextAvailableNumber(id);

                    if (newId <= 0)
                    {
                        return false;
                    }
                }
            }

            return true;
        }
    }
}
