/*
 * Loads and saves the configuration of NAC door and lift devices, and finds which devices under
 * the same controller use a given relay address. On save, a combined config object is
 * round-tripped through a config-data handler to get a typed DTO. For each child group (readers,
 * floor inputs, floor outputs), every existing child row is hard-deleted by uid prefix and one new
 * child device is created per item. On load, stored grouped data is read from a DTO or from JSON
 * in a DeviceConfig, passed to an overload, and written back in place. The switch methods route
 * each device type to its load or save routine.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Domain.Repositories;
using Microsoft.Extensions.Logging;
using Abp.Authorization;
using Abp.Application.Services.Dto;

using quadavan.Auditing;
using quadavan.Entities.Common;
using quadavan.Entities.Dtos;
using quadavan.Services.ConfigDataParser;
using quadavan.ServiceCore.Shared;
using Abp.Domain.Uow;
using System;
using Microsoft.EntityFrameworkCore;
using Abp.Localization;
using Abp.Extensions;
using Abp.UI;
using System.Text.Json;
using quadavan.DeviceControls;
using Wms = quadavan.Storage.EntityModels;

namespace quadavan.Entities
{
    public partial class WmsDevicesAppService : quadavanOperationListAppServiceBase<DeviceDto>, IWmsDevicesAppService
    {
        /// <summary>
        /// Logger taken from the shared ServiceLogger when each service instance is created.
        /// </summary>
        protected readonly Microsoft.Extensions.Logging.ILogger _logger = ServiceLogger.Instance.GetLogger();

        /// <summary>
        /// Builds an unsaved child Device for a NAC device; nacDevice.ParentId and
        /// nacDevice.Address must have values, because .Value throws InvalidOperationException on a
        /// null. The child copies the NAC's ParentId rather than pointing at the NAC itself, so it
        /// sits under the same controller, and Enabled stays null unless given.
        /// </summary>
        private Device CreateNacSubDevice(Device nacDevice, DeviceType deviceType, int subDeviceAddress, string name = null, bool? enabled = default)
        {
            // The uid is built from the child type, the NAC's parent and address, and the child
            // address; the save methods delete old children by a "type.parent.address." prefix, so
            // these uids must begin that way for re-saves to replace them.
            var uid = UidHelper.BuildDeviceUid(deviceType, nacDevice.ParentId.Value, nacDevice.Address.Value, subDeviceAddress);
            if (string.IsNullOrEmpty(name))
            {
                // A null or empty name both fall back to the default name derived from the type
                // and uid.
                name = UidHelper.BuildDefaultDeviceName(deviceType, uid);
            }
            return new Device
            {
                Address = subDeviceAddress,
                Name = name,
                DeviceUid = uid,
                Type = deviceType,
                ParentId = nacDevice.ParentId,
                SiteId = nacDevice.SiteId,
                TenantId = nacDevice.TenantId,
                Enabled = enabled,
            };
        }

        /// <summary>
        /// Only NacDoor and NacLift are handled here; any other type leaves the DTO untouched.
        /// </summary>
        private async Task LoadNacDoorLiftConfigDataAsync(CreateOrEditDeviceDtoOutput umsDevice)
        {
            if (umsDevice.Device.Type == DeviceType.NacDoor)
            {
                await LoadNacDoorConfigDataAsync(umsDevice);
            }
            else if (umsDevice.Device.Type == DeviceType.NacLift)
            {
                await LoadNacLiftConfigDataAsync(umsDevice);
            }
        }

        private async Task LoadNacDoorConfigDataAsync(CreateOrEditDeviceDtoOutput umsDevice)
        {
            // Direct cast, so ConfigData must already hold NacDoorGroupedData (or null), or an
            // InvalidCastException is thrown.
            var groupedData = (NacDoorGroupedData)umsDevice.Device.ConfigData;
            // The DTO is mapped to an entity Device so the overload that takes the grouped data
            // can work on the entity type; the result replaces ConfigData on the same DTO.
            var device = ObjectMapper.Map<Device>(umsDevice.Device);

            umsDevice.Device.ConfigData = await this.LoadNacDoorConfigDataAsync(
                device,
                groupedData
            );
        }

        /// <summary>
        /// Works in place on a stored DeviceConfig: nothing happens when the config is null or its
        /// JSON is empty. Otherwise the JSON is deserialized, processed by the grouped-data
        /// overload, and re-serialized back into the same object. Nothing is persisted here.
        /// </summary>
        private async Task LoadNacDoorConfigDataAsync(Device device, DeviceConfig deviceConfig)
        {
            if (deviceConfig != null && !string.IsNullOrEmpty(deviceConfig.ConfigData))
            {
                var groupedData = JsonSerializer.Deserialize<NacDoorGroupedData>(deviceConfig.ConfigData);
                deviceConfig.ConfigData = JsonSerializer.Serialize(
                    await this.LoadNacDoorConfigDataAsync(device, groupedData)
                );
            }
        }

        private async Task LoadNacLiftConfigDataAsync(CreateOrEditDeviceDtoOutput umsDevice)
        {
            // Same cast rule as the door path: ConfigData must be NacLiftGroupedData or null.
            var groupedData = (NacLiftGroupedData)umsDevice.Device.ConfigData;
            var device = ObjectMapper.Map<Device>(umsDevice.Device);

            umsDevice.Device.ConfigData = await this.LoadNacLiftConfigDataAsync(
                device,
                groupedData
            );
        }

        /// <summary>
        /// Lift counterpart of the DeviceConfig overload; it skips null configs and empty JSON, and
        /// rewrites ConfigData in place.
        /// </summary>
        private async Task LoadNacLiftConfigDataAsync(Device device, DeviceConfig deviceConfig)
        {
            if (deviceConfig != null && !string.IsNullOrEmpty(deviceConfig.ConfigData))
            {
                var groupedData = JsonSerializer.Deserialize<NacLiftGroupedData>(deviceConfig.ConfigData);
                deviceConfig.ConfigData = JsonSerializer.Serialize(
                    await this.LoadNacLiftConfigDataAsync(device, groupedData)
                );
            }
        }

        private async Task SaveNacDoorConfigDataAsync(Device umsDevice, object configData)
        {
            var _deviceRepository = this._deviceRepository;
            // Serialising and then parsing through the NacDoorCombined handler turns the loosely
            // typed configData into a NacDoorCombinedDto. If there is no handler, or it serialises
            // to null, nothing is deleted or saved.
            var parser = ConfigDataFactory.Instance.GetHandler(DeviceType.NacDoorCombined);
            var jsonData = parser?.Serialise(configData);
            if (jsonData != null)
            {
                var combinedConfig = (NacDoorCombinedDto)parser.Parse(jsonData);

                // Delete unused readers based on address
                await _deviceRepository.HardDeleteAsync(x => x.DeviceUid.StartsWith($"{(int)DeviceType.NacDoorLiftReader}.{umsDevice.ParentId }.{umsDevice.Address}."));
                // Readers are deleted before this check, so a null Readers list leaves the door
                // with no readers.
                if (combinedConfig.Readers != null)
                {
                    foreach (var item in combinedConfig.Readers)
                    {
                        // Each reader is mapped to NacDoorLiftReaderData and handed, as JSON, with
                        // its new child device to AddSubDeviceConfigAsync; the reader's own name
                        // is passed so the default name applies only when it is empty.
                        var itemData = this.ObjectMapper.Map<NacDoorLiftReaderData>(item);
                        var device = CreateNacSubDevice(umsDevice, DeviceType.NacDoorLiftReader, item.Address, item.Name);
                        await AddSubDeviceConfigAsync(device, JsonSerializer.Serialize(itemData));
                    }
                }
            }
        }

        /// <summary>
        /// Lift version of the door save, with three independent delete-then-recreate passes:
        /// readers, floor inputs and floor outputs. A null list in any group empties that group
        /// without affecting the others.
        /// </summary>
        private async Task SaveNacLiftConfigDataAsync(Device umsDevice, object configData)
        {
            var _deviceRepository = this._deviceRepository;
            // The same serialise-then-parse round trip, this time through the NacLiftCombined
            // handler, yields a NacLiftCombinedDto.
            var parser = ConfigDataFactory.Instance.GetHandler(DeviceType.NacLiftCombined);
            var jsonData = parser?.Serialise(configData);
            if (jsonData != null)
            {
                var combinedConfig = (NacLiftCombinedDto)parser.Parse(jsonData);

                // Delete unused readers based on address
                await _deviceRepository.HardDeleteAsync(x => x.DeviceUid.StartsWith($"{(int)DeviceType.NacDoorLiftReader}.{umsDevice.ParentId }.{umsDevice.Address}."));
                if (combinedConfig.Readers != null)
                {
                    foreach (var item in combinedConfig.Readers)
                    {
                        var itemData = this.ObjectMapper.Map<NacDoorLiftReaderData>(item);
                        var device = CreateNacSubDevice(umsDevice, DeviceType.NacDoorLiftReader, item.Address, item.Name);
                        await AddSubDeviceConfigAsync(device, JsonSerializer.Serialize(itemData));
                    }
                }

                // Delete unused NAC Lift Floor Inputs based on address
                await _deviceRepository.HardDeleteAsync(x => x.DeviceUid.StartsWith($"{(int)DeviceType.NacLiftFloorInput}.{umsDevice.ParentId }.{umsDevice.Address}."));
                if (combinedConfig.MappedInputs != null)
                {
                    foreach (var item in combinedConfig.MappedInputs)
                    {
                        var itemData = this.ObjectMapper.Map<NacLiftFloorInputMappingData>(item);
                        // Floor inputs are created without a name, so each one gets the default
                        // name from its type and uid.
                        var device = CreateNacSubDevice(umsDevice, DeviceType.NacLiftFloorInput, item.Address);
                        await AddSubDeviceConfigAsync(device, JsonSerializer.Serialize(itemData));
                    }
                }

                // Delete unused NAC Lift Floor Outputs based on address
                await _deviceRepository.HardDeleteAsync(x => x.DeviceUid.StartsWith($"{(int)DeviceType.NacLiftFloorOutput}.{umsDevice.ParentId }.{umsDevice.Address}."));
                if (combinedConfig.MappedOutputs != null)
                {
                    foreach (var item in combinedConfig.MappedOutputs)
                    {
                        var itemData = this.ObjectMapper.Map<NacLiftFloorOutputMappingData>(item);
                        // Floor outputs also take default names; their uid prefix uses
                        // NacLiftFloorOutput, so deleting them leaves the floor inputs of the same
                        // address in place.
                        var device = CreateNacSubDevice(umsDevice, DeviceType.NacLiftFloorOutput, item.Address);
                        await AddSubDeviceConfigAsync(device, JsonSerializer.Serialize(itemData));
                    }
                }
            }
        }
        private async Task LoadSubDeviceConfigDataAsync(CreateOrEditDeviceDtoOutput output)
        {
            // Types other than the three listed fall through with no load.
            switch (output.Device.Type)
            {
                case DeviceType.NetAppliance:
                    await this.LoadNacConfigDataAsync(output);
                    break;
                case DeviceType.NacDoor:
                    await LoadNacDoorConfigDataAsync(output);
                    break;
                case DeviceType.NacLift:
                    await LoadNacLiftConfigDataAsync(output);
                    break;
            }
        }
        private async Task SaveSubDeviceConfigDataAsync(Device umsDevice, object configData)
        {
            // Types other than the three listed are saved without any child-device handling.
            switch (umsDevice.Type)
            {
                case DeviceType.NetAppliance:
                    await this.SaveNacConfigDataAsync(umsDevice, configData);
                    break;
                case DeviceType.NacDoor:
                    await SaveNacDoorConfigDataAsync(umsDevice, configData);
                    break;
                case DeviceType.NacLift:
                    await SaveNacLiftConfigDataAsync(umsDevice, configData);
                    break;
            }
        }

        /// <summary>
        /// Fetches and transforms device configuration data for a specific controller.
        /// </summary>
        /// <param name="controllerId">The ID of the controller.</param>
        /// <param name="matchedTypes">List of device types to match.</param>
        private async Task<List<CreateOrEditDeviceDto>> GetDeviceConfigDataAsync(int controllerId, IList<DeviceType> matchedTypes)
        {
            // The inner join leaves out any device that has no DeviceConfig row, and a device with
            // several config rows appears once per row. Only devices directly under controllerId
            // whose type is in matchedTypes are returned.
            var query = from dev in _deviceRepository.GetAll()
                        join cfg in _deviceConfigRepository.GetAll()
                        on dev.Id equals cfg.DeviceId
                        where matchedTypes.Contains(dev.Type)
                        where dev.ParentId == controllerId
                        select new CreateOrEditDeviceDto
                        {
                            Type = dev.Type,
                            Name = dev.Name,
                            Address = dev.Address,
                            ConfigData = cfg.ConfigData
                        };
            return await query.ToListAsync();
        }

        /// <summary>
        /// Builds and returns a UsageInfo object with device details.
        /// </summary>
        /// <param name="fieldName">The field name to be used in the UsageInfo.</param>
        /// <param name="item">The device data item.</param>
        /// <returns>UsageInfo object with device details.</returns>
        private UsageInfo BuildUsageInfo(string fieldName, CreateOrEditDeviceDto item)
        {
            // FormName is the localized text for the enum name of the device type. A null device
            // address becomes 0.
            return new UsageInfo
            {
                FormName = this.L($"{item.Type}"),
                FieldName = this.L(fieldName),
                Address = item.Address.GetValueOrDefault(),
                Description = item.Name,
            };
        }

        /// <summary>
        /// Gets relay usage information for the provided device.
        /// </summary>
        /// <param name="umsDevice">The UMS device data.</param>
        /// <returns>A list of UsageInfo objects representing the relay usage information.</returns>
        private async Task<IList<UsageInfo>> GetRelayUsageInfo(Device umsDevice)
        {
            var result = new List<UsageInfo>();
            // A device with no parent has no controller to search under, so the result is an empty
            // list.
            if (!umsDevice.ParentId.HasValue)
            {
                return result;
            }

            // Only these types can reference a relay: RAS outputs, panel macro inputs and NAC
            // input shunts.
            var matchedTypes = new List<DeviceType>
            {
                DeviceType.RAS,
                DeviceType.PanelMacro,
                DeviceType.PanelMacroMulti,
                DeviceType.NacInputShunt,
            };

            // Bulk device data
            var queryId = umsDevice.ParentId.Value;
            // A single joined query fetches all candidate devices under the controller, rather
            // than one query per type.
            var deviceData = await GetDeviceConfigDataAsync(queryId, matchedTypes);

            foreach (var item in deviceData)
            {
                // If a type has no handler or the parse returns null, that device is skipped.
                var parser = ConfigDataFactory.Instance.GetHandler(item.Type);
                var configData = parser?.Parse((string)item.ConfigData);
                if (configData != null)
                {
                    switch (item.Type)
                    {
                        case DeviceType.RAS:
                            // Compares against the nullable Address, so a relay with no address
                            // matches only a null RasOutput.
                            if (((RasData)configData).RasOutput == umsDevice.Address)
                            {
                                result.Add(BuildUsageInfo("RasRelay", item));
                            }
                            break;
                        case DeviceType.PanelMacro:
                        case DeviceType.PanelMacroMulti:
                            // MacroInputType is a bitmask in which bit 0x01 makes input 1 a relay
                            // input, 0x02 input 2, 0x04 input 3 and 0x08 input 4. For example,
                            // with mask 0x05 and Input1No, Input2No and Input3No all equal to
                            // relay 7, only WhenRelay1 and WhenRelay3 are added. One macro can add
                            // several entries. The relay Address must have a value here, because
                            // the explicit cast of a null int? to ushort throws.
                            if (((PanelMacroData)configData).Input1No == (ushort)umsDevice.Address &&
                                (((PanelMacroData)configData).MacroInputType & 0x01) > 0
                            )
                            {
                                result.Add(BuildUsageInfo("WhenRelay1", item));
                            }
                            if (((PanelMacroData)configData).Input2No == (ushort)umsDevice.Address &&
                                (((PanelMacroData)configData).MacroInputType & 0x02) > 0
                            )
                            {
                                result.Add(BuildUsageInfo("WhenRelay2", item));
                            }
                            if (((PanelMacroData)configData).Input3No == (ushort)umsDevice.Address &&
                                (((PanelMacroData)configData).MacroInputType & 0x04) > 0
                            )
                            {
                                result.Add(BuildUsageInfo("WhenRelay3", item));
                            }
                            if (((PanelMacroData)configData).Input4No == (ushort)umsDevice.Address &&
                                (((PanelMacroData)configData).MacroInputType & 0x08) > 0
                            )
                            {
                                result.Add(BuildUsageInfo("WhenRelay4", item));
                            }
                            break;

                        case DeviceType.NacInputShunt:
                            // The shunt matches when its RelayNo equals the relay's nullable
                            // Address.
                            if (((InputShuntData)configData).RelayNo == umsDevice.Address)
                            {
                                result.Add(BuildUsageInfo("ShuntRelay", item));
                            }
                            break;
                    }
                }
            }
            return result;
        }

        #region Sync OnBoardingData, AlarmGroups and MapElements
        /// <summary>
        /// Per-instance control command, which starts as AntipassbackClear.
        /// </summary>
        private ControlCommand _controllerCommand = ControlCommand.AntipassbackClear;

        /// <summary>
        /// Per-instance list of warning messages, which starts empty.
        /// </summary>
        private List<string> _warnings = new List<string>();

        #endregion //OnBoardingData

        /// <summary>
        /// Stores the injected repositories and services in the class's fields and passes the list
        /// service and custom map repository to the base class.
        /// </summary>
        public WmsDevicesAppService(
            IRepository<Device> deviceRepository,
            IRepository<DeviceConfig> deviceConfigRepository,
            quadavan.IServicePermissionManager servicePermissionManager,
            IRepository<TimezoneHolidayLink> tzLinkRepository,
            IRepository<Site> siteRepository,
            IListAppService listAppService,
            IRepository<CustomMap> customMapRepository,
            IAlarmGroupsAppService alarmGroupsAppService,
            quadavan.DeviceControls.IDeviceControlAppService deviceControlAppService,
            quadavan.IServiceResourceManager serviceResourceManager,
            ILicenseAppService licenseAppService,
            IRepository<DeviceStatus> deviceStatusRepository,
            IRepository<Region> regionRepository,
            IRepository<RegionMap> regionMapRepository,
            IRepository<MapElement> mapElementRepository,
            IRepository<RequestQueue> requestQueueRepository,
            IRepository<AutomationAction> automationActionRepository,
            IRepository<AutomationTrigger> automationTriggerRepository,
            ILocalizationManager localizationManager,
            IUnitOfWorkManager unitOfWorkManager)
            : base(listAppService, customMapRepository)
        {
            _deviceRepository = deviceRepository;
            _deviceConfigRepository = deviceConfigRepository;
            _unitOfWorkManager = unitOfWorkManager;
            _servicePermissionManager = servicePermissionManager;
            _serviceWmsPlusResourceManager = serviceResourceManager;
            _licenseAppService = licenseAppService;
            _alarmGroupsAppService = alarmGroupsAppService;
            _tzLinkRepository = tzLinkRepository;
            _siteRepository = siteRepository;
            _deviceControlAppService = deviceControlAppService;
            _deviceStatusRepository = deviceStatusRepository;
            _regionRepository = regionRepository;
            _mapElementRepository = mapElementRepository;
            _regionMapRepository = regionMapRepository;
            _requestQueueRepository = requestQueueRepository;
            _automationActionRepository = automationActionRepository;
            _automationTriggerRepository = automationTriggerRepository;
            _localizationManager = localizationManager;
            // The audit helper is not injected; it is created here from the localization manager.
            _auditHelper = new AuditHelper(localizationManager);
        }
    }
}
