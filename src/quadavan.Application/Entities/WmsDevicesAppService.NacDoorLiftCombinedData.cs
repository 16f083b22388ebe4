using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.Authorization;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public partial class WmsDevicesAppService : quadavanOperationListAppServiceBase<DeviceDto>, IWmsDevicesAppService
    {
#if false // repeat of LoadNacConfigDataAsync in WmsDevicesAppService.NacCombinedData.cs (the copy built)
        private async Task<NacConfigCombinedDto> LoadNacConfigDataAsync(Device device, NacGroupedData groupedData)
        {
            var nacData = new NacConfigCombinedDto();

            if (groupedData != null)
            {
                // copy grouped data from NAC config
                nacData.CommonDgpOptions = groupedData.CommonDgpOptions;
                nacData.OptionsData = groupedData.OptionsData;
                nacData.AdvancedOptionsData = groupedData.AdvancedOptionsData;
            }

            nacData.NacInputMappings = new List<NacInputMappingDto>();
            nacData.NacOutputMappings = new List<NacOutputMappingDto>();
            nacData.NacAssignedRases = new List<NacAssignedRasDto>();
            nacData.NacAssignedDgps = new List<NacAssignedDgpDto>();
            nacData.NacRegions = new List<NacRegionDto>();
            nacData.NacAlarmControlLevels = new List<NacAlarmControlLevelDto>();
            nacData.NacLiftControlLevels = new List<NacLiftControlLevelDto>();
            var uidInputMapPrefix = $"{(int)DeviceType.InputMapping}.{device.ParentId}.{device.Address}.";
            var uidOutputPrefix = $"{(int)DeviceType.OutPut}.{device.ParentId}.{device.Address}.";
            var uidSubDgpPrefix = $"{(int)DeviceType.AssignedDGP}.{device.ParentId}.{device.Address}.";
            var uidSubRasPrefix = $"{(int)DeviceType.AssignedRAS}.{device.ParentId}.{device.Address}.";
            var uidRegionPrefix = $"{(int)DeviceType.Region}.{device.ParentId}.{device.Address}.";
            var uidAlarmControlPrefix = $"{(int)DeviceType.AlarmControlLevel}.{device.ParentId}.{device.Address}.";
            var uidLiftLevelPrefix = $"{(int)DeviceType.LiftControlLevel}.{device.ParentId}.{device.Address}.";

            var utb = await _deviceRepository.GetAll()
                                            .Join(_deviceConfigRepository.GetAll(),
                                                dev => dev.Id,
                                                cfg => cfg.DeviceId,
                                                (dev, cfg) => new { dev, cfg })
                                            .Where(h => h.dev.ParentId == device.ParentId && 
                                                        h.cfg.ConfigData != null &&
                                                        (h.dev.Type == DeviceType.InputMapping ||
                                                        h.dev.Type == DeviceType.OutPut ||
                                                        h.dev.Type == DeviceType.AssignedRAS ||
                                                        h.dev.Type == DeviceType.AssignedDGP ||
                                                        h.dev.Type == DeviceType.Region ||
                                                        h.dev.Type == DeviceType.AlarmControlLevel ||
                                                        h.dev.Type == DeviceType.LiftControlLevel) &&
                                                        (h.dev.DeviceUid.Contains(uidInputMapPrefix) ||
                                                        h.dev.DeviceUid.Contains(uidOutputPrefix) ||
                                                        h.dev.DeviceUid.Contains(uidSubDgpPrefix) ||
                                                        h.dev.DeviceUid.Contains(uidSubRasPrefix) ||
                                                        h.dev.DeviceUid.Contains(uidRegionPrefix) ||
                                                        h.dev.DeviceUid.Contains(uidAlarmControlPrefix) |
                                                        h.dev.DeviceUid.Contains(uidLiftLevelPrefix)))
                                            .Select(h => new { h.dev.Id, h.dev.Type, h.dev.Name, h.dev.Address, h.cfg.ConfigData })
                                            .ToListAsync();

            foreach (var d in utb)
            {
                try
                {
                    switch (d.Type)
                    {
                        case DeviceType.InputMapping:
                            {
                                var inputMapping = JsonSerializer.Deserialize<NacInputMappingDto>(d.ConfigData);
                                inputMapping.Address = d.Address.Value;
                                nacData.NacInputMappings.Add(inputMapping);
                            }
                            break;
                        case DeviceType.OutPut:
                            {
                                var outputMapping = JsonSerializer.Deserialize<NacOutputMappingDto>(d.ConfigData);
                                outputMapping.Address = d.Address.Value;
                                nacData.NacOutputMappings.Add(outputMapping);
                            }
                            break;
                        case DeviceType.Region:
                            {
                                var region = JsonSerializer.Deserialize<NacRegionDto>(d.ConfigData);
                                region.Address = d.Address.Value;
                                nacData.NacRegions.Add(region);
                            }
                            break;
                        case DeviceType.AssignedRAS:
                            {
                                var assignedRas = JsonSerializer.Deserialize<NacAssignedRasDto>(d.ConfigData);
                                assignedRas.Address = d.Address.Value;
                                assignedRas.Name = d.Name;
                                nacData.NacAssignedRases.Add(assignedRas);
                            }
                            break;
                        case DeviceType.AssignedDGP:
                            {
                                var assignedDgp = JsonSerializer.Deserialize<NacAssignedDgpDto>(d.ConfigData);
                                assignedDgp.Address = d.Address.Value;
                                assignedDgp.Name = d.Name;
                                nacData.NacAssignedDgps.Add(assignedDgp);
                            }
                            break;
                        case DeviceType.AlarmControlLevel:
                            {
                                var alarmControlLevel = JsonSerializer.Deserialize<NacAlarmControlLevelDto>(d.ConfigData);
                                alarmControlLevel.Address = d.Address.Value;
                                alarmControlLevel.Name = d.Name;
                                nacData.NacAlarmControlLevels.Add(alarmControlLevel);
                            }
                            break;
                        case DeviceType.LiftControlLevel:
                            {
                                var liftControlLevel = JsonSerializer.Deserialize<NacLiftControlLevelDto>(d.ConfigData);
                                liftControlLevel.Address = d.Address.Value;
                                liftControlLevel.Name = d.Name;
                                nacData.NacLiftControlLevels.Add(liftControlLevel);
                            }
                            break;
                    }
                }
                catch (Exception e)
                {
                    _logger.LogWarning("LoadNacConfigDataAsync exception {0}", $"{Enum.GetName(d.Type.GetType(), d.Type)}, {e.Message}\r\n{e.StackTrace}\r\n{e.InnerException}");
                }
            }

            return nacData;
        }
#endif

        private async Task<NacDoorCombinedDto> LoadNacDoorConfigDataAsync(Device device, NacDoorGroupedData groupedData)
        {
            var nacData = new NacDoorCombinedDto();
            if (groupedData != null)
            {
                // copy grouped data from Door config
                nacData.AccessOptionsData = groupedData.AccessOptionsData;
                nacData.ShuntPassbackEgressData = groupedData.ShuntPassbackEgressData;
                nacData.HardwareOptionsData = groupedData.HardwareOptionsData;
                nacData.AlarmControlData = groupedData.AlarmControlData;
                nacData.OverrideTzSegments = groupedData.OverrideTzSegments;
                nacData.LowSecurityTzSegments = groupedData.LowSecurityTzSegments;
                nacData.EventFlagTriggerData = groupedData.EventFlagTriggerData;
            }
            nacData.Readers = new List<NacDoorLiftReaderDto>();

            var uidReaderPrefix = $"{(int)DeviceType.ReaderDevice}.{device.ParentId}.{device.Address}.";

            var utb = await _deviceRepository.GetAll()
                                            .Join(_deviceConfigRepository.GetAll(),
                                                dev => dev.Id,
                                                cfg => cfg.DeviceId,
                                                (dev, cfg) => new { dev, cfg })
                                            .Where(h => h.dev.ParentId == device.ParentId &&
                                                        h.cfg.ConfigData != null &&
                                                        (h.dev.Type == DeviceType.ReaderDevice &&
                                                        h.dev.DeviceUid.Contains(uidReaderPrefix)))
                                            .Select(h => new { h.dev.Id, h.dev.Type, h.dev.Name, h.dev.Address, h.cfg.ConfigData })
                                            .ToListAsync();

            foreach (var d in utb)
            {
                if (!string.IsNullOrEmpty(d.ConfigData) && d.Type == DeviceType.ReaderDevice)
                {
                    var reader = JsonSerializer.Deserialize<NacDoorLiftReaderDto>(d.ConfigData);
                    reader.Address = d.Address.Value;
                    reader.Name = d.Name;
                    nacData.Readers.Add(reader);
                }
            }

            return nacData;
        }

        private async Task<NacLiftCombinedDto> LoadNacLiftConfigDataAsync(Device device, NacLiftGroupedData groupedData)
        {
            var nacData = new NacLiftCombinedDto();
            if (groupedData != null)
            {
                // copy grouped data from Lift config
                nacData.AccessOptionsData = groupedData.AccessOptionsData;
                nacData.HardwareOptionsData = groupedData.HardwareOptionsData;
                nacData.AlarmControlData = groupedData.AlarmControlData;
                nacData.OverrideTzSegments = groupedData.OverrideTzSegments;
                nacData.LowSecurityTzSegments = groupedData.LowSecurityTzSegments;
                nacData.EventFlagTriggerData = groupedData.EventFlagTriggerData;
            }
            nacData.LiftFloors = new List<NacLiftFloorDto>();

            var uidLiftFloorPrefix = $"{(int)DeviceType.LiftFloors}.{device.ParentId}.{device.Address}.";

            var utb = await _deviceRepository.GetAll()
                                            .Join(_deviceConfigRepository.GetAll(),
                                                dev => dev.Id,
                                                cfg => cfg.DeviceId,
                                                (dev, cfg) => new { dev, cfg })
                                            .Where(h => h.dev.ParentId == device.ParentId &&
                                                        h.cfg.ConfigData != null &&
                                                        (h.dev.Type == DeviceType.LiftFloors &&
                                                            h.dev.DeviceUid.Contains(uidLiftFloorPrefix)))
                                            .Select(h => new { h.dev.Id, h.dev.Type, h.dev.Name, h.dev.Address, h.cfg.ConfigData })
                                            .ToListAsync();

            foreach (var d in utb)
            {
                if (!string.IsNullOrEmpty(d.ConfigData) && d.Type == DeviceType.LiftFloors)
                {
                    var liftFloor = JsonSerializer.Deserialize<NacLiftFloorDto>(d.ConfigData);
                    liftFloor.Address = d.Address.Value;
                    liftFloor.Name = d.Name;
                    nacData.LiftFloors.Add(liftFloor);
                }
            }

            return nacData;
        }
    }
}
