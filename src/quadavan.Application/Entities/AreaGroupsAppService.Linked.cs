/*
 * Counts how many alarm groups name a given area group in their configuration, and reports that
 * count as the area group's linked devices.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public partial class AreaGroupsAppService
    {
        /// <summary>
        /// An area group is linked from the alarm groups of its controller whose configuration names
        /// it as their area group.
        /// </summary>
        private async Task<UmsDeviceLinkedDto> FindDeviceLinked(UmsDeviceCommonDto areaGroup)
        {
            var output = new UmsDeviceLinkedDto { DeviceLinkInfos = new List<UmsDeviceLinkInfo>() };
            // Anything that is not an area group returns an empty list with LinkedCount left at
            // its default.
            if (areaGroup == null || areaGroup.DeviceType != DeviceType.AreaGroup)
            {
                return output;
            }

            // Alarm groups are searched only under the area group's own controller, where ParentId
            // equals its ControllerId. Each joined config row yields its ConfigData, so an alarm
            // group with two config rows is read twice.
            var alarmGroupConfigs = await _deviceRepository.GetAll()
                .Where(dev => dev.ParentId == areaGroup.ControllerId && dev.Type == DeviceType.AlarmGroup)
                .Join(_deviceConfigRepository.GetAll(), dev => dev.Id, cfg => cfg.DeviceId, (dev, cfg) => cfg.ConfigData)
                .ToListAsync();

            // Empty configs are skipped. Each other config is parsed and counted when its
            // AreaGroup equals the area group's Address, so with Address 3 every alarm group
            // config whose AreaGroup is 3 counts once.
            var count = alarmGroupConfigs
                .Where(configData => !string.IsNullOrEmpty(configData))
                .Count(configData => JsonSerializer.Deserialize<AlarmGroupData>(configData).AreaGroup == areaGroup.Address);

            output.LinkedCount = count;
            // Only a positive count adds a link entry, so an unlinked area group returns an empty
            // list with LinkedCount 0.
            if (count > 0)
            {
                output.DeviceLinkInfos.Add(new UmsDeviceLinkInfo { DeviceType = DeviceType.AlarmGroup, Count = count });
            }
            return output;
        }
    }
}
