using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public partial class WmsDevicesAppService
    {
        /// <summary>
        /// The holiday types (bits) a timezone holds (those its segments name) or a holiday has,
        /// read from its config; 0 without one.
        /// </summary>
        private async Task<int> GetHolidayTypes(Device device)
        {
            var config = await _deviceConfigRepository.FirstOrDefaultAsync(x => x.DeviceId == device.Id && x.ConfigData != null);
            return GetHolidayTypes(device.Type, config?.ConfigData);
        }

        private static int GetHolidayTypes(DeviceType type, string configData)
        {
            if (string.IsNullOrEmpty(configData))
            {
                return 0;
            }
            if (type == DeviceType.Timezone)
            {
                var segments = JsonSerializer.Deserialize<TimezoneData>(configData)?.Segments;
                return segments == null ? 0 : segments.Aggregate(0, (types, segment) => types | segment.HolidayTypes);
            }
            return JsonSerializer.Deserialize<HolidayData>(configData)?.HolidayTypes ?? 0;
        }

        /// <summary>
        /// The devices of the given type (timezones or holidays) linked to a controller that share
        /// one of the given holiday types.
        /// </summary>
        private async Task<List<int>> GetLinkedIdsOfHolidayTypes(int controllerId, DeviceType type, int holidayTypes)
        {
            var configs = await (from link in _tzLinkRepository.GetAll()
                                 join dev in _deviceRepository.GetAll() on link.DeviceId equals dev.Id
                                 join cfg in _deviceConfigRepository.GetAll() on dev.Id equals cfg.DeviceId
                                 where link.ControllerId == controllerId && dev.Type == type
                                 select new { dev.Id, cfg.ConfigData }).ToListAsync();
            return configs.Where(x => (GetHolidayTypes(type, x.ConfigData) & holidayTypes) != 0).Select(x => x.Id).Distinct().ToList();
        }

        /// <summary>
        /// One row per controller record (a record linked twice is listed once), in record order.
        /// </summary>
        private static void PreFilterAndSort(List<DeviceDto> output)
        {
            var records = new HashSet<int?>();
            output.RemoveAll(x => !records.Add(x.RecordNo));
            output.Sort((a, b) => Comparer<int?>.Default.Compare(a.RecordNo, b.RecordNo));
        }
    }
}
