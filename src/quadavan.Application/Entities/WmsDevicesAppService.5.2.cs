/*
 * Updates an existing device record and serves the paged device lists. Update first checks the
 * identity and address of RAS and NacAuvo controllers. It then requires the parent, type and
 * address to match the stored row, records audit data against the stored entity, maps the input
 * onto it, and merges the per-type config into the DeviceConfig row. StartAuditing must run before
 * UpdateDeviceConfigAndAudit, because it creates the group audit helpers that the second method
 * uses. UpdateDeviceConfigAndAudit returns a count of NAC sub-door addresses to trim, and
 * HandleSubDevConfigAsync either deletes those sub-devices or saves sub-device config. The list
 * endpoints send timezone and holiday filters to their own queries and all other filters to a
 * general device query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Configuration;
using Abp.Domain.Repositories;
using Abp.Extensions;
using Abp.Localization;
using Abp.Runtime.Session;
using Abp.UI;
using Abp.Web.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using quadavan.Auditing;
using quadavan.Authorization;
using quadavan.Configuration;
using quadavan.Core;
using quadavan.Entities.Dtos;
using quadavan.Services;
using quadavan.Services.ConfigDataParser;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Shared;
using static quadavan.GeneralConsts.GeneralConsts;

namespace quadavan.Entities
{
    public partial class WmsDevicesAppService : quadavanOperationListAppServiceBase<DeviceDto>, IWmsDevicesAppService
    {
        /// <summary>
        /// Site repository passed through to the general device list query.
        /// </summary>
        protected IRepository<Site> _siteRepository;
        /// <summary>
        /// Passed into each group audit helper that StartAuditing creates.
        /// </summary>
        private ILocalizationManager _localizationManager;
        /// <summary>
        /// Starts false and is set to true only when a controller update writes a new timezone into
        /// that controller's SystemOptions config row.
        /// </summary>
        private bool _controllerTimezoneChanged = false;
        /// <summary>
        /// Built by StartAuditing for DoorGroup and LiftGroup devices and read in
        /// UpdateDeviceConfigAndAudit; it stays null until StartAuditing has run for one of those
        /// types.
        /// </summary>
        DoorGroupAuditHelper _doorGroupAuditHelper;
        /// <summary>
        /// Built by StartAuditing for AreaGroup devices and read in UpdateDeviceConfigAndAudit for
        /// the same type.
        /// </summary>
        AreaGroupAuditHelper _areaGroupAuditHelper;
        /// <summary>
        /// Set by LoadControllerConfigDataAsync to the enable-flag update command when the
        /// controller is disabled or Enabled is unset, and to the full controller update command
        /// otherwise.
        /// </summary>
        private ControlCommand _controllerCommand;

        /// <summary>
        /// Looks up the device by input.Id and throws if the record is missing. Only when parent,
        /// type and address all equal the stored values is anything saved; otherwise the first
        /// mismatch found is reported with the stored value. input.Id must have a value, or reading
        /// Value throws.
        /// </summary>
        [AbpAuthorize(AppPermissions.Pages_Devices_Edit, AppPermissions.Pages_Controllers_Edit, AppPermissions.Pages_Administration_HolidayTypes)]
        protected virtual async Task Update(CreateOrEditDeviceDto input)
        {
            var umsDevice = await _deviceRepository.FirstOrDefaultAsync(input.Id.Value);
            if (umsDevice != null)
            {
                // Both controller kinds keep their stored address; only RAS controllers also get
                // their serial number checked.
                if (umsDevice.Type == DeviceType.RASController || umsDevice.Type == DeviceType.NacAuvoController)
                {
                    bool isValidNo;
                    if (umsDevice.Type == DeviceType.RASController)
                    {
                        // The identity must first pass the general serial-number check.
                        isValidNo = TcUtility.IsValidSerialNumber(input.Identity);
                        // Modify the serial number checking to allow input serial number is NAC serial number if the existed serial number is NAC serial number
                        if (isValidNo && input.Identity != umsDevice.Identity && TcUtility.IsNacSerialNumber(umsDevice.Identity))
                        {
                            // When the stored identity is a NAC serial and the input changes it,
                            // the new value must also be a NAC serial; for example, a valid
                            // non-NAC serial replacing a stored NAC serial ends with isValidNo
                            // false and the call throws.
                            isValidNo = TcUtility.IsNacSerialNumber(input.Identity);
                        }
                        if (!isValidNo)
                        {
                            throw new UserFriendlyException((int)Exceptions.GeneralException, L("InvalidIdentityValue"));
                        }
                    }
                    // A controller with no address gets the next free number, which is looked up
                    // under the RASController type for both controller kinds.
                    if (umsDevice.Address == null)
                    {
                        umsDevice.Address = await GetNextAvailableDeviceNumber(0, DeviceType.RASController);
                    }

                    // Copying the stored address into the input makes the address comparison below
                    // always match for these controllers, so the client cannot move them to
                    // another address.
                    input.Address = umsDevice.Address;
                    // Drops the cached info for this controller's UID so later reads see the
                    // updated values.
                    CachedManager.Instance.ClearDeviceInfo(umsDevice.DeviceUid);
                }

                if (input.ParentId == umsDevice.ParentId
                    && input.Type == umsDevice.Type
                    && input.Address == umsDevice.Address)
                {
                    // Stays 0 unless a NAC mode change means some sub-door addresses must be
                    // removed (see LoadNacConfigDataAsync).
                    int skipSubSave = 0;

                    // update
                    try
                    {
                        // The audit helpers receive the input together with the entity before
                        // ObjectMapper.Map overwrites it, so old and new values can still be
                        // compared.
                        await StartAuditing(input, umsDevice);
                        ObjectMapper.Map(input, umsDevice);

                        if (umsDevice.Type == DeviceType.RASArea)
                        {
                            // A renamed RAS area passes its new name on to its matching AreaLink
                            // device.
                            await UpdateAreaLinkNameAsync(umsDevice);
                        }

                        // Must follow StartAuditing, because the group branches in this call use
                        // the helpers that StartAuditing created.
                        skipSubSave = await UpdateDeviceConfigAndAudit(input, umsDevice, skipSubSave);
                        await HandleSubDevConfigAsync(input, umsDevice, skipSubSave);

                        // Assign UID to the controller if it's empty
                        if (umsDevice.Type == DeviceType.NewAPIController && string.IsNullOrEmpty(umsDevice.DeviceUid))
                        {
                            // The UID is built from the controller type, 0 and the address, so
                            // Address must have a value here.
                            umsDevice.DeviceUid = UidHelper.BuildDeviceUid(DeviceType.NewAPIController, 0, umsDevice.Address.Value);
                        }

                        // Records the device UID in the shared _configUid field.
                        _configUid = umsDevice.DeviceUid;
                        // Runs last, after the mapped name and config have been applied to the
                        // entity.
                        await SyncRasStdDoorLiftName(umsDevice);
                    }
                    catch (JsonException ex)
                    {
                        // A JSON error from any step in the block is reported as InvalidDataFormat
                        // with the parser's message; other exceptions pass through unchanged.
                        throw new UserFriendlyException((int)Exceptions.InvalidDataFormat, ex.Message);
                    }
                }
                else
                {
                    if (input.ParentId != umsDevice.ParentId)
                    {
                        // Checks run in the order parent, type, address, and the first mismatch
                        // decides the error message.
                        throw new UserFriendlyException((int)Exceptions.GeneralException, L("ParentIdMismatched", umsDevice.ParentId));
                    }

                    if (input.Type != umsDevice.Type)
                    {
                        throw new UserFriendlyException((int)Exceptions.GeneralException, L("DeviceTypeMismatched", umsDevice.Type));
                    }

                    if (input.Address != umsDevice.Address)
                    {
                        throw new UserFriendlyException((int)Exceptions.GeneralException, L("DeviceAddressMismatched", umsDevice.Address));
                    }
                }
            }
            else
            {
                // Reached when no device matches input.Id.
                throw new UserFriendlyException((int)Exceptions.RecordNotExists, L("RecordNotExistsForUpdate"));
            }
        }

        /// <summary>
        /// Picks the audit helper for the device type and initialises it with the input and the
        /// not-yet-mapped entity. Door, lift and area groups get a new dedicated helper on each
        /// call, with DoorGroup and LiftGroup sharing one helper class that is told which of the
        /// two it is. All other types use the shared _auditHelper, and the listed types pass true
        /// to AddDeviceChangesLog. AbpSession.UserId must be set, or the cast throws.
        /// </summary>
        private async Task StartAuditing(CreateOrEditDeviceDto input, Device umsDevice)
        {
            if (umsDevice.Type == DeviceType.DoorGroup || umsDevice.Type == DeviceType.LiftGroup || umsDevice.Type == DeviceType.AreaGroup)
            {
                switch (umsDevice.Type)
                {
                    case DeviceType.DoorGroup:
                    case DeviceType.LiftGroup:
                        _doorGroupAuditHelper = new DoorGroupAuditHelper(_localizationManager, umsDevice.Type == DeviceType.DoorGroup);
                        await _doorGroupAuditHelper.InitAsync(input, umsDevice, (int)AbpSession.UserId, _deviceRepository, DbActionType.Update);
                        _doorGroupAuditHelper.AddDeviceChangesLog();
                        break;
                    case DeviceType.AreaGroup:
                        _areaGroupAuditHelper = new AreaGroupAuditHelper(_localizationManager);
                        await _areaGroupAuditHelper.InitAsync(input, umsDevice, (int)AbpSession.UserId, _deviceRepository, DbActionType.Update);
                        _areaGroupAuditHelper.AddDeviceChangesLog();
                        break;
                }
            }
            else
            {
                await _auditHelper.InitAsync(input, umsDevice, (int)AbpSession.UserId, _deviceRepository, DbActionType.Update);

                if (umsDevice.Type == DeviceType.AllAlarmGroup || umsDevice.Type == DeviceType.BusConfiguration || umsDevice.Type == DeviceType.AutomationZone
                    || umsDevice.Type == DeviceType.EPanel || umsDevice.Type == DeviceType.PanelNew || umsDevice.Type == DeviceType.StdLift
                    || umsDevice.Type == DeviceType.Floor || umsDevice.Type == DeviceType.TimezoneNac || umsDevice.Type == DeviceType.Timezone)
                {
                    // flag auditing does not need swap
                    _auditHelper.AddDeviceChangesLog(true);
                }
                else
                {
                    _auditHelper.AddDeviceChangesLog();
                }
            }

            if (umsDevice.Type == DeviceType.Nac)
            {
                // NAC devices additionally have their DGP model enums handled, after the change
                // log has been started.
                _auditHelper.HandleDgpModelEnums(input, umsDevice);
            }
        }

        /// <summary>
        /// Gets the config parser for the device type and loads the device's DeviceConfig row,
        /// creating an empty one if none exists. A new row skips all audit and pre-processing
        /// branches. For an existing row, the first chain rewrites the input or records flag and
        /// enum audits per type, the second adds discovery-reader audits, and the third writes
        /// change logs. Finally the input config is serialised into the row and saved, and
        /// skipSubSave is returned, possibly changed by the NAC branch.
        /// </summary>
        private async Task<int> UpdateDeviceConfigAndAudit(CreateOrEditDeviceDto input, Device umsDevice, int skipSubSave)
        {
            var handler = ConfigDataFactory.Instance.GetHandler(umsDevice.Type);
            var deviceConfig = await _deviceConfigRepository.FirstOrDefaultAsync(x => x.DeviceId == umsDevice.Id);
            if (deviceConfig == null)
            {
                deviceConfig = new DeviceConfig();
                deviceConfig.DeviceId = umsDevice.Id;
                deviceConfig.TenantId = umsDevice.TenantId;
            }
            else
            {
                // handle the old data audit flags and enums
                if (umsDevice.Type == DeviceType.Nac)
                {
                    // For NAC devices the parser is swapped for the combined-config parser, so the
                    // final serialisation uses that format, and the NAC branch may set
                    // skipSubSave.
                    handler = LoadNacConfigDataAsync(input, ref skipSubSave, deviceConfig);
                    _auditHelper.HandleNacFlagsAndEnums(input, umsDevice, deviceConfig);
                }
                else if (umsDevice.Type == DeviceType.StdDoor)
                {
                    // Stored door config is loaded first, so the door flag and enum audit can
                    // compare against it.
                    await LoadNacDoorConfigDataAsync(umsDevice, deviceConfig);
                    _auditHelper.HandleDoorFlagsAndEnums(input, umsDevice, deviceConfig);

                }

                else if (umsDevice.Type == DeviceType.StdLift)
                {
                    await LoadNacLiftConfigDataAsync(umsDevice, deviceConfig);
                    _auditHelper.HandleDoorFlagsAndEnums(input, umsDevice, deviceConfig);
                }
                else if (umsDevice.Type == DeviceType.RASController)
                {
                    // May rewrite input.ConfigData, keep or encrypt the key, and flag a timezone
                    // change before the generic serialisation below.
                    await LoadControllerConfigDataAsync(input, umsDevice, handler, deviceConfig);
                }
                else if (umsDevice.Type == DeviceType.NacComms)
                {
                    // Secrets are encrypted in the input before the audit handlers and the final
                    // serialisation see it.
                    EncryptCommsHardwareSecrets(input, handler);
                    _auditHelper.HandleCommsHardwareFlagsAndEnums(input, umsDevice, deviceConfig);
                }
                else if (umsDevice.Type == DeviceType.CommsPath)
                {
                    EncryptCommsPathSecrets(input, handler);
                    _auditHelper.HandleCommsPathFlagsAndEnums(input, umsDevice, deviceConfig);
                    // Runs after the comms-path flags have been audited, with the same parser and
                    // the stored config.
                    HandleCommsPathEnryptionKey(input, handler, deviceConfig);
                }
                else if (umsDevice.Type == DeviceType.UltraSyncOptions)
                {
                    EncryptUltraSycOptionsSecrets(input, handler);
                }
                else if (umsDevice.Type == DeviceType.RASPanel)
                {
                    _auditHelper.HandleRasFlagsAndEnums(input, umsDevice, deviceConfig);
                }
                else if (umsDevice.Type == DeviceType.RASInput)
                {
                    _auditHelper.HandleInputFlagsAndEnums(input, umsDevice, deviceConfig);
                }
                else if (umsDevice.Type == DeviceType.RASInputShunt)
                {
                    _auditHelper.HandleInputShuntFlags(input, umsDevice, deviceConfig);
                }
                else if (umsDevice.Type == DeviceType.RASUltraSyncNotifications)
                {
                    _auditHelper.HandleUltraSyncNotificationFlags(input, umsDevice, deviceConfig);
                }
                else if (umsDevice.Type == DeviceType.AllAlarmGroup)
                {
                    _auditHelper.HandleAllAlarmGroupFlags(input, umsDevice, deviceConfig);
                }
                else if (umsDevice.Type == DeviceType.BusConfiguration)
                {
                    _auditHelper.HandleBusConfigFlags(input, umsDevice, deviceConfig);
                }
                else if (umsDevice.Type == DeviceType.AutomationZone)
                {
                    _auditHelper.HandleAutomationZoneFlagsAndEnums(input, umsDevice, deviceConfig);
                }
                else if (umsDevice.Type == DeviceType.EPanel || umsDevice.Type == DeviceType.PanelNew)
                {
                    _auditHelper.HandlePanelMacroFlagsAndEnums(input, umsDevice, deviceConfig);
                }
                else if (umsDevice.Type == DeviceType.NacAuvoControllerV2 || umsDevice.Type == DeviceType.NacAuvoControllerV2Lite || umsDevice.Type == DeviceType.Floor)
                {
                    _auditHelper.HandleDoorFlagsAndEnums(input, umsDevice, deviceConfig);
                }

                // A separate check from the chain above, so NacAuvoControllerV2 gets both the door
                // flag audit and the discovery-reader audit.
                if (umsDevice.Type == DeviceType.NacAuvoControllerV2)
                {
                    _auditHelper.HandleStdDoorDiscoveryReaders(input, umsDevice, deviceConfig);
                }
                else if (umsDevice.Type == DeviceType.NacAuvoLift)
                {
                    _auditHelper.HandleStdLiftDiscoveryReaders(input, umsDevice, deviceConfig);
                }

                if (umsDevice.Type == DeviceType.DoorGroup || umsDevice.Type == DeviceType.LiftGroup)
                {
                    // Writes logs through the group helper that StartAuditing created for this
                    // type.
                    _doorGroupAuditHelper.AddChangeLogs(deviceConfig);
                }
                else if (umsDevice.Type == DeviceType.AreaGroup)
                {
                    _areaGroupAuditHelper.AddChangeLogs(deviceConfig);
                }
                else if (umsDevice.Type == DeviceType.AuvoControllerV8 || umsDevice.Type == DeviceType.AuvoControllerV8Lite)
                {
                    // V8 controllers have their flags handled just before the shared helper writes
                    // its change logs.
                    _auditHelper.HandleV8DoorControllerFlags(input, umsDevice, deviceConfig);
                    _auditHelper.AddChangeLogs(deviceConfig);
                }
                else
                {
                    if (umsDevice.Type == DeviceType.Nac)
                    {
                        // Stored NAC config in the older shape is rebuilt into the full combined
                        // shape before change logs compare against it.
                        await HandleCombinedNacConfigForAuditing(umsDevice, deviceConfig, input);
                    }
                    _auditHelper.AddChangeLogs(deviceConfig);
                }
            }

            // The serialised input replaces the stored config, including any value rebuilt for
            // auditing above; a null parser stores null.
            deviceConfig.ConfigData = handler?.Serialise(input.ConfigData);
            // Inserts the new row or updates the existing one.
            await _deviceConfigRepository.InsertOrUpdateAsync(deviceConfig);
            return skipSubSave;
        }

        /// <summary>
        /// When skipSubSave is non-zero, deletes StdDoor and StdLift devices under the same parent
        /// in the address range from the start door number up to, but not including, start plus
        /// skipSubSave. It also deletes floor and panel-floor devices whose UID begins with
        /// type.parent.address followed by a dot. The trailing dot keeps address 1 from matching
        /// UIDs for address 12. For example, skipSubSave 8 with start door S removes addresses S to
        /// S+7. When skipSubSave is 0, only the sub-device config is saved.
        /// </summary>
        private async Task HandleSubDevConfigAsync(CreateOrEditDeviceDto input, Device umsDevice, int skipSubSave)
        {
            if (skipSubSave != 0)
            {
                // The first sub-door number is derived from the NAC device's address, which must
                // have a value.
                var startDoorNo = ServiceCoreConsts.NacStartDoorNo(umsDevice.Address.Value);
                var endDoorNo = (startDoorNo + skipSubSave);
                await _deviceRepository.DeleteAsync(x => (x.Type == DeviceType.StdDoor || x.Type == DeviceType.StdLift) && x.ParentId == umsDevice.ParentId && x.Address >= startDoorNo && x.Address < endDoorNo);
                // 如果裁剪幅度大于4则目标楼层一定是4层 需要将剩余楼层的DEVUID移除 保证DP上报事件时可以重建新的DEVDTL
                await _deviceRepository.DeleteAsync(x => x.DeviceUid.StartsWith($"{(int)DeviceType.NacFloor1}.{umsDevice.ParentId}.{umsDevice.Address}."));
                await _deviceRepository.DeleteAsync(x => x.DeviceUid.StartsWith($"{(int)DeviceType.NacFloor2}.{umsDevice.ParentId}.{umsDevice.Address}."));
                await _deviceRepository.DeleteAsync(x => x.DeviceUid.StartsWith($"{(int)DeviceType.NacFloor3}.{umsDevice.ParentId}.{umsDevice.Address}."));
                await _deviceRepository.DeleteAsync(x => x.DeviceUid.StartsWith($"{(int)DeviceType.StdFloor}.{umsDevice.ParentId}.{umsDevice.Address}."));
                await _deviceRepository.DeleteAsync(x => x.DeviceUid.StartsWith($"{(int)DeviceType.NacFloor4}.{umsDevice.ParentId}.{umsDevice.Address}."));
                await _deviceRepository.DeleteAsync(x => x.DeviceUid.StartsWith($"{(int)DeviceType.StdFloor4}.{umsDevice.ParentId}.{umsDevice.Address}."));
                await _deviceRepository.DeleteAsync(x => x.DeviceUid.StartsWith($"{(int)DeviceType.PanelFloor}.{umsDevice.ParentId}.{umsDevice.Address}."));
            }
            else
            {
                // Sub-device config is saved only when no trimming took place.
                await SaveSubDeviceConfigDataAsync(umsDevice, input.ConfigData);
            }
        }

        /// <summary>
        /// Builds the AreaLink UID from the area's parent and address, both of which must have
        /// values. It renames the link only when its name differs, then clears that UID from the
        /// event service cache; if no link exists, nothing happens.
        /// </summary>
        private async Task UpdateAreaLinkNameAsync(Device area)
        {
            string areaUid = UidHelper.BuildDeviceUid(DeviceType.AreaLink, area.ParentId.Value, area.Address.Value);
            var areaLink = _deviceRepository.FirstOrDefault(item => item.DeviceUid == areaUid);
            if (areaLink != null && areaLink.Name != area.Name)
            {
                areaLink.Name = area.Name;
                await _deviceRepository.UpdateAsync(areaLink);
                await EventServiceClient.ClearDeviceCacheAsync(areaUid);
            }
        }

        /// <summary>
        /// Runs only when the stored combined config has none of the six assignment and mapping
        /// lists set. It rebuilds the full config through LoadNacConfigDataAsync, fills missing
        /// OptionsData and AdvancedOptionsData from the input, and writes the result back to
        /// deviceConfig so the change logs compare like with like.
        /// </summary>
        private async Task HandleCombinedNacConfigForAuditing(Device umsDevice, DeviceConfig deviceConfig, CreateOrEditDeviceDto? input)
        {
            var combinedConfig = JsonSerializer.Deserialize<NacConfigCombinedDto>(deviceConfig.ConfigData);
            if (combinedConfig.NacAssignedRases == null &&
                combinedConfig.NacAlarmControlLevels == null &&
                combinedConfig.NacInputMappings == null &&
                combinedConfig.NacOutputMappings == null &&
                combinedConfig.NacLiftControlLevels == null &&
                combinedConfig.NacRegions == null)
            {
                var combinedOutput = new CreateOrEditDeviceDtoOutput
                {
                    Device = ObjectMapper.Map<CreateOrEditDeviceDto>(umsDevice)
                };
                combinedOutput.Device.ConfigData = combinedConfig;

                await LoadNacConfigDataAsync(combinedOutput);
                var nacCombinedConfig = combinedOutput.Device.ConfigData as NacConfigCombinedDto;
                // Parses the input from its string form; when stored config existed, the NAC
                // branch has already turned input.ConfigData into a JSON string.
                var inputNacCombinedConfig = JsonSerializer.Deserialize<NacConfigCombinedDto>(input.ConfigData.ToString());
                if (nacCombinedConfig != null && inputNacCombinedConfig != null)
                {
                    if (nacCombinedConfig.OptionsData == null)
                    {
                        nacCombinedConfig.OptionsData = inputNacCombinedConfig.OptionsData;
                    }

                    if (nacCombinedConfig.AdvancedOptionsData == null)
                    {
                        nacCombinedConfig.AdvancedOptionsData = inputNacCombinedConfig.AdvancedOptionsData;
                    }
                }
                deviceConfig.ConfigData = JsonSerializer.Serialize(combinedOutput.Device.ConfigData);
            }
        }

        /// <summary>
        /// Always returns the NAC combined-config parser. When stored config exists, it normalises
        /// the input through that parser, keeps the stored LicenseStatus, and writes the input back
        /// as JSON. It sets skipSubSave to 4 when the mode moves from any non-2Door4Floor mode to
        /// one of the three 2Door4Floor modes, or to 8 when the old mode was Mode0FourDoor;
        /// otherwise skipSubSave is left unchanged.
        /// </summary>
        private static IConfigDataParser LoadNacConfigDataAsync(CreateOrEditDeviceDto input, ref int skipSubSave, DeviceConfig deviceConfig)
        {
            var configHandler = ConfigDataFactory.Instance.GetHandler(DeviceType.NacCombinedConfig);
            if (deviceConfig != null && !string.IsNullOrEmpty(deviceConfig.ConfigData))
            {
                // The stored config is read in its grouped form only to get the old DGP options.
                var oldConfig = JsonSerializer.Deserialize<NacGroupedData>(deviceConfig.ConfigData);
                var oldDgpData = oldConfig.CommonDgpOptions;
                var configData = configHandler?.Serialise(input.ConfigData);
                if (!string.IsNullOrEmpty(configData))
                {
                    var newConfig = JsonSerializer.Deserialize<NacConfigCombinedDto>(configData);
                    newConfig.CommonDgpOptions.LicenseStatus = oldDgpData.LicenseStatus; // output only. so keep it the same
                    // Replacing input.ConfigData means the later generic serialisation and audit
                    // see the normalised config.
                    input.ConfigData = JsonSerializer.Serialize(newConfig);
                    // For example, old Mode0FourDoor and new Mode2Door4FloorLift gives 4 + 4 = 8;
                    // old and new both in the 2Door4Floor family leaves skipSubSave unchanged.
                    if (oldDgpData.Mode != NacMode.Mode2Door4Floor &&
                            oldDgpData.Mode != NacMode.Mode2Door4FloorLift &&
                            oldDgpData.Mode != NacMode.Mode2Door4FloorLiftPanel)
                    {
                        if (newConfig.CommonDgpOptions.Mode == NacMode.Mode2Door4Floor ||
                            newConfig.CommonDgpOptions.Mode == NacMode.Mode2Door4FloorLift ||
                            newConfig.CommonDgpOptions.Mode == NacMode.Mode2Door4FloorLiftPanel)
                        {
                            skipSubSave = 4;
                            if (oldDgpData.Mode == NacMode.Mode0FourDoor)
                            {
                                skipSubSave += 4;
                            }
                        }
                    }
                }
            }
            return configHandler;
        }

        /// <summary>
        /// Picks the controller command, then works only when both the incoming and stored config
        /// are non-empty. It parses both as enrollment config and keeps the stored key unless the
        /// client marked it changed. It encrypts the key and, if the location timezone differs,
        /// flags the change and writes the new TZ into the controller's SystemOptions config. The
        /// result is serialised back into input.ConfigData.
        /// </summary>
        private async Task LoadControllerConfigDataAsync(CreateOrEditDeviceDto input, Device umsDevice, IConfigDataParser? handler, DeviceConfig deviceConfig)
        {
            _controllerCommand = (!umsDevice.Enabled.HasValue || !umsDevice.Enabled.Value) ? ControlCommand.UpdateRASControllerEnableFlag : ControlCommand.UpdateRASController;

            var configData = handler?.Serialise(input.ConfigData);
            // do not remove this if statement, because sometimes the config data is null or empty (config data may not exists when user updates configs via refresher)
            if (!string.IsNullOrEmpty(configData) && !string.IsNullOrEmpty(deviceConfig.ConfigData))
            {
                var inputConfigData = JsonSerializer.Deserialize<EnrollmentConfig>(configData);
                var serverConfigData = JsonSerializer.Deserialize<EnrollmentConfig>(deviceConfig.ConfigData);
                if (inputConfigData != null && serverConfigData != null)
                {
                    if (!(inputConfigData.EncryptionKeyChanged ?? false))
                    {
                        // keep the original key if the key is not changed
                        inputConfigData.EncryptionKey = CryptoPrivate.DecryptCypherText(serverConfigData.EncryptionKey);
                    }

                    // encrypt the key
                    EncryptControllerSecrets(inputConfigData);

                    // A change between null and a value also counts as a timezone change.
                    if (inputConfigData.LocationTimezoneId != serverConfigData.LocationTimezoneId)
                    {
                        inputConfigData.TimezoneIdChanged = true;

                        var systemOptionsConfig = await _deviceConfigRepository.FirstOrDefaultAsync(x => x.DeviceId == umsDevice.Id && x.SubType == (int)ControllerSystemTypes.SystemOptions);
                        if (systemOptionsConfig != null && !string.IsNullOrEmpty(systemOptionsConfig.ConfigData))
                        {
                            var systemOptions = JsonSerializer.Deserialize<SystemOptionsData>(systemOptionsConfig.ConfigData);

                            // A null location timezone is written as 512; any other value is cast
                            // to ushort.
                            systemOptions.TZ = inputConfigData.LocationTimezoneId == null ? (ushort)512 : (ushort)inputConfigData.LocationTimezoneId.Value;
                            systemOptionsConfig.ConfigData = JsonSerializer.Serialize(systemOptions);

                            // if save original flag, then post FC command to controller, then timezones about this controller will send to controller
                            _controllerTimezoneChanged = true;
                        }
                    }

                    // The input now carries the encrypted key and change flags that the later
                    // serialisation will store.
                    input.ConfigData = JsonSerializer.Serialize(inputConfigData);
                }
            }
        }

        /// <summary>
        /// Get the device count by type
        /// </summary>
        /// <returns></returns>
        public async Task<int> GetDeviceCountByType(int controllerId, DeviceType deviceType)
        {
            // Returns the count from DeviceCount for the given controller and device type.
            return await DeviceCount(controllerId, deviceType);
        }

        /// <summary>
        /// get all device
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public virtual async Task<PagedResultDto<DeviceDto>> GetAll(GetWmsDevicesInput input)
        {
            // The three timezone types and HolidayType have their own queries; every other filter
            // goes to the general query with controllers included.
            if (input.DeviceTypeFilter == DeviceType.Timezone || input.DeviceTypeFilter == DeviceType.TimezoneNac || input.DeviceTypeFilter == DeviceType.ServerTimezone)
            {
                return await GetTimezoneDevicesInfo(input);
            }
            else if (input.DeviceTypeFilter == DeviceType.HolidayType)
            {
                return await GetHolidayDevicesInfo(input);
            }
            else
            {
                return await GetDevicesInfo(input, false);
            }
        }

        [HttpPost]
        public virtual async Task<PagedResultDto<DeviceDto>> GetAllExcludeControllers(GetWmsDevicesInput input)
        {
            // Same routing as GetAll, except the general query is told to exclude controllers.
            if (input.DeviceTypeFilter == DeviceType.Timezone || input.DeviceTypeFilter == DeviceType.TimezoneNac || input.DeviceTypeFilter == DeviceType.ServerTimezone)
            {
                return await GetTimezoneDevicesInfo(input);
            }
            else if (input.DeviceTypeFilter == DeviceType.HolidayType)
            {
                return await GetHolidayDevicesInfo(input);
            }
            else
            {
                return await GetDevicesInfo(input, true);
            }
        }

        /// <summary>
        /// Refreshes the region filter state, works out which device types match the text and type
        /// filters, and passes these along with the repositories and the current region and user
        /// fields to the overload that builds the query.
        /// </summary>
        private async Task<IQueryable<DeviceDto>> GetDevicesQuery(GetWmsDevicesInput input, bool excludeLiftFloorNPanelFloor = false, bool excludeControllers = false)
        {
            // refresh region filter data
            await InitRegionFilterAndSelection(input.RegionIdFilter);

            List<DeviceType> matchedTypes = GetMatchedDeviceTypes(new GetDevicesInput() { Filter = input.Filter, DeviceTypeFilter = input.DeviceTypeFilter });

            // Must come after InitRegionFilterAndSelection, since it reads the region ids and user
            // id that call refreshes.
            return await GetDevicesQuery(input, matchedTypes, _deviceRepository, _deviceConfigRepository, _siteRepository, _customMapRepository, _listAppService, _fitleredRegionIds, _userId, excludeLiftFloorNPanelFloor, excludeControllers);
        }
    }
}
