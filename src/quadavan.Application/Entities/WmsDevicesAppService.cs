/*
 * Finds where an event-flag device is referenced in its parent panel's configuration, and saves or
 * loads a device's grouped NAC configuration as separate child device records. The usage search
 * fetches the configs of several device types under the same parent and parses each with the
 * handler that ConfigDataFactory returns for its type. It compares every event-flag field with the
 * device's Address and collects one UsageInfo per match through BuildUsageInfo, then checks the
 * panel's summary event flags the same way. The NAC save path round-trips the config through the
 * AllNacConfigFlag handler into a combined DTO. Then, for each sub-type, it hard-deletes existing
 * child devices under a DeviceUid prefix built from type, parent id and address, and inserts the
 * new ones, each with its own JSON config row.
 */
using Abp.Application.Features;
using Abp.Application.Services;
using Abp.Domain.Repositories;
using Abp.Extensions;
using Abp.Linq.Extensions;
using Abp.Localization;
using Abp.UI;
using quadavan.Auditing;
using quadavan.DeviceControls;
using quadavan.Entities.Dtos;
using quadavan.Features;
using quadavan.ServiceCore.Shared;
using quadavan.Services.ConfigDataParser;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace quadavan.Entities
{
    public partial class WmsDevicesAppService : quadavanOperationListAppServiceBase<DeviceDto>, IWmsDevicesAppService
    {
        protected IRepository<Site> _siteRepository;
        private readonly IServiceResourceManager _serviceWmsPlusResourceManager;
        private ILocalizationManager _localizationManager;
        private readonly ILicenseAppService _licenseAppService;
        private readonly IAlarmGroupsAppService _alarmGroupsAppService;
        protected IRepository<TimezoneHolidayLink> _tzLinkRepository;
        private readonly IDeviceControlAppService _deviceControlAppService;
        private readonly IRepository<DeviceStatus> _deviceStatusRepository;
        private readonly IRepository<Region> _regionRepository;
        private readonly IRepository<MapElement> _mapElementRepository;
        private readonly IRepository<RequestQueue> _requestQueueRepository;
        private readonly IRepository<AutomationAction> _automationActionRepository;
        private readonly IRepository<AutomationTrigger> _automationTriggerRepository;
        private bool _skipSendToPanel;
        private bool _controllerTimezoneChanged;
        private int _commsOptions;
        private DoorGroupAuditHelper _doorGroupAuditHelper;
        private AreaGroupAuditHelper _areaGroupAuditHelper;
        private List<string> _holidayTypeUids;
        private string _error;

        /// <summary>
        /// Returns one UsageInfo for each field that names this device's Address as its event flag,
        /// across the parent's configs and the panel's summary flags. A single config can add
        /// several entries, and the result is an empty list rather than null when nothing matches.
        /// </summary>
        private async Task<IList<UsageInfo>> GetChEventUsageInfo(Device umsDevice)
        {
            var result = new List<UsageInfo>();
            // A device with no parent has no panel whose configs could reference it, so the empty
            // list is returned before any repository call.
            if (!umsDevice.ParentId.HasValue)
            {
                return result;
            }

            // Only configs of these types are fetched, so an event flag referenced from any other
            // device type is not reported.
            var types = new List<DeviceType>
            {
                DeviceType.Input,
                DeviceType.Area,
                DeviceType.Ras,
                DeviceType.PanelMacro,
                DeviceType.InputShunt,
                DeviceType.Automation,
                DeviceType.Relay,
                DeviceType.StandardDoor
            };

            foreach (var config in await GetDeviceConfigDataAsync(umsDevice.ParentId.Value, types))
            {
                // The handler is looked up per config type with 0 as the second argument. A
                // missing handler or a null parse result skips that config instead of failing the
                // whole search.
                var parser = ConfigDataFactory.Instance.GetHandler(config.Type, 0);
                var parsed = parser?.Parse((string)config.ConfigData);
                if (parsed == null)
                {
                    continue;
                }

                switch (config.Type)
                {
                    case DeviceType.StandardDoor:
                        {
                            var door = (StandardDoorData)parsed;
                            // EventFlagTriggerData is optional on doors, so it is null-checked
                            // before its flag is compared.
                            if (door.EventFlagTriggerData != null && door.EventFlagTriggerData.DoorEventFlag == umsDevice.Address)
                            {
                                result.Add(BuildUsageInfo("DoorEventFlag", config));
                            }
                            break;
                        }
                    case DeviceType.Input:
                        {
                            var input = (InputData)parsed;
                            if (input.E_Programmable == umsDevice.Address)
                            {
                                result.Add(BuildUsageInfo("Event", config));
                            }
                            if (input.E_SecondProgrammable == umsDevice.Address)
                            {
                                result.Add(BuildUsageInfo("SecondEvent", config));
                            }
                            // These checks tie fixed addresses to single bits of InputFlags. For
                            // addresses 2 to 11 and 13 the mask is 1 shifted left by address minus
                            // one, so address 5 tests 16. With InputFlags 17 (16 + 1), 17 & 16 is
                            // 16, so SecureAlarm5 is added. Address 12 has no check, and address 1
                            // tests 16384 rather than 1.
                            if (umsDevice.Address == 2 && (input.InputFlags & 2) != 0)
                            {
                                result.Add(BuildUsageInfo("SecureAlarm2", config));
                            }
                            if (umsDevice.Address == 3 && (input.InputFlags & 4) != 0)
                            {
                                result.Add(BuildUsageInfo("SecureAlarm3", config));
                            }
                            if (umsDevice.Address == 4 && (input.InputFlags & 8) != 0)
                            {
                                result.Add(BuildUsageInfo("SecureAlarm4", config));
                            }
                            if (umsDevice.Address == 5 && (input.InputFlags & 16) != 0)
                            {
                                result.Add(BuildUsageInfo("SecureAlarm5", config));
                            }
                            if (umsDevice.Address == 6 && (input.InputFlags & 32) != 0)
                            {
                                result.Add(BuildUsageInfo("SecureAlarm6", config));
                            }
                            if (umsDevice.Address == 7 && (input.InputFlags & 64) != 0)
                            {
                                result.Add(BuildUsageInfo("SecureAlarm7", config));
                            }
                            if (umsDevice.Address == 8 && (input.InputFlags & 128) != 0)
                            {
                                // Address 8 follows the same bit pattern with mask 128 but is
                                // reported under the label Alarm24Hr instead of a SecureAlarm
                                // name.
                                result.Add(BuildUsageInfo("Alarm24Hr", config));
                            }
                            if (umsDevice.Address == 9 && (input.InputFlags & 256) != 0)
                            {
                                result.Add(BuildUsageInfo("SecureAlarm9", config));
                            }
                            if (umsDevice.Address == 10 && (input.InputFlags & 512) != 0)
                            {
                                result.Add(BuildUsageInfo("SecureAlarm10", config));
                            }
                            if (umsDevice.Address == 11 && (input.InputFlags & 1024) != 0)
                            {
                                result.Add(BuildUsageInfo("SecureAlarm11", config));
                            }
                            if (umsDevice.Address == 13 && (input.InputFlags & 4096) != 0)
                            {
                                result.Add(BuildUsageInfo("AccessAlarm13", config));
                            }
                            if (umsDevice.Address == 1 && (input.InputFlags & 16384) != 0)
                            {
                                result.Add(BuildUsageInfo("ExternalSiren", config));
                            }
                            break;
                        }
                    case DeviceType.Area:
                        {
                            var area = (AreaData)parsed;
                            // Each area event field is tested on its own, so an area that uses
                            // this flag for both access and siren yields two entries for the same
                            // config.
                            if (area.E_Access == umsDevice.Address)
                            {
                                result.Add(BuildUsageInfo("AreaAccessed", config));
                            }
                            if (area.E_Unsealed == umsDevice.Address)
                            {
                                result.Add(BuildUsageInfo("InputUnsealed", config));
                            }
                            if (area.E_Isolate == umsDevice.Address)
                            {
                                result.Add(BuildUsageInfo("InputIsolated", config));
                            }
                            if (area.E_SecureAlarm == umsDevice.Address)
                            {
                                result.Add(BuildUsageInfo("SecureAlarm", config));
                            }
                            if (area.E_AccessAlarm == umsDevice.Address)
                            {
                                result.Add(BuildUsageInfo("AccessAlarm", config));
                            }
                            if (area.E_Entry == umsDevice.Address)
                            {
                                result.Add(BuildUsageInfo("EntryTimer", config));
                            }
                            if (area.E_Exit == umsDevice.Address)
                            {
                                result.Add(BuildUsageInfo("ExitTimer", config));
                            }
                            if (area.E_LocalAlarm == umsDevice.Address)
                            {
                                result.Add(BuildUsageInfo("LocalAlarm", config));
                            }
                            if (area.E_Warning == umsDevice.Address)
                            {
                                result.Add(BuildUsageInfo("WarningTimer", config));
                            }
                            if (area.E_PreAlarm == umsDevice.Address)
                            {
                                result.Add(BuildUsageInfo("PreAlarmTimer", config));
                            }
                            if (area.E_Siren == umsDevice.Address)
                            {
                                result.Add(BuildUsageInfo("Siren", config));
                            }
                            if (area.E_Camera == umsDevice.Address)
                            {
                                result.Add(BuildUsageInfo("Camera", config));
                            }
                            break;
                        }
                    case DeviceType.Ras:
                        {
                            var ras = (RasData)parsed;
                            // DoorEvent and the optional trigger data's DoorEventFlag are reported
                            // under different labels so the two uses can be told apart; the
                            // trigger data is null-checked first.
                            if (ras.DoorEvent == umsDevice.Address)
                            {
                                result.Add(BuildUsageInfo("DoorEventFlag", config));
                            }
                            if (ras.EventFlagTriggerData != null && ras.EventFlagTriggerData.DoorEventFlag == umsDevice.Address)
                            {
                                result.Add(BuildUsageInfo("DoorEventFlag2", config));
                            }
                            break;
                        }
                    case DeviceType.PanelMacro:
                        {
                            var macro = (PanelMacroData)parsed;
                            // Macro slot numbers are compared as ushort, so Address is read with
                            // .Value and cast, which means this branch needs Address to hold a
                            // value. A slot counts only when its MacroInputType bit is clear. With
                            // MacroInputType 2 and both Input1No and Input2No equal to the
                            // address, bit 0 is clear so WhenEventFlag1 is added, while bit 1 is
                            // set so WhenEventFlag2 is not.
                            if (macro.Input1No == (ushort)umsDevice.Address.Value && (macro.MacroInputType & 1) == 0)
                            {
                                result.Add(BuildUsageInfo("WhenEventFlag1", config));
                            }
                            if (macro.Input2No == (ushort)umsDevice.Address.Value && (macro.MacroInputType & 2) == 0)
                            {
                                result.Add(BuildUsageInfo("WhenEventFlag2", config));
                            }
                            if (macro.Input3No == (ushort)umsDevice.Address.Value && (macro.MacroInputType & 4) == 0)
                            {
                                result.Add(BuildUsageInfo("WhenEventFlag3", config));
                            }
                            if (macro.Input4No == (ushort)umsDevice.Address.Value && (macro.MacroInputType & 8) == 0)
                            {
                                result.Add(BuildUsageInfo("WhenEventFlag4", config));
                            }
                            // The output slot is matched only when OutputType is exactly 0; any
                            // other output type is ignored even if OutputNo equals the address.
                            if (macro.OutputNo == (ushort)umsDevice.Address.Value && macro.OutputType == 0)
                            {
                                result.Add(BuildUsageInfo("ActivateEventFlag", config));
                            }
                            break;
                        }
                    case DeviceType.InputShunt:
                        {
                            var shunt = (InputShuntData)parsed;
                            // A shunt can use the flag for both its shunt and warning events, and
                            // each use is reported separately.
                            if (shunt.ShuntEvent == umsDevice.Address)
                            {
                                result.Add(BuildUsageInfo("ShuntEventFlag", config));
                            }
                            if (shunt.WarningEvent == umsDevice.Address)
                            {
                                result.Add(BuildUsageInfo("WarningEventFlag", config));
                            }
                            break;
                        }
                    case DeviceType.Relay:
                        {
                            var relay = (RelayData)parsed;
                            if (relay.EventNo == umsDevice.Address)
                            {
                                result.Add(BuildUsageInfo("EventFlag", config));
                            }
                            break;
                        }
                    case DeviceType.Automation:
                        {
                            var automation = (AutomationData)parsed;
                            // Trigger and output are checked separately, so an automation that
                            // both triggers on and activates this flag yields two entries. The
                            // output label is the same one panel macros use.
                            if (automation.E_Trigger == umsDevice.Address)
                            {
                                result.Add(BuildUsageInfo("TriggerEventFlag", config));
                            }
                            if (automation.E_Output == umsDevice.Address)
                            {
                                result.Add(BuildUsageInfo("ActivateEventFlag", config));
                            }
                            break;
                        }
                }
            }

            // Summary flags sit in the parent panel's own config rather than in a child device, so
            // they are loaded separately. A null result skips this whole block.
            var summary = (SummaryEventFlagsData)await LoadPanelConfigData(umsDevice.ParentId.Value, DeviceType.SummaryEventFlags);
            if (summary != null)
            {
                var panel = await _deviceRepository.FirstOrDefaultAsync(umsDevice.ParentId.Value);
                // The summary config has no device record of its own, so a DTO is built from the
                // panel's name and address with type SummaryEventFlags. It is passed to
                // BuildUsageInfo as the owner of every summary match.
                var panelConfig = new CreateOrEditDeviceDto
                {
                    Type = DeviceType.SummaryEventFlags,
                    Name = panel.Name,
                    Address = panel.Address
                };

                // Each summary field is compared independently, so several panel-wide conditions
                // sharing one flag all appear in the result.
                if (summary.MainsFailEvent == umsDevice.Address)
                {
                    result.Add(BuildUsageInfo("MainsFail", panelConfig));
                }
                if (summary.LowBatteryEvent == umsDevice.Address)
                {
                    result.Add(BuildUsageInfo("LowBattery", panelConfig));
                }
                if (summary.FuseFailEvent == umsDevice.Address)
                {
                    result.Add(BuildUsageInfo("FuseFail", panelConfig));
                }
                if (summary.TamperEvent == umsDevice.Address)
                {
                    result.Add(BuildUsageInfo("Tamper", panelConfig));
                }
                if (summary.SirenFailEvent == umsDevice.Address)
                {
                    result.Add(BuildUsageInfo("SirenFail", panelConfig));
                }
                if (summary.DgpIsolatedEvent == umsDevice.Address)
                {
                    result.Add(BuildUsageInfo("DgpIsolated", panelConfig));
                }
                if (summary.DgpOffLineEvent == umsDevice.Address)
                {
                    result.Add(BuildUsageInfo("DgpOffLine", panelConfig));
                }
                if (summary.AreaSearchRunningEvent == umsDevice.Address)
                {
                    result.Add(BuildUsageInfo("AreaSearchRunning", panelConfig));
                }
                if (summary.RasOfflineEvent == umsDevice.Address)
                {
                    result.Add(BuildUsageInfo("RasOffline", panelConfig));
                }
                if (summary.DuressEvent == umsDevice.Address)
                {
                    result.Add(BuildUsageInfo("Duress", panelConfig));
                }
                if (summary.FilmOutEvent == umsDevice.Address)
                {
                    result.Add(BuildUsageInfo("FilmOut", panelConfig));
                }
                if (summary.ReportFailEvent == umsDevice.Address)
                {
                    result.Add(BuildUsageInfo("ReportFail", panelConfig));
                }
                if (summary.TestModeEvent == umsDevice.Address)
                {
                    result.Add(BuildUsageInfo("TestMode", panelConfig));
                }
                if (summary.AllSecuredEvent == umsDevice.Address)
                {
                    result.Add(BuildUsageInfo("AllSecured", panelConfig));
                }
                if (summary.ConsoleTriggeredEvent == umsDevice.Address)
                {
                    result.Add(BuildUsageInfo("ConsoleTriggered", panelConfig));
                }
                if (summary.AreaSearchDoneEvent == umsDevice.Address)
                {
                    result.Add(BuildUsageInfo("AreaSearchDone", panelConfig));
                }
            }

            return result;
        }

        /// <summary>
        /// Replaces the DTO's grouped NAC config with what the entity-based overload loads from it.
        /// ConfigData must already hold a NacGroupedData or the cast throws. The DTO is mapped to a
        /// Device so the overload receives an entity rather than the DTO.
        /// </summary>
        private async Task LoadNacConfigDataAsync(CreateOrEditDeviceDtoOutput umsDevice)
        {
            var groupedData = (NacGroupedData)umsDevice.Device.ConfigData;
            var device = ObjectMapper.Map<Device>(umsDevice.Device);
            var deviceDto = umsDevice.Device;
            // The result is written into the same DTO that umsDevice holds, so the caller sees the
            // loaded data without any return value.
            deviceDto.ConfigData = await LoadNacConfigDataAsync(device, groupedData);
        }

        /// <summary>
        /// The device is inserted first because the config row needs its generated id. The config
        /// row copies the device's TenantId.
        /// </summary>
        private async Task AddSubDeviceConfigAsync(Device umsDevice, string configData)
        {
            var deviceId = await _deviceRepository.InsertAndGetIdAsync(umsDevice);
            var deviceConfig = new DeviceConfig
            {
                DeviceId = deviceId,
                TenantId = umsDevice.TenantId,
                ConfigData = configData
            };
            await _deviceConfigRepository.InsertAsync(deviceConfig);
        }

        /// <summary>
        /// Rebuilds the NAC child devices of umsDevice from configData. For each sub-type, the
        /// existing records under its prefix are hard-deleted and new ones inserted, with no
        /// merging of old and new records.
        /// </summary>
        private async Task SaveNacConfigDataAsync(Device umsDevice, object configData)
        {
            try
            {
                // Serialising and then parsing with the same handler turns whatever object the
                // caller passed into a NacConfigCombinedDto. If no handler exists or serialisation
                // yields null, the method returns before deleting anything.
                var parser = ConfigDataFactory.Instance.GetHandler(DeviceType.AllNacConfigFlag, 0);
                var serialised = parser?.Serialise(configData);
                if (serialised == null)
                {
                    return;
                }

                // The cast expects the handler to parse into NacConfigCombinedDto; any other
                // result throws InvalidCastException, which the JsonException catch below does not
                // handle.
                var nacCombinedConfig = (NacConfigCombinedDto)parser.Parse(serialised);

                // The prefix is type, parent id and address joined by dots, with a trailing dot.
                // For parent 7 and address 3 it is "<type>.7.3.", and the trailing dot keeps it
                // from also matching children of address 30. A null ParentId formats as empty
                // text, giving "<type>..3.". Hard delete removes the rows rather than flagging
                // them.
                await _deviceRepository.HardDeleteAsync(x => x.DeviceUid.StartsWith(string.Format("{0}.{1}.{2}.", (int)DeviceType.NacInputMapping, umsDevice.ParentId, umsDevice.Address)));
                // A null list still leaves the delete above in effect, so that sub-type ends up
                // with no children at all.
                if (nacCombinedConfig.NacInputMappings != null)
                {
                    foreach (var mapping in nacCombinedConfig.NacInputMappings)
                    {
                        var subDevice = CreateNacSubDevice(umsDevice, DeviceType.NacInputMapping, mapping.Address, null, null);
                        var data = ObjectMapper.Map<NacInputMappingData>(mapping);
                        await AddSubDeviceConfigAsync(subDevice, JsonSerializer.Serialize(data));
                    }
                }

                // The same clear-then-rebuild step is repeated for each sub-type, always deleting
                // before inserting so that re-saving does not duplicate records.
                await _deviceRepository.HardDeleteAsync(x => x.DeviceUid.StartsWith(string.Format("{0}.{1}.{2}.", (int)DeviceType.NacOutputMapping, umsDevice.ParentId, umsDevice.Address)));
                if (nacCombinedConfig.NacOutputMappings != null)
                {
                    foreach (var mapping in nacCombinedConfig.NacOutputMappings)
                    {
                        var subDevice = CreateNacSubDevice(umsDevice, DeviceType.NacOutputMapping, mapping.Address, null, null);
                        var data = ObjectMapper.Map<NacOutputMappingData>(mapping);
                        await AddSubDeviceConfigAsync(subDevice, JsonSerializer.Serialize(data));
                    }
                }

                await _deviceRepository.HardDeleteAsync(x => x.DeviceUid.StartsWith(string.Format("{0}.{1}.{2}.", (int)DeviceType.NacRegion, umsDevice.ParentId, umsDevice.Address)));
                if (nacCombinedConfig.NacRegions != null)
                {
                    foreach (var region in nacCombinedConfig.NacRegions)
                    {
                        // Regions and assigned RAS entries become their data types by assignment,
                        // not through ObjectMapper as the other sub-types do.
                        NacRegionData data = region;
                        var subDevice = CreateNacSubDevice(umsDevice, DeviceType.NacRegion, region.Address, null, null);
                        await AddSubDeviceConfigAsync(subDevice, JsonSerializer.Serialize(data));
                    }
                }

                await _deviceRepository.HardDeleteAsync(x => x.DeviceUid.StartsWith(string.Format("{0}.{1}.{2}.", (int)DeviceType.NacAssignedRas, umsDevice.ParentId, umsDevice.Address)));
                if (nacCombinedConfig.NacAssignedRases != null)
                {
                    foreach (var ras in nacCombinedConfig.NacAssignedRases)
                    {
                        NacAssignedRasData data = ras;
                        // Bit 0 of Options sets the sub-device's enabled flag. Options 5 gives 5 &
                        // 1 = 1, so enabled; Options 4 gives 0, so disabled. Mappings and regions
                        // pass null for both name and enabled.
                        var enabled = (data.Options & 1) > 0;
                        var subDevice = CreateNacSubDevice(umsDevice, DeviceType.NacAssignedRas, ras.Address, ras.Name, enabled);
                        var json = JsonSerializer.Serialize(data);
                        await AddSubDeviceConfigAsync(subDevice, json);
                    }
                }

                await _deviceRepository.HardDeleteAsync(x => x.DeviceUid.StartsWith(string.Format("{0}.{1}.{2}.", (int)DeviceType.NacAssignedDgp, umsDevice.ParentId, umsDevice.Address)));
                if (nacCombinedConfig.NacAssignedDgps != null)
                {
                    foreach (var dgp in nacCombinedConfig.NacAssignedDgps)
                    {
                        var data = ObjectMapper.Map<NacAssignedDgpData>(dgp);
                        // Assigned DGPs are mapped with ObjectMapper but take their enabled flag
                        // from Options bit 0, like RAS entries.
                        var enabled = (data.Options & 1) > 0;
                        var subDevice = CreateNacSubDevice(umsDevice, DeviceType.NacAssignedDgp, dgp.Address, dgp.Name, enabled);
                        var json = JsonSerializer.Serialize(data);
                        await AddSubDeviceConfigAsync(subDevice, json);
                    }
                }

                await _deviceRepository.HardDeleteAsync(x => x.DeviceUid.StartsWith(string.Format("{0}.{1}.{2}.", (int)DeviceType.NacAlarmControlLevel, umsDevice.ParentId, umsDevice.Address)));
                if (nacCombinedConfig.NacAlarmControlLevels != null)
                {
                    foreach (var level in nacCombinedConfig.NacAlarmControlLevels)
                    {
                        var data = ObjectMapper.Map<NacAlarmControlLevelData>(level);
                        // Control levels pass their Name but leave the enabled flag null.
                        var subDevice = CreateNacSubDevice(umsDevice, DeviceType.NacAlarmControlLevel, level.Address, level.Name, null);
                        await AddSubDeviceConfigAsync(subDevice, JsonSerializer.Serialize(data));
                    }
                }

                await _deviceRepository.HardDeleteAsync(x => x.DeviceUid.StartsWith(string.Format("{0}.{1}.{2}.", (int)DeviceType.NacLiftControlLevel, umsDevice.ParentId, umsDevice.Address)));
                if (nacCombinedConfig.NacLiftControlLevels != null)
                {
                    foreach (var level in nacCombinedConfig.NacLiftControlLevels)
                    {
                        var data = ObjectMapper.Map<NacLiftControlLevelData>(level);
                        var subDevice = CreateNacSubDevice(umsDevice, DeviceType.NacLiftControlLevel, level.Address, level.Name, null);
                        await AddSubDeviceConfigAsync(subDevice, JsonSerializer.Serialize(data));
                    }
                }
            }
            catch (JsonException ex)
            {
                // A JsonException from the handler or from serialising a sub-device's data reaches
                // the client as a UserFriendlyException with code 1 and the parser's message.
                throw new UserFriendlyException(1, ex.Message);
            }
        }
    }
}
