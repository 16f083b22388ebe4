/*
 * Looks up the timezone records linked to a controller address and compares the schedules of two
 * timezones. Names and configs come from joining holiday links to timezone-type devices on
 * controller id and record number, taking the first match. CompareTimezone deserializes both
 * configs' JSON and treats them as equal when each segment of the first matches some segment of
 * the second and the counts agree.
 */
using Abp.Domain.Repositories;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading.Tasks;
using quadavan.Entities.Dtos;
using System.Text.Json;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public abstract class quadavanDeviceTimezoneServiceBase : quadavanCommonAppServiceBase
    {
        protected IRepository<TimezoneHolidayLink> _tzLinkRepository;

        /// <summary>
        /// Addresses 0 and 25 return fixed localized labels without a query; other addresses give
        /// the linked device name, or null when none is linked.
        /// </summary>
        protected async Task<string> GetTimezoneName(int controllerId, int address)
        {
            if (address == 0)
            {
                return L("24HoursActive");
            }
            if (address == 25)
            {
                return L("InService");
            }
            return await (
                from link in _tzLinkRepository.GetAll()
                join dev in _deviceRepository.GetAll() on link.DeviceId equals dev.Id
                where (link.ControllerId == controllerId && link.RecordNo == address && dev.Type == DeviceType.Timezone)
                select dev.Name
                ).FirstOrDefaultAsync();
        }

        protected async Task<UmsDeviceConfigCommon> GetTimezoneConfig(int controllerId, int address)
        {
            var deviceId = (
                from link in _tzLinkRepository.GetAll()
                join dev in _deviceRepository.GetAll() on link.DeviceId equals dev.Id
                where (link.ControllerId == controllerId && link.RecordNo == address && dev.Type == DeviceType.Timezone)
                select dev.Id
                ).FirstOrDefault();
            // No match yields the default id 0, so only a positive id loads a config; otherwise
            // null.
            return deviceId > 0 ? await GetDeviceConfig(deviceId) : null;
        }

        protected async Task<bool> CompareTimezone(int controllerId, int timezoneNo1, int timezoneNo2, int deltaTimeMinute)
        { 
            var timezone1 = await GetTimezoneConfig(controllerId, timezoneNo1);
            var timezone2 = await GetTimezoneConfig(controllerId, timezoneNo2);
            // A missing config or empty JSON on either side counts as a mismatch.
            if (timezone1 != null && timezone2 != null && !string.IsNullOrEmpty(timezone1.ConfigData) && !string.IsNullOrEmpty(timezone2.ConfigData))
            {
                var tz1Data = JsonSerializer.Deserialize<TimezoneData>(timezone1.ConfigData);
                var tz2Data = JsonSerializer.Deserialize<TimezoneData>(timezone2.ConfigData);
                foreach (var seg1 in tz1Data.Segments)
                {
                    if (!tz2Data.Segments.Any(x => CompareTzSegement(x, seg1, deltaTimeMinute)))
                    {
                        return false;
                    }
                }
                // The loop only checks that each first segment has a counterpart in the second, so
                // the count check rejects a second timezone with extra segments.
                return tz1Data.Segments.Count == tz2Data.Segments.Count;
            }
            return false;
        }

        private bool CompareTzSegement(TimezoneSegment seg1, TimezoneSegment seg2, int deltaTimeMinute)
        {
            // Days and holiday types must be equal exactly; only the times get tolerance.
            if (seg1.SegmentDays == seg2.SegmentDays && seg1.HolidayTypes == seg2.HolidayTypes)
            {
                // Times become minutes since midnight, e.g. 08:30 is 510 and 08:40 is 520, a gap
                // of 10 that passes a delta of 15 if the end times also do.
                var seg1StartTime = seg1.StartHour * 60 + seg1.StartMinute;
                var seg1EndTime = seg1.EndHour * 60 + seg1.EndMinute;
                var seg2StartTime = seg2.StartHour * 60 + seg2.StartMinute;
                var seg2EndTime = seg2.EndHour * 60 + seg2.EndMinute;
                if (System.Math.Abs(seg1StartTime - seg2StartTime) <= deltaTimeMinute && System.Math.Abs(seg1EndTime - seg2EndTime) <= deltaTimeMinute)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
