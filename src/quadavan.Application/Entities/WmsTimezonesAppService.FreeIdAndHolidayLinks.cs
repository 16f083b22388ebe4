/*
 * Finds free timezone record numbers on a controller and lists that controller's timezone-holiday
 * links. Both depend on the same join: a link counts only when its DeviceId points at a device of
 * type Timezone. The instance list narrows results by the current user's permission and regions.
 * The static overload runs the same query on a given DbContext with no user filter.
 */
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.Extensions;
using Abp.Linq.Extensions;
using quadavan.Entities.Dtos;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Shared;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace quadavan.Entities
{
    [AbpAuthorize("Pages.Timezones", "Pages.Controllers")]
    public partial class WmsTimezonesAppService : quadavanHolidaysTimezonesCommonList, IWmsTimezonesAppService
    {
        public async Task<int> GetMaxTimezoneIdByControllerAsync(int controllerId)
        {
            var deviceInfo = await _deviceRepository.GetAsync(controllerId);
            var limits = _serviceResourceManager.GetModelSupportLimitsInfo((PanelModel)deviceInfo.Model.Value);
            // Falls back to 63 when the panel model has no limits entry.
            int maxTimezoneId = limits != null
                ? limits.Max[DeviceType.TimezoneHolidayLink]
                : 63;

            var usedIds = await (from link in _tzLinkRepository.GetAll()
                                 join dev in _deviceRepository.GetAll() on link.DeviceId equals dev.Id
                                 where link.ControllerId == controllerId && (int)dev.Type == (int)DeviceType.Timezone
                                 select link.RecordNo)
                                .ToListAsync();

            // Record numbers 25 through 41 count as taken whether or not a link uses them, so they
            // are never handed out.
            for (int globalId = 25; globalId <= (25 + 17 - 1); globalId++)
            {
                usedIds.Add(globalId);
            }

            // Except keeps the range's ascending order, so the lowest free number wins. With a
            // maximum of 63 and 1, 2 and 25–41 taken, the result is 3. If every number is taken,
            // FirstOrDefault returns 0.
            var missingIds = Enumerable.Range(1, maxTimezoneId).Except(usedIds);
            return missingIds.FirstOrDefault();
        }

        public async Task<List<TimezoneHolidayLink>> GetTimezoneHollidayLinkListAsync(int controllerId)
        {
            // Stores the user id in the shared _userId field.
            _userId = (int)GetCurrentUser().Id;
            var regionIds = await _regionsAppService.GetRegionIdsByOperatorAsync(_userId);
            var currentPermission = await _servicePermissionManager.GetUserLoginPermissionAsync(_userId);

            return await (from link in _tzLinkRepository.GetAll()
                          join dev in _deviceRepository.GetAll() on link.DeviceId equals dev.Id
                          where link.ControllerId == controllerId && (int)dev.Type == (int)DeviceType.Timezone
                          && (currentPermission != null && currentPermission.FullAccess
                              || regionIds.Contains(1) || regionIds.Contains((int)dev.RegionId))
                          select link).ToListAsync();
        }

        /// <summary>
        /// Needs no service instance or signed-in user.
        /// </summary>
        public static async Task<List<TimezoneHolidayLink>> GetTimezoneHollidayLinkListAsync(int controllerId, quadavanDbContext db)
        {
            return await (from link in db.TimezoneHolidayLinks
                          join dev in db.Devices on link.DeviceId equals dev.Id
                          where link.ControllerId == controllerId && (int)dev.Type == (int)DeviceType.Timezone
                          select link).ToListAsync();
        }

    }
}
