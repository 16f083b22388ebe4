/*
 * Finds which devices under the same controller refer to a given event-flag device's address, and
 * rebuilds a NAC device's child records from its combined configuration. GetChEventUsageInfo loads
 * the parsed config of sibling devices of selected types, plus the controller's summary event
 * flags, and adds one UsageInfo for each field whose value equals the device's address.
 * SaveNacConfigDataAsync serialises the NAC config and parses it back into a combined DTO. For
 * each category it hard-deletes the existing child devices by DeviceUid prefix, then recreates
 * them through AddSubDeviceConfigAsync, which inserts each device before its DeviceConfig row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text.Json;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Collections.Extensions;
using Abp.Domain.Repositories;
using Abp.EntityFrameworkCore;
using Abp.Extensions;
using Abp.Linq.Extensions;
using Abp.UI;
using Microsoft.EntityFrameworkCore;
using quadavan.Auditing;
using quadavan.Authorization;
using quadavan.DeviceControls;
using quadavan.Dto;
using quadavan.Entities.Dtos;
using Abp.Localization;
using quadavan.Authorization.Users;
using quadavan.Configuration;
using quadavan.Services.ConfigDataParser;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Shared;
using quadavan.WebHooks;
using WarningLevels = quadavan.Entities.Dtos.WarningLevels;
using Abp.Domain.Entities;

namespace quadavan.Entities
{
    public partial class WmsDevicesAppService :
        quadavanOperationListAppServiceBase<DeviceDto>,
        IWmsDevicesAppService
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
        private bool _skipSendToPanel = false; // For restored devices which we don't want to send back to panels (as they have just come from there)        
        private bool _controllerTimezoneChanged = false;
        private int _commsOptions = 0;

        // advanced auditing
        private DoorGroupAuditHelper _doorGroupAuditHelper;
        private AreaGroupAuditHelper _areaGroupAuditHelper;

        private List<string> _holidayTypeUids;
        private string _error;

        /// <summary>
        /// Builds the list of places that name umsDevice.Address as an event flag, with a label for
        /// each field. A device with no parent has no controller to search, so the result is then
        /// empty. A single config record can add several entries, because every field is tested on
        /// its own and nothing stops at the first match.
        /// </summary>
        private async Task<IList<UsageInfo>> GetChEventUsageInfo(Device umsDevice)
        {

            var result = new List<UsageInfo>();

            if (umsDevice.ParentId == null)
            {
                return result;
            }

            // 21.07a - extend for CHR non-window sectors
            var types = new List<DeviceType>
            {
                DeviceType.Input,
                DeviceType.Area,
                DeviceType.Rasx00,
                DeviceType.Masx00,
                DeviceType.Exp10,
                DeviceType.Sp10,
                DeviceType.Relay,
                DeviceType.SkeletonCDF
            };

            // Only devices of the listed types under umsDevice's parent are loaded, so a reference
            // from any other device type is never reported.
            var configData = await GetDeviceConfigDataAsync(umsDevice.ParentId.Value, types);

            foreach (var device in configData)
            {
                // 21.07a - NB. parser expects DeviceType.None for ras, region, mga, etc.
                var parser = ConfigDataFactory.Instance.GetHandler(device.Type);
                // The parser is chosen by each record's own type. A missing parser, or a parse
                // that returns null, leaves data null, and that record is skipped.
                var data = parser == null ? null : parser.Parse((string)device.ConfigData);

                if (data == null)
                {
                    continue;
                }

                // Each case casts data to the class that its type's parser is expected to return.
                // Types in the list without a case add nothing.
                switch (device.Type)
                {
                    case DeviceType.SkeletonCDF:
                        var skeletonCdfData = (StandardDoorData)data;
                        // For skeleton door data only the trigger block is checked, and it may be
                        // absent, so it is null-checked before its DoorEventFlag is compared.
                        if (skeletonCdfData.EventFlagTriggerData != null && skeletonCdfData.EventFlagTriggerData.DoorEventFlag == umsDevice.Address)
                            result.Add(BuildUsageInfo("DoorEventFlag", device));
                        break;
                    case DeviceType.Input:
                        // Both programmable event fields are compared separately, so an input that
                        // uses the same flag in both slots gives an Event entry and a SecondEvent
                        // entry.
                        var inputData = (InputData)data;

                        // see getEventFlag
                        if (inputData.E_Programmable == umsDevice.Address)
                            result.Add(BuildUsageInfo("Event", device));

                        if (inputData.E_SecondProgrammable == umsDevice.Address)
                            result.Add(BuildUsageInfo("SecondEvent", device));

                        // see getSecureAlarmEventFlag
                        if (2 == umsDevice.Address && (inputData.InputFlags & 0x02) != 0) result.Add(BuildUsageInfo("SecureAlarm2", device));
                        // These checks and the address-2 check before them tie address N to bit 1
                        // << (N - 1) of InputFlags: address 3 tests 0x04, address 7 tests 0x40,
                        // address 11 tests 0x400 and address 13 tests 0x1000. Address 12 has no
                        // check. Address 8 is labelled Alarm24Hr. Address 1 breaks the pattern by
                        // testing 0x4000 and is labelled ExternalSiren. An entry is added only
                        // when the address matches and that bit is set.
                        if (3 == umsDevice.Address && (inputData.InputFlags & 0x04) != 0) result.Add(BuildUsageInfo("SecureAlarm3", device));
                        if (4 == umsDevice.Address && (inputData.InputFlags & 0x08) != 0) result.Add(BuildUsageInfo("SecureAlarm4", device));
                        if (5 == umsDevice.Address && (inputData.InputFlags & 0x10) != 0) result.Add(BuildUsageInfo("SecureAlarm5", device));
                        if (6 == umsDevice.Address && (inputData.InputFlags & 0x20) != 0) result.Add(BuildUsageInfo("SecureAlarm6", device));
                        if (7 == umsDevice.Address && (inputData.InputFlags & 0x40) != 0) result.Add(BuildUsageInfo("SecureAlarm7", device));
                        if (8 == umsDevice.Address && (inputData.InputFlags & 0x80) != 0) result.Add(BuildUsageInfo("Alarm24Hr", device));
                        if (9 == umsDevice.Address && (inputData.InputFlags & 0x100) != 0) result.Add(BuildUsageInfo("SecureAlarm9", device));
                        if (10 == umsDevice.Address && (inputData.InputFlags & 0x200) != 0) result.Add(BuildUsageInfo("SecureAlarm10", device));
                        if (11 == umsDevice.Address && (inputData.InputFlags & 0x400) != 0) result.Add(BuildUsageInfo("SecureAlarm11", device));
                        // 20.12.05, no longer have secure alarm 12 e.g. 24/72hr event
                        if (13 == umsDevice.Address && (inputData.InputFlags & 0x1000) != 0) result.Add(BuildUsageInfo("AccessAlarm13", device));
                        if (1 == umsDevice.Address && (inputData.InputFlags & 0x4000) != 0) result.Add(BuildUsageInfo("ExternalSiren", device));
                        break;
                    case DeviceType.Area:
                        // Every area event field is compared with the address on its own. An area
                        // that routes, for example, both its siren and its local alarm to the same
                        // flag yields two entries.
                        var areaData = (AreaData)data;

                        // see getEventFlag
                        if (areaData.E_Access == umsDevice.Address)
                            result.Add(BuildUsageInfo("AreaAccessed", device));

                        if (areaData.E_Unsealed == umsDevice.Address)
                            result.Add(BuildUsageInfo("InputUnsealed", device));

                        if (areaData.E_Isolate == umsDevice.Address)
                            result.Add(BuildUsageInfo("InputIsolated", device));

                        // see getAlarmEventFlag
                        if (areaData.E_SecureAlarm == umsDevice.Address)
                            result.Add(BuildUsageInfo("SecureAlarm", device));

                        if (areaData.E_AccessAlarm == umsDevice.Address)
                            result.Add(BuildUsageInfo("AccessAlarm", device));

                        if (areaData.E_Entry == umsDevice.Address)
                            result.Add(BuildUsageInfo("EntryTimer", device));

                        if (areaData.E_Exit == umsDevice.Address)
                            result.Add(BuildUsageInfo("ExitTimer", device));

                        if (areaData.E_LocalAlarm == umsDevice.Address)
                            result.Add(BuildUsageInfo("LocalAlarm", device));

                        if (areaData.E_Warning == umsDevice.Address)
                            result.Add(BuildUsageInfo("WarningTimer", device));

                        if (areaData.E_PreAlarm == umsDevice.Address)
                            result.Add(BuildUsageInfo("PreAlarmTimer", device));

                        if (areaData.E_Siren == umsDevice.Address)
                            result.Add(BuildUsageInfo("Siren", device));

                        if (areaData.E_Camera == umsDevice.Address)
                            result.Add(BuildUsageInfo("Camera", device));
                        break;
                    case DeviceType.Rasx00:
                        // Ras data has two separate places for a door event flag, reported as
                        // DoorEventFlag and DoorEventFlag2. The second sits inside an optional
                        // trigger block, hence the null check.
                        var rasData = (RasData)data;

                        if (rasData.DoorEvent == umsDevice.Address)
                            result.Add(BuildUsageInfo("DoorEventFlag", device));

                        if (rasData.EventFlagTriggerData != null && rasData.EventFlagTriggerData.DoorEventFlag == umsDevice.Address)
                            result.Add(BuildUsageInfo("DoorEventFlag2", device));
                        break;
                    case DeviceType.Masx00:
                        var macroData = (PanelMacroData)data;

                        // The address is cast to ushort before comparison, so only its low 16 bits
                        // count; 65541 would match an input number of 5. For macro input k the
                        // matching bit of MacroInputType (0x0001 for input 1 through 0x0008 for
                        // input 4) must be clear; when it is set, that input number is not counted
                        // as a use of this address.
                        if (macroData.Input1No == (ushort)umsDevice.Address && (macroData.MacroInputType & 0x0001) == 0) result.Add(BuildUsageInfo("WhenEventFlag1", device));
                        if (macroData.Input2No == (ushort)umsDevice.Address && (macroData.MacroInputType & 0x0002) == 0) result.Add(BuildUsageInfo("WhenEventFlag2", device));
                        if (macroData.Input3No == (ushort)umsDevice.Address && (macroData.MacroInputType & 0x0004) == 0) result.Add(BuildUsageInfo("WhenEventFlag3", device));
                        if (macroData.Input4No == (ushort)umsDevice.Address && (macroData.MacroInputType & 0x0008) == 0) result.Add(BuildUsageInfo("WhenEventFlag4", device));

                        // The macro output counts as a use only when OutputType is 0, using the
                        // same ushort truncation as the inputs.
                        if (macroData.OutputNo == (ushort)umsDevice.Address && macroData.OutputType == 0) result.Add(BuildUsageInfo("ActivateEventFlag", device));

                        break;
                    case DeviceType.Exp10:
                        // Exp10 records parse to InputShuntData, whose shunt and warning event
                        // numbers are checked independently.
                        var inputShuntData = (InputShuntData)data;

                        if (inputShuntData.ShuntEvent == umsDevice.Address)
                            result.Add(BuildUsageInfo("ShuntEventFlag", device));

                        if (inputShuntData.WarningEvent == umsDevice.Address)
                            result.Add(BuildUsageInfo("WarningEventFlag", device));
                        break;
                    case DeviceType.Relay:
                        // A relay has a single event number field, so it yields at most one entry.
                        var relayData = (RelayData)data;
                        if (relayData.EventNo == umsDevice.Address)
                            result.Add(BuildUsageInfo("EventFlag", device));
                        break;
                    case DeviceType.Sp10:
                        // Sp10 records parse to AutomationData; the trigger flag and the activated
                        // output flag are reported under different labels.
                        var automationData = (AutomationData)data;

                        if (automationData.E_Trigger == umsDevice.Address)
                            result.Add(BuildUsageInfo("TriggerEventFlag", device));

                        if (automationData.E_Output == umsDevice.Address)
                            result.Add(BuildUsageInfo("ActivateEventFlag", device));
                        break;
                }
            }

            // check summaries; hard-coded but worth a change to do it specifically
            object parsedConfig = await LoadPanelConfigData(umsDevice.ParentId.Value, DeviceType.GpEvent);

            // A null result stays null through the cast and skips the summary checks.
            var sumData = (SummaryEventFlagsData)parsedConfig;

            if (sumData != null)
            {
                // don't need other details sans name for audit
                var controller = await _deviceRepository.FirstOrDefaultAsync(umsDevice.ParentId.Value);
                // Only type, name and address are filled in, enough to name the controller as the
                // place where the summary flag is set. The controller is looked up by the same
                // ParentId used to load the summary config.
                var controllerDevice = new CreateOrEditDeviceDto { Type = DeviceType.GpEvent, Name = controller.Name, Address = controller.Address };

                // Each summary event field is compared independently, so a controller that assigns
                // one flag to several summary events produces one entry per event.
                if (sumData.MainsFailEvent == umsDevice.Address) result.Add(BuildUsageInfo("MainsFail", controllerDevice));
                if (sumData.LowBatteryEvent == umsDevice.Address) result.Add(BuildUsageInfo("LowBattery", controllerDevice));
                if (sumData.FuseFailEvent == umsDevice.Address) result.Add(BuildUsageInfo("FuseFail", controllerDevice));
                if (sumData.TamperEvent == umsDevice.Address) result.Add(BuildUsageInfo("Tamper", controllerDevice));
                if (sumData.SirenFailEvent == umsDevice.Address) result.Add(BuildUsageInfo("SirenFail", controllerDevice));
                if (sumData.DgpIsolatedEvent == umsDevice.Address) result.Add(BuildUsageInfo("DgpIsolated", controllerDevice));
                if (sumData.DgpOffLineEvent == umsDevice.Address) result.Add(BuildUsageInfo("DgpOffLine", controllerDevice));
                if (sumData.AreaSearchRunningEvent == umsDevice.Address) result.Add(BuildUsageInfo("AreaSearchRunning", controllerDevice));
                if (sumData.RasOfflineEvent == umsDevice.Address) result.Add(BuildUsageInfo("RasOffline", controllerDevice));
                if (sumData.DuressEvent == umsDevice.Address) result.Add(BuildUsageInfo("Duress", controllerDevice));
                if (sumData.FilmOutEvent == umsDevice.Address) result.Add(BuildUsageInfo("FilmOut", controllerDevice));
                if (sumData.ReportFailEvent == umsDevice.Address) result.Add(BuildUsageInfo("ReportFail", controllerDevice));
                if (sumData.TestModeEvent == umsDevice.Address) result.Add(BuildUsageInfo("TestMode", controllerDevice));
                if (sumData.AllSecuredEvent == umsDevice.Address) result.Add(BuildUsageInfo("AllSecured", controllerDevice));
                if (sumData.ConsoleTriggeredEvent == umsDevice.Address) result.Add(BuildUsageInfo("ConsoleTriggered", controllerDevice));
                if (sumData.AreaSearchDoneEvent == umsDevice.Address) result.Add(BuildUsageInfo("AreaSearchDone", controllerDevice));
            }

            // An empty list means no reference was found in the types and fields checked here.
            return result;
        }

        /// <summary>
        /// Replaces the DTO's ConfigData in place with what the Device-based overload returns. It
        /// expects ConfigData to already hold NacGroupedData and fails on the cast if it holds
        /// anything else.
        /// </summary>
        private async Task LoadNacConfigDataAsync(CreateOrEditDeviceDtoOutput umsDevice)
        {
            var createSubDevicesData = (NacGroupedData)umsDevice.Device.ConfigData;

            // The overload takes a Device entity, so the DTO is mapped to a new Device for the
            // call. The device and the config it returns are not saved here.
            var dvc = ObjectMapper.Map<Device>(umsDevice.Device);
            umsDevice.Device.ConfigData = await LoadNacConfigDataAsync(dvc, createSubDevicesData);
        }

        private async Task AddSubDeviceConfigAsync(Device umsDevice, string configData)
        {
            // The device row has to be inserted first, because both the region assignment and the
            // config row need its generated id.
            int insertedId = await _deviceRepository.InsertAndGetIdAsync(umsDevice);
            await AssignRegionToDevice(umsDevice, insertedId);

            // then create config
            var deviceConfig = new DeviceConfig();
            // The config row is linked by the new id and takes the device's tenant, so it is
            // stored under the same tenant as its device.
            deviceConfig.DeviceId = insertedId;
            deviceConfig.TenantId = umsDevice.TenantId;
            deviceConfig.ConfigData = configData;
            await _deviceConfigRepository.InsertAsync(deviceConfig);
        }

        /// <summary>
        /// Rebuilds every NAC child device of umsDevice from configData. For each category, it
        /// deletes all existing child devices under this parent and address and then inserts one
        /// new device, with JSON config, for each entry in the combined DTO. If no NAC parser
        /// exists, or serialisation returns null, nothing is deleted or written.
        /// </summary>
        private async Task SaveNacConfigDataAsync(Device umsDevice, object configData)
        {
            try
            {
                IConfigDataParser parser = ConfigDataFactory.Instance.GetHandler(DeviceType.Nac);
                // The null-conditional call makes serialised null when GetHandler returns null,
                // which skips the whole rebuild.
                string serialised = parser?.Serialise(configData);

                if (serialised != null)
                {
                    // Serialising and parsing again turns whatever object was passed in into the
                    // NacConfigCombinedDto shape, whose lists drive the rebuild below.
                    var nacCombinedConfig = (NacConfigCombinedDto)parser.Parse(serialised);

                    // input mappings
                    await _deviceRepository.HardDeleteAsync(x => x.DeviceUid.StartsWith($"{(int)DeviceType.NacInputMapping}.{umsDevice.ParentId}.{umsDevice.Address}."));
                    // The preceding hard delete removes every device whose DeviceUid begins with
                    // "type.parentId.address." and bypasses soft delete. The trailing dot keeps a
                    // NAC at address 1 from matching children of address 12: the prefix "x.5.1."
                    // does not match "x.5.12.". The delete runs even when the list is null, so a
                    // missing list clears that category.
                    if (nacCombinedConfig.NacInputMappings != null)
                    {
                        foreach (var mapping in nacCombinedConfig.NacInputMappings)
                        {
                            var subDevice = CreateNacSubDevice(umsDevice, DeviceType.NacInputMapping, mapping.Address);

                            // Each mapping is mapped to its storage data class and stored as JSON
                            // text in the new device's config row.
                            var subDeviceConfig = ObjectMapper.Map<NacInputMappingData>(mapping);
                            await AddSubDeviceConfigAsync(subDevice, JsonSerializer.Serialize(subDeviceConfig));
                        }
                    }

                    // output mappings
                    await _deviceRepository.HardDeleteAsync(x => x.DeviceUid.StartsWith($"{(int)DeviceType.NacOutputMapping}.{umsDevice.ParentId}.{umsDevice.Address}."));
                    // Output mappings follow the same delete-then-recreate pattern, keyed by the
                    // NacOutputMapping type number.
                    if (nacCombinedConfig.NacOutputMappings != null)
                    {
                        foreach (var mapping in nacCombinedConfig.NacOutputMappings)
                        {
                            var subDevice = CreateNacSubDevice(umsDevice, DeviceType.NacOutputMapping, mapping.Address);

                            var subDeviceConfig = ObjectMapper.Map<NacOutputMappingData>(mapping);
                            await AddSubDeviceConfigAsync(subDevice, JsonSerializer.Serialize(subDeviceConfig));
                        }
                    }

                    // regions
                    await _deviceRepository.HardDeleteAsync(x => x.DeviceUid.StartsWith($"{(int)DeviceType.NacRegion}.{umsDevice.ParentId}.{umsDevice.Address}."));
                    // Regions are deleted by their own type prefix before being recreated, so
                    // re-saving does not leave duplicates behind.
                    if (nacCombinedConfig.NacRegions != null)
                    {
                        foreach (var region in nacCombinedConfig.NacRegions)
                        {
                            // Regions are cast directly to NacRegionData instead of going through
                            // ObjectMapper, so whatever JsonSerializer emits for that object is
                            // what gets stored.
                            var subDeviceConfig = (NacRegionData)region;
                            var subDevice = CreateNacSubDevice(umsDevice, DeviceType.NacRegion, region.Address);

                            await AddSubDeviceConfigAsync(subDevice, JsonSerializer.Serialize(subDeviceConfig));
                        }
                    }

                    // areas and dors
                    await _deviceRepository.HardDeleteAsync(x => x.DeviceUid.StartsWith($"{(int)DeviceType.NacAssignedRas}.{umsDevice.ParentId}.{umsDevice.Address}."));
                    // Assigned RAS entries are also cast directly rather than mapped. Their name
                    // is passed on to the new sub-device.
                    if (nacCombinedConfig.NacAssignedRases != null)
                    {
                        foreach (var ras in nacCombinedConfig.NacAssignedRases)
                        {
                            var subDeviceConfig = (NacAssignedRasData)ras;

                            // areas have arm switch option, therefore need sub-device for touch reader schedules etc.
                            bool isArea = (subDeviceConfig.Options & 0x0001) > 0;
                            // Bit 0x0001 of Options marks the entry as an area, and that flag is
                            // passed to CreateNacSubDevice. Options = 0x0003 gives true; 0x0002
                            // gives false.
                            var subDevice = CreateNacSubDevice(umsDevice, DeviceType.NacAssignedRas, ras.Address, ras.Name, isArea);

                            string subDeviceConfigJson = JsonSerializer.Serialize(subDeviceConfig);
                            await AddSubDeviceConfigAsync(subDevice, subDeviceConfigJson);
                        }
                    }

                    // dgps
                    await _deviceRepository.HardDeleteAsync(x => x.DeviceUid.StartsWith($"{(int)DeviceType.NacAssignedDgp}.{umsDevice.ParentId}.{umsDevice.Address}."));
                    if (nacCombinedConfig.NacAssignedDgps != null)
                    {
                        foreach (var dgp in nacCombinedConfig.NacAssignedDgps)
                        {
                            // DGP entries, unlike RAS entries, go through ObjectMapper, and the
                            // area test reads Options from the mapped data.
                            var subDeviceConfig = ObjectMapper.Map<NacAssignedDgpData>(dgp);

                            // areas have arm switch option, therefore need sub-device for touch reader schedules etc.
                            bool isArea = (subDeviceConfig.Options & 0x0001) > 0;
                            // As with RAS entries, the DGP's name and area flag go to the
                            // sub-device. The area flag uses the same 0x0001 bit.
                            var subDevice = CreateNacSubDevice(umsDevice, DeviceType.NacAssignedDgp, dgp.Address, dgp.Name, isArea);

                            string subDeviceConfigJson = JsonSerializer.Serialize(subDeviceConfig);
                            await AddSubDeviceConfigAsync(subDevice, subDeviceConfigJson);
                        }
                    }

                    // alarm control levels
                    await _deviceRepository.HardDeleteAsync(x => x.DeviceUid.StartsWith($"{(int)DeviceType.NacAlarmControlLevel}.{umsDevice.ParentId}.{umsDevice.Address}."));
                    // Alarm control levels are cleared by their own prefix, then recreated with
                    // their names, one device per level.
                    if (nacCombinedConfig.NacAlarmControlLevels != null)
                    {
                        foreach (var level in nacCombinedConfig.NacAlarmControlLevels)
                        {
                            var subDeviceConfig = ObjectMapper.Map<NacAlarmControlLevelData>(level);
                            var subDevice = CreateNacSubDevice(umsDevice, DeviceType.NacAlarmControlLevel, level.Address, level.Name);

                            await AddSubDeviceConfigAsync(subDevice, JsonSerializer.Serialize(subDeviceConfig));
                        }
                    }

                    // lift control levels
                    await _deviceRepository.HardDeleteAsync(x => x.DeviceUid.StartsWith($"{(int)DeviceType.NacLiftControlLevel}.{umsDevice.ParentId}.{umsDevice.Address}."));
                    // Lift control levels follow the same delete-then-recreate pattern with their
                    // own type number, so they never collide with alarm control levels at the same
                    // address.
                    if (nacCombinedConfig.NacLiftControlLevels != null)
                    {
                        foreach (var level in nacCombinedConfig.NacLiftControlLevels)
                        {
                            var subDeviceConfig = ObjectMapper.Map<NacLiftControlLevelData>(level);
                            var subDevice = CreateNacSubDevice(umsDevice, DeviceType.NacLiftControlLevel, level.Address, level.Name);

                            await AddSubDeviceConfigAsync(subDevice, JsonSerializer.Serialize(subDeviceConfig));
                        }
                    }
                }
            }
            catch (JsonException pe)
            {
                // Any JsonException raised inside the try, during serialisation, parsing or
                // writing sub-device JSON, is rethrown as a UserFriendlyException with code 1 and
                // the original message. Devices already deleted or inserted by earlier steps in
                // the call are not undone here.
                throw new UserFriendlyException(1, pe.Message);
            }
        }
    }
}
