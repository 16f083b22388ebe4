/*
 * Picks the lowest unused timezone-holiday record number on a controller, capped by the controller
 * model's timezone limit, or 24 when the model has no limits. One variant reads through the
 * service's repositories and the other through a DbContext the caller passes in. Both run the same
 * join and pick.
 */
using System.Linq;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Extensions;
using Abp.Linq.Extensions;
using Microsoft.EntityFrameworkCore;
using quadavan.ServiceCore.Shared;
using Abp.UI;
using System;
using quadavan.Entities.Dtos;

namespace quadavan.Entities
{
    [AbpAuthorize("Pages.Holidays", "Pages.Controllers")]
    public partial class WmsHolidaysAppService : quadavanHolidaysTimezonesCommonList, IWmsHolidaysAppService
    {
        private async Task<int> GetNextRecordNo(int controllerId)
        {
            var device = await _deviceRepository.GetAsync(controllerId);
            var deviceModelLimits = _serviceResourceManager.GetModelSupportLimitsInfo((PanelModel)device.Model);
            // A model with no limits info falls back to 24 slots.
            int maxTimezoneRecords = deviceModelLimits != null ? deviceModelLimits.Max[DeviceType.Timezone] : 24;

            // Only links on this controller whose linked device has type 103 count as taken;
            // duplicate record numbers do no harm because Except yields distinct values.
            var usedRecordNos = await (from link in _tzLinkRepository.GetAll()
                                       join dev in _deviceRepository.GetAll() on link.DeviceId equals dev.Id
                                       where link.ControllerId == controllerId && (int)dev.Type == 103
                                       select link.RecordNo).ToListAsync();

            // With 24 slots and used {1,2,4} this returns 3; when all of 1..24 are used,
            // FirstOrDefault yields 0, meaning no free number.
            return Enumerable.Range(1, maxTimezoneRecords).Except(usedRecordNos).FirstOrDefault();
        }

        /// <summary>
        /// Variant that queries the given DbContext directly instead of the repositories.
        /// </summary>
        public async Task<int> GetNextRecordNoSync(int controllerId, quadavan.EntityFrameworkCore.quadavanDbContext db)
        {
            // Stays 24 if the device row is missing or its model has no limits.
            int maxTimezoneRecords = 24;
            var device = await db.Devices.FirstOrDefaultAsync(x => x.Id == controllerId);
            if (device != null)
            {
                var limits = _serviceResourceManager.GetModelSupportLimitsInfo((PanelModel)device.Model);
                if (limits != null)
                    maxTimezoneRecords = limits.Max[DeviceType.Timezone];
            }
            var usedRecordNos = await (from link in db.TimezoneHolidayLinks
                                       join dev in db.Devices on link.DeviceId equals dev.Id
                                       where link.ControllerId == controllerId && (int)dev.Type == 103
                                       select link.RecordNo).ToListAsync();
            return Enumerable.Range(1, maxTimezoneRecords).Except(usedRecordNos).FirstOrDefault();
        }
    }
}
