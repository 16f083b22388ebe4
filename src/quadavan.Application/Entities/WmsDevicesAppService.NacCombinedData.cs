/*
 * Builds combined configuration DTOs for a NAC device by merging already-grouped option sections
 * with the stored configuration of its child devices. Each loader starts a result from the grouped
 * data, then runs one inner join of devices with their config rows. The query keeps rows that
 * share the NAC's ParentId and whose DeviceUid contains a prefix built from the child type, that
 * ParentId and the NAC's Address. Each row's JSON is deserialized into a type-specific DTO,
 * stamped with the device's Address (and often Name), and appended to the matching list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Dynamic.Core;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.Extensions;
using Abp.UI;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using quadavan.Authorization;
using quadavan.Core;
using quadavan.Entities.Dtos;
using Abp.Timing;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.ServiceCore.Shared;
namespace quadavan.Entities
{
    public partial class WmsDevicesAppService : quadavanOperationListAppServiceBase<DeviceDto>, IWmsDevicesAppService
    {
        /// <summary>
        /// Returns general NAC configuration plus seven lists of child items; nothing is written
        /// back to the repositories.
        /// </summary>
        private async Task<NacConfigCombinedDto> LoadNacConfigDataAsync(Device device, NacGroupedData groupedData)
        {
            // When groupedData is null the three option sections stay null, but every list is
            // created empty, so callers can enumerate the lists without null checks even when no
            // children are found.
            var result = new NacConfigCombinedDto
            {
                CommonDgpOptions = groupedData?.CommonDgpOptions,
                OptionsData = groupedData?.OptionsData,
                AdvancedOptionsData = groupedData?.AdvancedOptionsData,
                NacInputMappings = new List<NacInputMappingDto>(),
                NacOutputMappings = new List<NacOutputMappingDto>(),
                NacAssignedRases = new List<NacAssignedRasDto>(),
                NacAssignedDgps = new List<NacAssignedDgpDto>(),
                NacRegions = new List<NacRegionDto>(),
                NacAlarmControlLevels = new List<NacAlarmControlLevelDto>(),
                NacLiftControlLevels = new List<NacLiftControlLevelDto>()
            };

            // Build UID prefixes for direct child devices:
            // DeviceUid pattern: {DeviceType}.{DGP.Address}.{NAC.Address}.{grandchild}
            // e.g. "115.10.2.1", "116.10.2.1"
            var uidInputMapPrefix = $"{(int)DeviceType.NacInputMap}.{device.ParentId}.{device.Address}.";
            // Each prefix is "{type number}.{ParentId}.{Address}." with a trailing dot; for
            // ParentId 10 and Address 2 a prefix reads "{type}.10.2.", and the trailing dot keeps
            // it from also matching a NAC at Address 20 ("{type}.10.20.").
            var uidOutputPrefix = $"{(int)DeviceType.NacOutputMap}.{device.ParentId}.{device.Address}.";
            var uidSubDgpPrefix = $"{(int)DeviceType.NacAssignedDgp}.{device.ParentId}.{device.Address}.";
            var uidSubRasPrefix = $"{(int)DeviceType.NacAssignedRasUnit}.{device.ParentId}.{device.Address}.";
            var uidRegionPrefix = $"{(int)DeviceType.NacRegion}.{device.ParentId}.{device.Address}.";
            var uidAlarmControlPrefix = $"{(int)DeviceType.NacAlarmControl}.{device.ParentId}.{device.Address}.";
            var uidLiftLevelPrefix = $"{(int)DeviceType.NacLiftLevel}.{device.ParentId}.{device.Address}.";

            // Load NAC children with config data
            var childDevices = await _deviceRepository.GetAll()
                .Join(
                    _deviceConfigRepository.GetAll(),
                    dev => dev.Id,
                    cfg => cfg.DeviceId,
                    (dev, cfg) => new
                    {
                        dev,
                        cfg
                    })
                .Where(h => h.dev.ParentId == device.ParentId
                    && h.cfg.ConfigData != null
                    && (h.dev.Type == DeviceType.NacInputMap
                        || h.dev.Type == DeviceType.NacOutputMap
                        || h.dev.Type == DeviceType.NacAssignedRasUnit
                        || h.dev.Type == DeviceType.NacAssignedDgp
                        || h.dev.Type == DeviceType.NacRegion
                        || h.dev.Type == DeviceType.NacAlarmControl
                        || h.dev.Type == DeviceType.NacLiftLevel)
                    && (h.dev.DeviceUid.Contains(uidInputMapPrefix) || h.dev.DeviceUid.Contains(uidOutputPrefix)
                        || h.dev.DeviceUid.Contains(uidSubDgpPrefix) || h.dev.DeviceUid.Contains(uidSubRasPrefix)
                        || h.dev.DeviceUid.Contains(uidRegionPrefix) || h.dev.DeviceUid.Contains(uidAlarmControlPrefix)
                        || h.dev.DeviceUid.Contains(uidLiftLevelPrefix)))
                .Select(h => new { h.dev.Id, h.dev.Type, h.dev.Name, h.dev.Address, h.cfg.ConfigData })
                .ToListAsync();

            // Results come back in no set order because the query has no OrderBy, so each list
            // keeps whatever order the database returns.
            foreach (var sub in childDevices)
            {
                // The try is inside the loop, so a bad child is logged and skipped while the
                // remaining children still load.
                try
                {
                    // The query already limits rows to these seven types; a type not listed here
                    // would fall through and be ignored.
                    switch (sub.Type)
                    {
                        case DeviceType.NacInputMap:
                            var inputConfig = JsonSerializer.Deserialize<NacInputMappingDto>(sub.ConfigData);
                            // Address comes from the device row, not the JSON, so it overrides any
                            // address stored in ConfigData. A null Address makes .Value throw; the
                            // catch below logs it and skips that child.
                            inputConfig.Address = sub.Address!.Value;
                            // Input, output and region entries keep the Name from their JSON,
                            // while the four cases below overwrite Name with the device's Name.
                            result.NacInputMappings!.Add(inputConfig);
                            break;

                        case DeviceType.NacOutputMap:
                            var outputConfig = JsonSerializer.Deserialize<NacOutputMappingDto>(sub.ConfigData);
                            outputConfig.Address = sub.Address!.Value;
                            result.NacOutputMappings!.Add(outputConfig);
                            break;

                        case DeviceType.NacRegion:
                            var regionConfig = JsonSerializer.Deserialize<NacRegionDto>(sub.ConfigData);
                            regionConfig.Address = sub.Address!.Value;
                            result.NacRegions!.Add(regionConfig);
                            break;

                        case DeviceType.NacAssignedRasUnit:
                            var rasConfig = JsonSerializer.Deserialize<NacAssignedRasDto>(sub.ConfigData);
                            rasConfig.Address = sub.Address!.Value;
                            // For this and the next three cases the device Name replaces any name
                            // in ConfigData, so the device row decides the displayed name.
                            rasConfig.Name = sub.Name;
                            result.NacAssignedRases!.Add(rasConfig);
                            break;

                        case DeviceType.NacAssignedDgp:
                            var dgpConfig = JsonSerializer.Deserialize<NacAssignedDgpDto>(sub.ConfigData);
                            dgpConfig.Address = sub.Address!.Value;
                            dgpConfig.Name = sub.Name;
                            result.NacAssignedDgps!.Add(dgpConfig);
                            break;

                        case DeviceType.NacAlarmControl:
                            var alarmControlConfig = JsonSerializer.Deserialize<NacAlarmControlLevelDto>(sub.ConfigData);
                            alarmControlConfig.Address = sub.Address!.Value;
                            alarmControlConfig.Name = sub.Name;
                            result.NacAlarmControlLevels!.Add(alarmControlConfig);
                            break;

                        case DeviceType.NacLiftLevel:
                            var liftLevelConfig = JsonSerializer.Deserialize<NacLiftControlLevelDto>(sub.ConfigData);
                            liftLevelConfig.Address = sub.Address!.Value;
                            liftLevelConfig.Name = sub.Name;
                            result.NacLiftControlLevels!.Add(liftLevelConfig);
                            break;
                    }
                }
                catch (Exception e)
                {
                    // The query only excludes null ConfigData, so an empty string or malformed
                    // JSON makes Deserialize throw and ends up here. JSON "null" yields a null
                    // DTO, and setting Address on it throws into this catch as well. The log
                    // records the enum name of the child type with the message, stack trace and
                    // inner exception.
                    _logger.LogWarning("LoadNacConfigDataAsync exception {0}",$"{Enum.GetName(sub.Type.GetType(), sub.Type)}, {e.Message}\r\n{e.StackTrace}\r\n{e.InnerException}");
                }
            }

            // Children that failed are left out, so a partial result is returned rather than an
            // error.
            return result;
        }

        /// <summary>
        /// Builds door configuration: seven option sections copied from groupedData (null if
        /// groupedData is null) and a Readers list taken from reader child devices.
        /// </summary>
        private async Task<NacDoorCombinedDto> LoadNacDoorReaderDataAsync(Device device, NacDoorGroupedData groupedData)
        {
            var result = new NacDoorCombinedDto
            {
                AccessOptionsData = groupedData?.AccessOptionsData,
                ShuntPassbackEgressData = groupedData?.ShuntPassbackEgressData,
                HardwareOptionsData = groupedData?.HardwareOptionsData,
                AlarmControlData = groupedData?.AlarmControlData,
                OverrideTzSegments = groupedData?.OverrideTzSegments,
                LowSecurityTzSegments = groupedData?.LowSecurityTzSegments,
                EventFlagTriggerData = groupedData?.EventFlagTriggerData,
                Readers = new List<NacDoorLiftReaderDto>()
            };

            // Load child reader devices
            // DeviceUid pattern for readers: {DeviceType}.{DGP.Address}.{NAC.Address}.{Reader.Address}
            // e.g. "44.10.2.3"
            // Load reader children with config data
            var readerPrefix = $"{(int)DeviceType.NacDoorLiftReader}.{device.ParentId}.{device.Address}.";
            // Inner join, so a reader device with no config row is never returned. Matching uses
            // the same ParentId and UID-prefix scheme as the NAC loader, with only the reader
            // type.
            var readerDevices = await _deviceRepository.GetAll()
                .Join(
                    _deviceConfigRepository.GetAll(),
                    dev => dev.Id,
                    cfg => cfg.DeviceId,
                    (dev, cfg) => new
                    {
                        dev,
                        cfg
                    })
                .Where(h => h.dev.ParentId == device.ParentId
                    && h.cfg.ConfigData != null
                    && h.dev.Type == DeviceType.NacDoorLiftReader
                    && h.dev.DeviceUid.Contains(readerPrefix))
                .Select(h => new { h.dev.Id, h.dev.Type, h.dev.Name, h.dev.Address, h.cfg.ConfigData })
                .ToListAsync();

            // Unlike the other two loaders this loop has no try/catch, so malformed JSON, a null
            // DTO or a null Address throws out of the method instead of skipping the reader.
            foreach (var readerDevice in readerDevices)
            {
                // The query already excludes null ConfigData and non-reader types; this check also
                // skips empty strings, which Deserialize would reject.
                if (!string.IsNullOrEmpty(readerDevice.ConfigData) && readerDevice.Type == DeviceType.NacDoorLiftReader)
                {
                    // Address and Name from the device row override the corresponding values in
                    // the JSON.
                    var readerConfig = System.Text.Json.JsonSerializer.Deserialize<NacDoorLiftReaderDto>(readerDevice.ConfigData);
                    readerConfig.Address = readerDevice.Address!.Value;
                    readerConfig.Name = readerDevice.Name;
                    result.Readers!.Add(readerConfig);
                }
            }

            return result;
        }

        /// <summary>
        /// Builds lift configuration: seven option sections from groupedData plus Readers and
        /// DestinationLifts filled from child devices in one query.
        /// </summary>
        private async Task<NacLiftCombinedDto> LoadNacLiftReaderDataAsync(Device device, NacLiftGroupedData groupedData)
        {
            var result = new NacLiftCombinedDto
            {
                AccessOptionsData = groupedData?.AccessOptionsData,
                HardwareOptionsData = groupedData?.HardwareOptionsData,
                AlarmControlData = groupedData?.AlarmControlData,
                OverrideTzSegments = groupedData?.OverrideTzSegments,
                LowSecurityTzSegments = groupedData?.LowSecurityTzSegments,
                LiftReleaseData = groupedData?.LiftReleaseData,
                EventFlagTriggerData = groupedData?.EventFlagTriggerData,
                Readers = new List<NacDoorLiftReaderDto>(),
                DestinationLifts = new List<NacDestinationLiftDto>()
            };

            // Load child reader and destination lift devices
            // DeviceUid pattern for readers: {DeviceType}.{DGP.Address}.{NAC.Address}.{Reader.Address}
            // e.g. "44.10.2.3"
            // DeviceUid pattern for dest lifts: {DeviceType}.{DGP.Address}.{NAC.Address}.{Lift.Address}
            // e.g. "82.10.2.8"
            var readerPrefix = $"{(int)DeviceType.NacDoorLiftReader}.{device.ParentId}.{device.Address}.";
            // The reader prefix matches the door loader's, so a reader stored under this NAC
            // appears in both door and lift results if both loaders are called for it.
            var destLiftPrefix = $"{(int)DeviceType.NacDestinationLift}.{device.ParentId}.{device.Address}.";

            // Load lift child devices with config data
            var liftChildDevices = await _deviceRepository.GetAll()
                .Join(
                    _deviceConfigRepository.GetAll(),
                    dev => dev.Id,
                    cfg => cfg.DeviceId,
                    (dev, cfg) => new
                    {
                        dev,
                        cfg
                    })
                .Where(h => h.dev.ParentId == device.ParentId
                    && h.cfg.ConfigData != null
                    && (h.dev.Type == DeviceType.NacDoorLiftReader || h.dev.Type == DeviceType.NacDestinationLift)
                    && (h.dev.DeviceUid.Contains(readerPrefix) || h.dev.DeviceUid.Contains(destLiftPrefix)))
                .Select(h => new { h.dev.Id, h.dev.Type, h.dev.Name, h.dev.Address, h.cfg.ConfigData })
                .ToListAsync();

            // Each row is routed by its Type, so the two UID prefixes only decide which rows the
            // query returns, not which list a row goes into.
            foreach (var childDevice in liftChildDevices)
            {
                // Empty ConfigData is skipped silently, without a log entry, before
                // deserialization is attempted.
                if (string.IsNullOrEmpty(childDevice.ConfigData))
                    continue;

                // As in the NAC loader, a failure is limited to the one child and the loop carries
                // on.
                try
                {
                    switch (childDevice.Type)
                    {
                        case DeviceType.NacDoorLiftReader:
                            var readerConfig = System.Text.Json.JsonSerializer.Deserialize<NacDoorLiftReaderDto>(childDevice.ConfigData);
                            readerConfig.Address = childDevice.Address!.Value;
                            readerConfig.Name = childDevice.Name;
                            result.Readers!.Add(readerConfig);
                            break;

                        case DeviceType.NacDestinationLift:
                            var destLiftConfig = System.Text.Json.JsonSerializer.Deserialize<NacDestinationLiftDto>(childDevice.ConfigData);
                            destLiftConfig.Address = childDevice.Address!.Value;
                            destLiftConfig.Name = childDevice.Name;
                            result.DestinationLifts!.Add(destLiftConfig);
                            break;
                    }
                }
                catch (Exception e)
                {
                    // This warning carries only the type name and exception message, without the
                    // stack trace or inner exception that the NAC loader logs.
                    _logger.LogWarning("LoadNacLiftReaderDataAsync exception {0}", $"{Enum.GetName(childDevice.Type.GetType(), childDevice.Type)}, {e.Message}");
                }
            }

            // Readers and DestinationLifts are always non-null, but either may be empty when
            // nothing matched or every child failed.
            return result;
        }
    }
}
