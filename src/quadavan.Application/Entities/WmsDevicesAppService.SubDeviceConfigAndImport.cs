/*
 * Manages the sub-devices and stored configuration of NAC door and NAC lift devices, finds which
 * macros and RAS entries on the same controller use a given relay address, and handles device
 * import, renaming and holiday-type updates. The load and save dispatchers switch on the device
 * type. Saving turns the incoming object into a typed combined DTO through a ConfigDataFactory
 * handler, hard-deletes the old sub-devices by UID prefix and recreates each one through
 * CreateNacSubDevice and AddSubDeviceConfigAsync. ModifyDeviceInfo and UpdateHolidayTypes register
 * unit-of-work Completed handlers and fill the shared fields _configUid and _holidayTypeUids.
 */
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Collections.Extensions;
using Abp.Domain.Repositories;
using Abp.Linq.Extensions;
using Abp.UI;
using Castle.Core.Logging;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.Entities.Common;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using quadavan.Services;
using quadavan.Services.ConfigDataParser;
using quadavan.Authorization;

namespace quadavan.Entities
{
    public partial class WmsDevicesAppService : quadavanOperationListAppServiceBase<DeviceDto>, IWmsDevicesAppService
    {
        /// <summary>
        /// Builds a new, unsaved Device for a reader or floor mapping under a NAC device. It takes
        /// ParentId, SiteId, TenantId and RegionId from the NAC device, so the sub-device sits
        /// under the same controller as the NAC rather than under the NAC itself. The UID combines
        /// type, controller id, NAC address and sub-address. Enabled stays null unless a value is
        /// passed.
        /// </summary>
        private Device CreateNacSubDevice(Device nacDevice, DeviceType deviceType, int subDeviceAddress, string name = null, bool? enabled = null)
        {
            // ParentId.Value and Address.Value throw InvalidOperationException if the NAC device
            // has no parent or no address.
            var deviceUid = UidHelper.BuildDeviceUid(deviceType, nacDevice.ParentId.Value, nacDevice.Address.Value, subDeviceAddress);

            // A null or empty name falls back to a default derived from the type and the new UID.
            if (string.IsNullOrEmpty(name))
            {
                name = UidHelper.BuildDefaultDeviceName(deviceType, deviceUid);
            }

            return new Device
            {
                Address = subDeviceAddress,
                Name = name,
                DeviceUid = deviceUid,
                Type = deviceType,
                ParentId = nacDevice.ParentId,
                SiteId = nacDevice.SiteId,
                TenantId = nacDevice.TenantId,
                Enabled = enabled,
                RegionId = nacDevice.RegionId
            };
        }

        #region NacDoorLift
        /// <summary>
        /// Any device type other than NacDoor or NacLift is left untouched.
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

        /// <summary>
        /// The cast throws InvalidCastException if ConfigData holds any type other than
        /// NacDoorGroupedData. The DTO is mapped to a Device entity because the loader takes an
        /// entity, and the result replaces ConfigData on the same output object.
        /// </summary>
        private async Task LoadNacDoorConfigDataAsync(CreateOrEditDeviceDtoOutput umsDevice)
        {
            var nacDoorConfig = (NacDoorGroupedData)umsDevice.Device.ConfigData;

            var device = ObjectMapper.Map<Device>(umsDevice.Device);

            umsDevice.Device.ConfigData = await LoadNacDoorConfigDataAsync(device, nacDoorConfig);
        }

        /// <summary>
        /// Handles the stored form, where ConfigData is a JSON string. The string is deserialized,
        /// enriched by the same loader and written back as JSON into the same DeviceConfig
        /// instance. A null config or an empty string leaves it unchanged.
        /// </summary>
        private async Task LoadNacDoorConfigDataAsync(Device device, DeviceConfig deviceConfig)
        {
            if (deviceConfig != null && !string.IsNullOrEmpty(deviceConfig.ConfigData))
            {
                NacDoorGroupedData nacDoorConfig = JsonSerializer.Deserialize<NacDoorGroupedData>(deviceConfig.ConfigData);
                deviceConfig.ConfigData = JsonSerializer.Serialize(await LoadNacDoorConfigDataAsync(device, nacDoorConfig));
            }
        }
        #endregion

        #region nacLift
        /// <summary>
        /// Lift counterpart of the door loader. The cast throws if ConfigData is not
        /// NacLiftGroupedData, and GetNacLiftCombinedData produces the replacement value.
        /// </summary>
        private async Task LoadNacLiftConfigDataAsync(CreateOrEditDeviceDtoOutput umsDevice)
        {
            var nacLiftConfig = (NacLiftGroupedData)umsDevice.Device.ConfigData;

            var device = ObjectMapper.Map<Device>(umsDevice.Device);

            umsDevice.Device.ConfigData = await GetNacLiftCombinedData(device, nacLiftConfig);
        }

        /// <summary>
        /// Same JSON round trip as the door overload, using GetNacLiftCombinedData. A null config
        /// or an empty string leaves it unchanged.
        /// </summary>
        private async Task LoadNacLiftConfigDataAsync(Device device, DeviceConfig deviceConfig)
        {
            if (deviceConfig != null && !string.IsNullOrEmpty(deviceConfig.ConfigData))
            {
                NacLiftGroupedData nacLiftConfig = JsonSerializer.Deserialize<NacLiftGroupedData>(deviceConfig.ConfigData);
                deviceConfig.ConfigData = JsonSerializer.Serialize(await GetNacLiftCombinedData(device, nacLiftConfig));
            }
        }
        #endregion

        #region Save
        /// <summary>
        /// Serialising through the NacDoorCombined handler and parsing the JSON back turns whatever
        /// object the caller passed into a typed NacDoorCombinedDto. If no handler exists or
        /// serialising yields null, nothing is deleted or saved.
        /// </summary>
        private async Task SaveNacDoorConfigDataAsync(Device umsDevice, object configData)
        {
            var handler = ConfigDataFactory.Instance.GetHandler(DeviceType.NacDoorCombined, (int)ConfigCommand.Get);
            var json = handler?.Serialise(configData);

            if (json != null)
            {
                var combinedConfig = (NacDoorCombinedDto)handler.Parse(json);

                // Delete existing sub-devices - Need to always purge old config data because node may have been deleted, therefore we cannot rely on appropriate device being available
                await _deviceRepository.HardDeleteAsync(x => x.DeviceUid.StartsWith(string.Format("{0}.{1}.{2}.", (int)DeviceType.NacReader, umsDevice.ParentId, umsDevice.Address)));

                #region NacReaders
                // The prefix deleted above ends with a dot, so for controller 5 the NAC at address
                // 3 removes UIDs starting "<type>.5.3." but not those of a NAC at address 31,
                // which start "<type>.5.31.". When Readers is null the readers are only deleted
                // and none are recreated.
                if (combinedConfig.Readers != null)
                {
                    // Each reader becomes a new Device, and its mapped reader data goes to
                    // AddSubDeviceConfigAsync as JSON. The reader's own Name is used, or the
                    // default name when it is empty.
                    foreach (var reader in combinedConfig.Readers)
                    {
                        var readerData = ObjectMapper.Map<NacDoorLiftReaderData>(reader);

                        var readerNode = CreateNacSubDevice(umsDevice, DeviceType.NacReader, reader.Address, reader.Name);

                        await AddSubDeviceConfigAsync(readerNode, JsonSerializer.Serialize(readerData));
                    }
                }
                #endregion

            }
        }

        /// <summary>
        /// Works like the door save but manages three groups of sub-devices: readers, floor input
        /// mappings and floor output mappings. Each group is purged by its type-specific UID prefix
        /// before it is recreated, so entries dropped from the new config do not survive.
        /// </summary>
        private async Task SaveNacLiftConfigDataAsync(Device umsDevice, object configData)
        {
            var handler = ConfigDataFactory.Instance.GetHandler(DeviceType.NacLiftCombined, (int)ConfigCommand.Get);
            var json = handler?.Serialise(configData);

            if (json != null)
            {
                var combinedConfig = (NacLiftCombinedDto)handler.Parse(json);

                // Delete existing sub-devices - Need to always purge old config data because node may have been deleted, therefore we cannot rely on appropriate device being available
                await _deviceRepository.HardDeleteAsync(x => x.DeviceUid.StartsWith(string.Format("{0}.{1}.{2}.", (int)DeviceType.NacReader, umsDevice.ParentId, umsDevice.Address)));
                // Input mappings are purged together with the readers. Output mappings are purged
                // later, just before they are rebuilt.
                await _deviceRepository.HardDeleteAsync(x => x.DeviceUid.StartsWith(string.Format("{0}.{1}.{2}.", (int)DeviceType.NacFloorInputMapping, umsDevice.ParentId, umsDevice.Address)));
                

                #region NacReaders
                if (combinedConfig.Readers != null)
                {
                    foreach (var reader in combinedConfig.Readers)
                    {
                        var readerData = ObjectMapper.Map<NacDoorLiftReaderData>(reader);

                        var readerNode = CreateNacSubDevice(umsDevice, DeviceType.NacReader, reader.Address, reader.Name);

                        await AddSubDeviceConfigAsync(readerNode, JsonSerializer.Serialize(readerData));
                    }
                }
                #endregion

                #region NacInputs (Floors)

                // Floor Multiplexer inputs
                if (combinedConfig.MappedInputs != null)
                {
                    foreach (var mappedInput in combinedConfig.MappedInputs)
                    {
                        var inputData = ObjectMapper.Map<NacLiftFloorInputMappingData>(mappedInput);

                        // No name is passed, so every input mapping gets the default name built
                        // from its UID.
                        var inputNode = CreateNacSubDevice(umsDevice, DeviceType.NacFloorInputMapping, mappedInput.Address);

                        await AddSubDeviceConfigAsync(inputNode, JsonSerializer.Serialize(inputData));
                    }
                }

                #endregion

                #region NacOutputs (External Floor Selectors)

                // Delete existing sub-devices - Need to always purge old config data because node may have been deleted, therefore we cannot rely on appropriate device being available
                await _deviceRepository.HardDeleteAsync(x => x.DeviceUid.StartsWith(string.Format("{0}.{1}.{2}.", (int)DeviceType.NacFloorOutputMapping, umsDevice.ParentId, umsDevice.Address)));

                // Ext Floor Selectors outputs
                if (combinedConfig.MappedOutputs != null)
                {
                    // Output mappings follow the same pattern, also with default names. A null
                    // MappedOutputs still leaves the earlier purge in effect.
                    foreach (var mappedOutput in combinedConfig.MappedOutputs)
                    {
                        var outputData = ObjectMapper.Map<NacLiftFloorOutputMappingData>(mappedOutput);

                        var outputNode = CreateNacSubDevice(umsDevice, DeviceType.NacFloorOutputMapping, mappedOutput.Address);

                        await AddSubDeviceConfigAsync(outputNode, JsonSerializer.Serialize(outputData));
                    }
                }


                #endregion

            }
        }

        /// <summary>
        /// Unlike LoadNacDoorLiftConfigDataAsync, this dispatcher also covers RasLine. All other
        /// types pass through with their config unchanged.
        /// </summary>
        private async Task LoadSubDeviceConfigDataAsync(CreateOrEditDeviceDtoOutput output)
        {
            switch (output.Device.Type)
            {
                case DeviceType.RasLine:
                    await LoadNacConfigDataAsync(output);
                    break;
                case DeviceType.NacDoor:
                    await LoadNacDoorConfigDataAsync(output);
                    break;
                case DeviceType.NacLift:
                    await LoadNacLiftConfigDataAsync(output);
                    break;
            }
        }



        /// <summary>
        /// Counterpart of the load dispatcher for saving. Types other than RasLine, NacDoor and
        /// NacLift are ignored without error.
        /// </summary>
        private async Task SaveSubDeviceConfigDataAsync(Device umsDevice, object configData)
        {
            // Save main config
            switch (umsDevice.Type)
            {
                case DeviceType.RasLine:
                    await SaveNacConfigDataAsync(umsDevice, configData);
                    break;
                case DeviceType.NacDoor:
                    await SaveNacDoorConfigDataAsync(umsDevice, configData);
                    break;
                case DeviceType.NacLift:
                    await SaveNacLiftConfigDataAsync(umsDevice, configData);
                    break;


            }
        }

        #endregion

        /// <summary>
        /// The inner join keeps only devices that have a config row. A device with several config
        /// rows appears once per row. Contains on the list becomes an SQL IN filter in EF Core. The
        /// task is returned without awaiting, and ConfigData holds the raw stored string.
        /// </summary>
        private Task<List<CreateOrEditDeviceDto>> GetDeviceConfigDataAsync(int controllerId, IList<DeviceType> matchedTypes)
        {
            var query = _deviceRepository.GetAll()
                .Join(_deviceConfigRepository.GetAll(),
                      dev => dev.Id,
                      cfg => cfg.DeviceId,
                      (dev, cfg) => new { dev, cfg })
                .Where(x => matchedTypes.Contains(x.dev.Type) && x.dev.ParentId == controllerId)
                .Select(x => new CreateOrEditDeviceDto
                {
                    Type = x.dev.Type,
                    Name = x.dev.Name,
                    Address = x.dev.Address,
                    ConfigData = x.cfg.ConfigData
                });

            return query.ToListAsync();
        }

        /// <summary>
        /// The form name is the localised declared name of the device type. A null Address becomes
        /// 0.
        /// </summary>
        private UsageInfo BuildUsageInfo(string fieldName, CreateOrEditDeviceDto item)
        {
            return new UsageInfo
            {
                FormName = L(item.Type.DeclaredName()),
                FieldName = L(fieldName),
                Address = item.Address.GetValueOrDefault(),
                Description = item.Name
            };
        }

        /// <summary>
        /// Lists every RAS, panel macro, input macro and output macro under the same controller
        /// whose config refers to this device's address as a relay. One config can add several
        /// entries. A device with no ParentId gets an empty list, and configs with no handler or no
        /// parsed data are skipped.
        /// </summary>
        private async Task<IList<UsageInfo>> GetRelayUsageInfo(Device umsDevice)
        {
            var result = new List<UsageInfo>();

            if (umsDevice.ParentId is null)
            {
                return result;
            }

            var matchedTypes = new List<DeviceType>
                {
                    DeviceType.Ras,
                    DeviceType.OutputMacro,
                    DeviceType.InputMacro,
                    DeviceType.PanelMacro
                };

            // Only devices under the same controller are checked, so configs on other controllers
            // never match.
            var deviceConfigs = await GetDeviceConfigDataAsync(umsDevice.ParentId.Value, matchedTypes);

            foreach (var deviceConfig in deviceConfigs)
            {
                var handler = ConfigDataFactory.Instance.GetHandler(deviceConfig.Type, (int)ConfigCommand.Get);
                var configData = handler?.Parse((string)deviceConfig.ConfigData);

                if (configData is not null)
                {
                    switch (deviceConfig.Type)
                    {
                        case DeviceType.Ras:
                            if (((RasData)configData).RasOutput == umsDevice.Address)
                            {
                                result.Add(BuildUsageInfo("RasRelay", deviceConfig));
                            }
                            break;
                        // PanelMacro and InputMacro both parse to PanelMacroData. Each input
                        // counts only when its bit in MacroInputType is set: 1, 2, 4 and 8 for
                        // inputs 1 to 4. For example, with MacroInputType 5 (binary 0101) and
                        // Input1No, Input2No and Input3No all equal to address 7, only WhenRelay1
                        // and WhenRelay3 are added.
                        case DeviceType.PanelMacro:
                        case DeviceType.InputMacro:
                            if (((PanelMacroData)configData).Input1No == (ushort)umsDevice.Address && (((PanelMacroData)configData).MacroInputType & 1) > 0)
                            {
                                result.Add(BuildUsageInfo("WhenRelay1", deviceConfig));
                            }
                            if (((PanelMacroData)configData).Input2No == (ushort)umsDevice.Address && (((PanelMacroData)configData).MacroInputType & 2) > 0)
                            {
                                result.Add(BuildUsageInfo("WhenRelay2", deviceConfig));
                            }
                            if (((PanelMacroData)configData).Input3No == (ushort)umsDevice.Address && (((PanelMacroData)configData).MacroInputType & 4) > 0)
                            {
                                result.Add(BuildUsageInfo("WhenRelay3", deviceConfig));
                            }
                            if (((PanelMacroData)configData).Input4No == (ushort)umsDevice.Address && (((PanelMacroData)configData).MacroInputType & 8) > 0)
                            {
                                result.Add(BuildUsageInfo("WhenRelay4", deviceConfig));
                            }
                            break;
                        // An OutputMacro config is read as InputShuntData, and its RelayNo is
                        // compared with the device address.
                        case DeviceType.OutputMacro:
                            if (((InputShuntData)configData).RelayNo == umsDevice.Address)
                            {
                                result.Add(BuildUsageInfo("ShuntRelay", deviceConfig));
                            }
                            break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns false without sending anything when ControllerId matches no device. Otherwise it
        /// overwrites the tenant with the session tenant before forwarding the request. True means
        /// the request was sent, not that the import finished.
        /// </summary>
        [AbpAuthorize(AppPermissions.Pages_Devices_Create)]
        public async Task<bool> ImportDevices(ImportDevicesMsg importDevicesDto)
        {
            bool success = false;

            var nacDevice = await _deviceRepository.FirstOrDefaultAsync(x => x.Id == importDevicesDto.ControllerId);

            if (nacDevice != null)
            {
                importDevicesDto.TenantId = AbpSession.TenantId;
                await PanelCommsServiceClient.ImportDevicesRequestAsync(importDevicesDto);
                success = true;
            }
            return success;
        }

        /// <summary>
        /// The Completed handler is attached before the lookup, so it is registered even on the
        /// path that throws RecordNotExists.
        /// </summary>
        [AbpAuthorize(AppPermissions.Pages_Devices_Edit)]
        [HttpPost]
        public async Task ModifyDeviceInfo(ModifyDeviceInfoDto updateDeviceInfoDto)
        {
            _unitOfWorkManager.Current.Completed += Current_Completed;

            var umsDevice = await _deviceRepository.FirstOrDefaultAsync(updateDeviceInfoDto.DeviceId);

            if (umsDevice != null)
            {
                // Init audit log
                var auditInfo = _auditHelper.GetUmsAuditInfo();

                // Reuses an audit record already open in this request. Otherwise it initialises
                // one from the new name and the current entity before adding change logs.
                if (auditInfo == null)
                {
                    // Casting AbpSession.UserId to int throws InvalidOperationException when no
                    // user is logged in.
                    await _auditHelper.InitAsync(new CreateOrEditDeviceDto { Name = updateDeviceInfoDto.Name }, umsDevice, (int)AbpSession.UserId, _deviceRepository);
                    auditInfo = _auditHelper.GetUmsAuditInfo();
                }

                // Modified user name, description
                if (updateDeviceInfoDto.Name != umsDevice.Name)
                {
                    auditInfo.ChangeLogs.Add(new ChangeLog
                    {
                        Field = "Name",
                        Old = umsDevice.Name,
                        New = updateDeviceInfoDto.Name
                    });

                    umsDevice.Name = updateDeviceInfoDto.Name;
                }

                // Stores the UID in the shared _configUid field. For a PanelFloor,
                // SyncPanelFloorName may replace it with the matching NAC floor's UID.
                _configUid = umsDevice.DeviceUid;

                if (umsDevice.Type == DeviceType.PanelFloor)
                {
                    await SyncPanelFloorName(umsDevice);
                }
            }
            else
                throw new UserFriendlyException(ExceptionCodes.RecordNotExists, L("RecordNotExists"));
        }

        /// <summary>
        /// Copies the name to the NacFloor with the same controller and address and redirects
        /// _configUid to it. If no such floor exists, neither the name nor _configUid changes.
        /// </summary>
        private async Task SyncPanelFloorName(Device umsDevice)
        {
            var nacFloorDevice = await _deviceRepository.FirstOrDefaultAsync(x => x.ParentId == umsDevice.ParentId && x.Address == umsDevice.Address && x.Type == DeviceType.NacFloor);
            if (nacFloorDevice != null)
            {
                nacFloorDevice.Name = umsDevice.Name;
                _configUid = nacFloorDevice.DeviceUid;
            }
        }


        /// <summary>
        /// The handler registered first runs after the unit of work completes. It reads
        /// _holidayTypeUids at that time and sends a Download config request for each UID collected
        /// by the loop below.
        /// </summary>
        [HttpPost]
        [AbpAuthorize(AppPermissions.Pages_Administration_HolidayTypes)]
        public async Task UpdateHolidayTypes(UpdateHolidayTypesDto updateHolidayTypesDto)
        {
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                if (!_holidayTypeUids.IsNullOrEmpty())
                {
                    // Refresh holiday types only
                    foreach (var item in _holidayTypeUids)
                    {
                        await PanelCommsServiceClient.SendConfigRequestAsync(new ServiceCore.Messages.SendConfigMsg
                        {
                            ConfigCommand = ConfigCommand.Download,
                            DeviceUid = item
                        });
                    }
                }
            };

            // The list is reset on every call, so only holiday types saved in this request are
            // downloaded.
            _holidayTypeUids = new List<string>();

            string auditLogMsg = "";

            // The audit event after the loop is raised even when every entry is skipped, in which
            // case its message is empty.
            foreach (var holidayType in updateHolidayTypesDto.HolidayTypeDtos)
            {
                // Only addresses 1 to 8 are processed. Entries outside this range are dropped
                // silently.
                if (holidayType.Address >= 1 && holidayType.Address <= 8)
                {
                    var umsDevice = await _deviceRepository.FirstOrDefaultAsync(x => x.Type == DeviceType.HolidayType && x.Address == holidayType.Address);

                    if (umsDevice != null)
                    {
                        // Writing the existing Id into the entry makes InternalCreateOrEdit edit
                        // that device. When no device matches, the caller's DeviceId is used as
                        // sent. An unchanged name is skipped entirely, with no audit text and no
                        // download.
                        holidayType.DeviceId = umsDevice.Id;

                        if (holidayType.Name == umsDevice.Name)
                        {
                            // Nothing has changed, do not save
                            continue;
                        }
                    }

                    var createDeviceDto = new CreateOrEditDeviceDto
                    {
                        Address = holidayType.Address,
                        Type = DeviceType.HolidayType,
                        Name = holidayType.Name,
                        Id = holidayType.DeviceId
                    };

                    // Each change adds its text to one combined audit message, which is written
                    // once after the loop.
                    auditLogMsg += DoHoidayTypeAuditLog(createDeviceDto, umsDevice);

                    var output = await InternalCreateOrEdit(createDeviceDto);

                    // Only saves that return a UID are queued for the post-commit download.
                    if (output != null && !string.IsNullOrEmpty(output.DeviceUid))
                    {
                        _holidayTypeUids.Add(output.DeviceUid);
                    }
                }
            }

            //Write Audit log
            await RaiseDbActionEventAsync(DeviceType.HolidayType, DbActionType.Modified, (int)AbpSession.UserId, auditLogMsg);
        }

    }
}
