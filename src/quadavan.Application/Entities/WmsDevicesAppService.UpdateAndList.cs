using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text.Json;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.Extensions;
using Abp.Linq.Extensions;
using Abp.Localization;
using Abp.Timing;
using Abp.UI;
using Microsoft.AspNetCore.Mvc;
using quadavan.Auditing;
using quadavan.EntityFrameworkCore;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Shared;
using quadavan.Services;
using quadavan.Services.ConfigDataParser;
using quadavan.Authorization;
using static quadavan.ServiceCore.Shared.ServiceCoreConsts;

namespace quadavan.Entities
{
    public partial class WmsDevicesAppService : quadavanOperationListAppServiceBase<DeviceDto>, IWmsDevicesAppService
    {
        [AbpAuthorize(
            AppPermissions.Pages_Devices_Edit,
            AppPermissions.Pages_Controllers_Edit,
            AppPermissions.Pages_Administration_HolidayTypes)]
        protected virtual async Task Update(CreateOrEditDeviceDto input)
        {
            var umsDevice = await _deviceRepository.FirstOrDefaultAsync(input.Id.Value);

            // Used to update the site for all children of the device.
            bool updateSiteForChildren = false;
            if (umsDevice != null)
            {
                if ((umsDevice.Type == DeviceType.Controller) || (umsDevice.Type == DeviceType.MDM))
                {
                    if (umsDevice.Type == DeviceType.Controller)
                    {
#if !DEBUG
                        var isValid = TcUtility.IsValidSerialNumber(input.Identity);

                        if (isValid && input.Identity != umsDevice.Identity)
                        {
                            if (TcUtility.IsNacSerialNumber(umsDevice.Identity))
                            {
                                isValid = TcUtility.IsNacSerialNumber(input.Identity);
                            }
                        }

                        if (!isValid)
                        {
                            throw new UserFriendlyException((int)ExceptionCode.ModelValidationError, L("InvalidIdentityValue"));
                        }
#endif
                        //Update Site for child device
                        if (input.SiteId != umsDevice.SiteId)
                        {
                            updateSiteForChildren = true;
                        }
                    }

                    //Assign address incase of null for MDM
                    if (!umsDevice.Address.HasValue)
                    {
                        //Algorithm for next available address.
                        var nextAvailableAddress = await GetNextAvailableDeviceNumber(0, DeviceType.Controller);
                        umsDevice.Address = nextAvailableAddress;
                    }
                    input.Address = umsDevice.Address;
                    CachedManager.Instance.ClearDeviceInfo(umsDevice.DeviceUid);
                }

                if ((input.ParentId == umsDevice.ParentId) &&
                    (input.Type == umsDevice.Type) &&
                    (input.Address == umsDevice.Address))
                {
                    var skipSubSave = 0;
                    try
                    {
                        await StartAuditing(input, umsDevice);

                        ObjectMapper.Map(input, umsDevice);

                        if (umsDevice!.Type == DeviceType.Area)
                        {
                            await this.UpdateAreaLinkNameAsync(umsDevice);
                        }

                        if (input.SkipConfigDataUpdate == false)
                        {
                            skipSubSave = await UpdateDeviceConfigAndAudit(input, umsDevice, skipSubSave);

                            await HandleSubDevConfigAsync(input, umsDevice, skipSubSave);

                            //Generate Uid for Panel Macro Device (Only for Panel Macro)
                            if (umsDevice!.Type == DeviceType.PanelMacro)
                            {
                                if (string.IsNullOrEmpty(umsDevice!.DeviceUid))
                                {
                                    umsDevice!.DeviceUid = UidHelper.BuildDeviceUid(DeviceType.PanelMacro, 0, umsDevice!.Address!.Value);
                                }
                            }

                            _configUid = umsDevice!.DeviceUid; // will send config to controller from domains after update.

                            await this.SyncRasStdDoorLiftName(umsDevice);
                        }

                        if (updateSiteForChildren == true) // update site for children if it is a controller
                        {
                            using (var db = quadavanServiceDbContext.CreateDbContext())
                            {
                                await UpdateSiteForChildrenBackground(umsDevice, db);
                            }
                        }
                    }
                    catch (JsonException ex)
                    {
                        throw new UserFriendlyException((int)ExceptionCode.InvalidConfigData, ex.Message);
                    }
                }
                else if (input.ParentId != umsDevice.ParentId)
                {
                    throw new UserFriendlyException((int)ExceptionCode.ModelValidationError, L("ParentIdMismatched", umsDevice.ParentId));
                }
                else if (input.Type != umsDevice.Type)
                {
                    throw new UserFriendlyException((int)ExceptionCode.ModelValidationError, L("DeviceTypeMismatched", umsDevice.Type));
                }
                else if (input.Address != umsDevice.Address)
                {
                    throw new UserFriendlyException((int)ExceptionCode.ModelValidationError, L("DeviceAddressMismatched", umsDevice.Address));
                }
            }
            else
            {
                throw new UserFriendlyException((int)ExceptionCode.RecordDoesNotExist, L("RecordNotExistsForUpdate"));
            }
        }

        private async Task StartAuditing(CreateOrEditDeviceDto input, Device umsDevice)
        {
            if (umsDevice.Type == DeviceType.AccessLevelGroup ||
                umsDevice.Type == DeviceType.ElevatorGroup ||
                umsDevice.Type == DeviceType.AreaGroup)
            {
                switch (umsDevice.Type)
                {
                    case DeviceType.AccessLevelGroup:
                    case DeviceType.ElevatorGroup:
                        _doorGroupAuditHelper = new DoorGroupAuditHelper(_localizationManager, umsDevice.Type == DeviceType.AccessLevelGroup);
                        await _doorGroupAuditHelper.InitAsync(input, umsDevice, (int)AbpSession.UserId!.Value, _deviceRepository, DbActionType.Modified);
                        _doorGroupAuditHelper.AddDeviceChangesLog(false);

                        break;

                    case DeviceType.AreaGroup:
                        _areaGroupAuditHelper = new AreaGroupAuditHelper(_localizationManager);
                        await _areaGroupAuditHelper.InitAsync(input, umsDevice, (int)AbpSession.UserId!.Value, _deviceRepository, DbActionType.Modified);
                        _areaGroupAuditHelper.AddDeviceChangesLog(false);

                        break;
                }
            }
            else
            {
                await _auditHelper.InitAsync(input, umsDevice, (int)AbpSession.UserId!.Value, _deviceRepository, DbActionType.Modified);
                if (umsDevice.Type == DeviceType.AlarmGroup ||
                    (int)umsDevice.Type == (int)DeviceType.RasBus ||
                    umsDevice.Type == DeviceType.AutomationZone ||
                    (int)umsDevice.Type == (int)DeviceType.Panel ||
                    (int)umsDevice.Type == (int)DeviceType.PanelFloor ||
                    umsDevice.Type == DeviceType.Lift ||
                    umsDevice.Type == DeviceType.ReciprocalLift ||
                    (int)umsDevice.Type == (int)DeviceType.DayType ||
                    umsDevice.Type == DeviceType.TimePeriod)
                {
                    _auditHelper.AddDeviceChangesLog(true);
                }
                else
                {
                    _auditHelper.AddDeviceChangesLog(false);
                }
            }

            if (umsDevice.Type == DeviceType.NAC)  // for DGP Options it needs specific handling of enums before comparison
            {
                _auditHelper.HandleDgpModelEnums(input, umsDevice);  // before parsing, logging
            }
        }

        private async Task<int> UpdateDeviceConfigAndAudit(CreateOrEditDeviceDto input, Device umsDevice, int skipSubSave)
        {
            IConfigDataParser? parser = ConfigDataFactory.Instance.GetHandler(umsDevice.Type);
            var deviceConfig = await _deviceConfigRepository.FirstOrDefaultAsync(x => x.DeviceId == umsDevice.Id);
            if (deviceConfig == null)
            {
                deviceConfig = new DeviceConfig();
                deviceConfig.DeviceId = umsDevice.Id;
                deviceConfig.TenantId = umsDevice.TenantId;
            }
            else
            {
                if (umsDevice.Type == DeviceType.NAC)
                {
                    parser = LoadNacConfigDataAsync(input, ref skipSubSave, deviceConfig);
                    _auditHelper.HandleNacFlagsAndEnums(input, umsDevice, deviceConfig);
                }
                else if (umsDevice.Type == DeviceType.Door)
                {
                    await LoadNacDoorConfigDataAsync(umsDevice, deviceConfig);
                    _auditHelper.HandleDoorFlagsAndEnums(input, umsDevice, deviceConfig);
                }
                else if (umsDevice.Type == DeviceType.Lift)
                {
                    await LoadNacLiftConfigDataAsync(umsDevice, deviceConfig);
                    _auditHelper.HandleDoorFlagsAndEnums(input, umsDevice, deviceConfig);
                }
                else if (umsDevice.Type == DeviceType.Controller)
                {
                    await LoadControllerConfigDataAsync(input, umsDevice, parser, deviceConfig);
                }
                else if (umsDevice.Type == DeviceType.CommsHardware)
                {
                    EncryptCommsHardwareSecrets(input, parser);
                    _auditHelper.HandleCommsHardwareFlagsAndEnums(input, umsDevice, deviceConfig);
                }
                else if (umsDevice.Type == DeviceType.CommsPath)
                {
                    EncryptCommsPathSecrets(input, parser);
                    _auditHelper.HandleCommsPathFlagsAndEnums(input, umsDevice, deviceConfig);
                    HandleCommsPathEnryptionKey(input, parser, deviceConfig);
                }
                else if ((int)umsDevice.Type == (int)DeviceType.ConnectorService)
                {
                    EncryptUltraSycOptionsSecrets(input, parser);
                }
                else if (umsDevice.Type == DeviceType.Reader)
                {
                    EncryptReaderOptionsSecrets(input, parser);
                }
                else if (umsDevice.Type == DeviceType.RAS)
                {
                    _auditHelper.HandleRasFlagsAndEnums(input, umsDevice, deviceConfig);
                }
                else if (umsDevice.Type == DeviceType.Input)
                {
                    _auditHelper.HandleInputFlagsAndEnums(input, umsDevice, deviceConfig);
                }
                else if ((int)umsDevice.Type == (int)DeviceType.ConnectorServiceInput)
                {
                    _auditHelper.HandleInputShuntFlags(input, umsDevice, deviceConfig);
                }
                else if ((int)umsDevice.Type == (int)DeviceType.ConnectorServiceNotification)
                {
                    _auditHelper.HandleUltraSyncNotificationFlags(input, umsDevice, deviceConfig);
                }
                else if (umsDevice.Type == DeviceType.AlarmGroup)
                {
                    _auditHelper.HandleAllAlarmGroupFlags(input, umsDevice, deviceConfig);
                }
                else if ((int)umsDevice.Type == (int)DeviceType.RasBus)
                {
                    _auditHelper.HandleBusConfigFlags(input, umsDevice, deviceConfig);
                }
                else if (umsDevice.Type == DeviceType.AutomationZone)
                {
                    _auditHelper.HandleAutomationZoneFlagsAndEnums(input, umsDevice, deviceConfig);
                }
                else if ((int)umsDevice.Type == (int)DeviceType.Panel || (int)umsDevice.Type == (int)DeviceType.PanelFloor)
                {
                    _auditHelper.HandlePanelMacroFlagsAndEnums(input, umsDevice, deviceConfig);
                }
                else if ((umsDevice.Type == DeviceType.AccessLevel) || (umsDevice.Type == DeviceType.ReciprocalAccessLevel) || (umsDevice.Type == DeviceType.ReciprocalLift))
                {
                    _auditHelper.HandleDoorFlagsAndEnums(input, umsDevice, deviceConfig);   // for nac_door configdata, it has same enum values, hence using same handle function
                }

                if (umsDevice.Type == DeviceType.AccessLevel)
                {
                    _auditHelper.HandleStdDoorDiscoveryReaders(input, umsDevice, deviceConfig);
                }
                else if (umsDevice.Type == DeviceType.NAC_RAS_Lift)
                {
                    _auditHelper.HandleStdLiftDiscoveryReaders(input, umsDevice, deviceConfig);
                }

                if (umsDevice.Type == DeviceType.AccessLevelGroup || umsDevice.Type == DeviceType.ElevatorGroup)
                {
                    _doorGroupAuditHelper!.AddChangeLogs(deviceConfig);
                }
                else if (umsDevice.Type == DeviceType.AreaGroup)
                {
                    _areaGroupAuditHelper.AddChangeLogs(deviceConfig);
                }
                else if (umsDevice.Type == DeviceType.DoorController || umsDevice.Type == DeviceType.LiftController)
                {
                    _auditHelper.HandleV8DoorControllerFlags(input, umsDevice, deviceConfig);
                    _auditHelper.AddChangeLogs(deviceConfig);
                }
                else
                {
                    if (umsDevice.Type == DeviceType.NAC)
                    {
                        await HandleCombinedNacConfigForAuditing(umsDevice, deviceConfig, input);
                    }
                    if (umsDevice.Type == DeviceType.DGP || umsDevice.Type == DeviceType.AccessDGP || umsDevice.Type == DeviceType.Reader)
                    {
                        _auditHelper.HandleDgpOptionsEnumsAndFlags(input, umsDevice, deviceConfig);
                    }
                    
                    _auditHelper.AddChangeLogs(deviceConfig);
                }
            }

            deviceConfig.ConfigData = parser?.Serialise(input.ConfigData);
            await _deviceConfigRepository.InsertOrUpdateAsync(deviceConfig);
            return skipSubSave;
        }

        private async Task HandleSubDevConfigAsync(CreateOrEditDeviceDto input, Device umsDevice, int skipSubSave)
        {
            //Add afterwards to avoid deletion with replacing existing data
            if (skipSubSave != 0)
            {
                // Remove devices associated with disabled types
                var startDoorNo = NacStartDoorNo((int)umsDevice.Address!);
                int endDoorNo = startDoorNo + skipSubSave;

                await _deviceRepository.DeleteAsync(x => (x.Type == DeviceType.Door || x.Type == DeviceType.Lift) && x.ParentId == umsDevice.ParentId && x.Address >= startDoorNo && x.Address < endDoorNo);
                await _deviceRepository.DeleteAsync(x => x.DeviceUid.StartsWith($"{(int)DeviceType.NacAccessLevel}.{umsDevice.ParentId}.{umsDevice.Address}."));
                await _deviceRepository.DeleteAsync(x => x.DeviceUid.StartsWith($"{(int)DeviceType.NacElevatorGroup}.{umsDevice.ParentId}.{umsDevice.Address}."));
                await _deviceRepository.DeleteAsync(x => x.DeviceUid.StartsWith($"{(int)DeviceType.RelayGroup}.{umsDevice.ParentId}.{umsDevice.Address}."));
                await _deviceRepository.DeleteAsync(x => x.DeviceUid.StartsWith($"{(int)DeviceType.NacReciprocalAccessLevel}.{umsDevice.ParentId}.{umsDevice.Address}."));
                await _deviceRepository.DeleteAsync(x => x.DeviceUid.StartsWith($"{(int)DeviceType.TriggerGroup}.{umsDevice.ParentId}.{umsDevice.Address}."));
                await _deviceRepository.DeleteAsync(x => x.DeviceUid.StartsWith($"{(int)DeviceType.VideoCamera}.{umsDevice.ParentId}.{umsDevice.Address}."));
                await _deviceRepository.DeleteAsync(x => x.DeviceUid.StartsWith($"{(int)DeviceType.NotificationGroup}.{umsDevice.ParentId}.{umsDevice.Address}."));
            }
            else
            {
                await SaveSubDeviceConfigDataAsync(umsDevice, input.ConfigData);
            }
        }

        private async Task UpdateAreaLinkNameAsync(Device area)
        {
            var uid = UidHelper.BuildDeviceUid(DeviceType.AreaLink, area.ParentId!.Value, area.Address!.Value);
            var linkDevice = _deviceRepository.FirstOrDefault(item => item.DeviceUid == uid);
            if (linkDevice != null && linkDevice.Name != area.Name)
            {
                linkDevice.Name = area.Name;
                await _deviceRepository.UpdateAsync(linkDevice);
                await EventServiceClient.ClearDeviceCacheAsync(uid);
            }
        }

        #region use for NAC combining configdata for batch update
        private async Task HandleCombinedNacConfigForAuditing(Device umsDevice, DeviceConfig deviceConfig, CreateOrEditDeviceDto input)
        {
            var dbConfig = JsonSerializer.Deserialize<NacConfigCombinedDto>(deviceConfig.ConfigData!);
            if ((dbConfig.NacAssignedRases == null) && (dbConfig.NacAlarmControlLevels == null) && (dbConfig.NacInputMappings == null) && (dbConfig.NacOutputMappings == null) && 
                (dbConfig.NacLiftControlLevels == null) && (dbConfig.NacRegions == null))
            {
                // if all are null, then, in that case, it was onlyy saved so far.
                // we need to fetch the combined configdata from DB, 
                // replace optionsdata, advancedoptionsdata and dgpoptions from input.configdata
                // then only, we can serialise the deviceconfig.configdata and process for audit logs
                var deviceData = new CreateOrEditDeviceDtoOutput(){ Device = ObjectMapper.Map<CreateOrEditDeviceDto>(umsDevice) };
                deviceData.Device.ConfigData = dbConfig;
                await this.LoadNacConfigDataAsync(deviceData);
                var combinedConfigData = deviceData.Device.ConfigData as NacConfigCombinedDto;
                var inputCombinedConfigData = JsonSerializer.Deserialize<NacConfigCombinedDto>(((object)input.ConfigData).ToString()!);
                if (combinedConfigData != null && inputCombinedConfigData != null)
                {
                    if (combinedConfigData.OptionsData == null)
                    {
                        combinedConfigData.OptionsData = inputCombinedConfigData.OptionsData;
                    }
                    if (combinedConfigData.AdvancedOptionsData == null)
                    {
                        combinedConfigData.AdvancedOptionsData = inputCombinedConfigData.AdvancedOptionsData;
                    }
                }
                deviceConfig.ConfigData = JsonSerializer.Serialize(deviceData.Device.ConfigData);
            }
        }
        #endregion


        private static IConfigDataParser? LoadNacConfigDataAsync(CreateOrEditDeviceDto input, ref int skipSubSave, DeviceConfig deviceConfig)
        {
            var parser = ConfigDataFactory.Instance.GetHandler(DeviceType.NACControllerType);

            if (deviceConfig is not null && !string.IsNullOrEmpty(deviceConfig.ConfigData))
            {
                var dbCombinedConfig = JsonSerializer.Deserialize<NacGroupedData>(deviceConfig.ConfigData).CommonDgpOptions;
                var inputJson = parser?.Serialise(input.ConfigData);

                if (!string.IsNullOrEmpty(inputJson))
                {
                    var inputData = JsonSerializer.Deserialize<NacConfigCombinedDto>(inputJson);

                    inputData.CommonDgpOptions.LicenseStatus = dbCombinedConfig.LicenseStatus;
                    input.ConfigData = JsonSerializer.Serialize(inputData);

                    if (dbCombinedConfig?.Mode != NacMode.Combined && dbCombinedConfig?.Mode != NacMode.CombinedLift && dbCombinedConfig?.Mode != NacMode.CombinedDoorAndLift)
                    {
                        if (inputData.CommonDgpOptions.Mode == NacMode.Combined || inputData.CommonDgpOptions.Mode == NacMode.CombinedLift || inputData.CommonDgpOptions.Mode == NacMode.CombinedDoorAndLift)
                        {
                            skipSubSave = 4; //to add only combined

                            if (dbCombinedConfig?.Mode == NacMode.DoorAndLift)
                            {
                                skipSubSave += 4;
                            }
                        }
                    }
                }
            }

            return parser;
        }

        private async Task LoadControllerConfigDataAsync(CreateOrEditDeviceDto input, Device umsDevice, IConfigDataParser? parser, DeviceConfig? deviceConfig)
        {
            _controllerCommand = (umsDevice.Enabled == null || umsDevice.Enabled == false) ? ControlCommand.Disable : ControlCommand.Enable;
            string inputJson = parser?.Serialise(input.ConfigData);
            if (!string.IsNullOrEmpty(inputJson) && !string.IsNullOrEmpty(deviceConfig.ConfigData))
            {
                var inputConfigData = JsonSerializer.Deserialize<EnrollmentConfig>(inputJson);
                var enConfigData = JsonSerializer.Deserialize<EnrollmentConfig>(deviceConfig.ConfigData);

                if (inputConfigData != null && enConfigData != null)
                {
                    if(inputConfigData.EncryptionKeyChanged != true)
                    {
                        inputConfigData.EncryptionKey = CryptoPrivate.DecryptCypherText(enConfigData.EncryptionKey);
                    }

                    EncryptControllerSecrets(inputConfigData);

                    if (inputConfigData.LocationTimezoneId != enConfigData.LocationTimezoneId)
                    {
                        inputConfigData.TimezoneIdChanged = true;
                        var sysDeviceConfig = await _deviceConfigRepository.FirstOrDefaultAsync(x => x.DeviceId == umsDevice.Id && x.SubType == (short)DeviceType.SystemOptions);
                        if (sysDeviceConfig != null && !string.IsNullOrEmpty(sysDeviceConfig.ConfigData))
                        {
                            var sysOptionsData = JsonSerializer.Deserialize<SystemOptionsData>(sysDeviceConfig.ConfigData);
                            sysOptionsData.TZ = (ushort)(inputConfigData.LocationTimezoneId ?? 512);

                            sysDeviceConfig.ConfigData = JsonSerializer.Serialize(sysOptionsData);

                            _controllerTimezoneChanged = true;
                        }
                    }
                    input.ConfigData = JsonSerializer.Serialize(inputConfigData);
                }
            }
        }

        public async Task<int> GetDeviceCountByType(int controllerId, DeviceType deviceType)
        {
            return await DeviceCount(controllerId, deviceType);
        }

        [HttpPost]
        public virtual async Task<PagedResultDto<DeviceDto>> GetAll(GetWmsDevicesInput input)
        {
            if (input.DeviceTypeFilter == DeviceType.TimePeriod || (int)input.DeviceTypeFilter == (int)DeviceType.DayType || (int)input.DeviceTypeFilter == (int)DeviceType.SpecialDayType)
            {
                return await this.GetTimezoneDevicesInfo(input);
            }
            else if (input.DeviceTypeFilter == DeviceType.Holiday)
            {
                return await this.GetHolidayDevicesInfo(input);
            }

            return await this.GetDevicesInfo(input);
        }

        [HttpPost]
        public virtual async Task<PagedResultDto<DeviceDto>> GetAllExcludeControllers(GetWmsDevicesInput input)
        {
            if (input.DeviceTypeFilter == DeviceType.TimePeriod || (int)input.DeviceTypeFilter == (int)DeviceType.DayType || (int)input.DeviceTypeFilter == (int)DeviceType.SpecialDayType)
            {
                return await this.GetTimezoneDevicesInfo(input);
            }
            else if (input.DeviceTypeFilter == DeviceType.Holiday)
            {
                return await this.GetHolidayDevicesInfo(input);
            }

            return await this.GetDevicesInfo(input, true);
        }

        public async Task<IQueryable<DeviceDto>> GetDevicesQuery(GetWmsDevicesInput input, List<DeviceType> matchedTypes, IRepository<Device> deviceRepository,
            IRepository<DeviceConfig> deviceConfigRepository, IRepository<Site> siteRepository, IRepository<CustomMap> customMapRepository,
            IListAppService listAppService,
            IList<int> fitleredRegionIds,
            int userId,
            bool excludeLiftFloorNPanelFloor = false,
            bool excludeControllers = false,
            bool excludeReportTemplates = true)
        {
            {
                Device? parent = null;
                var isReader = false;
                if (input.DeviceTypeFilter == DeviceType.Reader)
                {
                    isReader = true;
                }
                else if (input.DeviceTypeFilter == DeviceType.Door)
                {
                    if (input.ParentIdFilter.HasValue)
                    {
                        parent = await _deviceRepository.FirstOrDefaultAsync((int)input.ParentIdFilter);
                        if (parent != null && parent.Type == DeviceType.Reader)
                        {
                            isReader = true;
                        }
                    }
                }

                var fields = new List<string>() {
                "Id",
                    "Name",
                    "Type",
                    "DeviceUid",
                    "Address",
                    "Identity",
                    "SiteId",
                    "Zone",
                    "ParentId",
                    "SerialNumber",
                    "Description",
                    "Type as DeviceTypeId",
                    "Enabled",
                    "ActionState",
                    "PendingChanges",
                    "MDM"
                };

                fields.Add("GetConfigurationData");

                var matchedDevices = deviceRepository.GetAll()
                        .Where(x => matchedTypes.Contains(x.Type))
                        .WhereIf(
                            !input.Filter.IsNullOrEmpty(),
                            p => p.Name.Contains(input.Filter) ||
                                p.Identity.Contains(input.Filter) ||
                                p.Description!.Contains(input.Filter)
                        )
                        .WhereIf(
                            input.SiteIdFilter.HasValue && input.SiteIdFilter != 0 && input.SiteIdFilter != -10,
                            p => p.SiteId == input.SiteIdFilter // select only top level devices. Not descendants
                        )
                        .WhereIf(
                            input.SiteIdFilter == -10,
                            p => p.SiteId == null // select only top level devices. Not descendants
                        )
                        .WhereIf(
                            input.ParentIdFilter.HasValue,
                            p => p.ParentId == input.ParentIdFilter
                        )
                        .WhereIf(
                            input.master == false,
                            p => p.SiteId != null
                        )
                        .WhereIf(
                            input.DeviceTypeFilter == DeviceType.Sensor &&
                            input.ParentIdFilter.HasValue,
                            p => p.Address != UmsConsts.Byte32 &&
                            (p.Type != DeviceType.Input && p.Type != DeviceType.Output)
                        )
                        .WhereIf(
                            input.DeviceTypeFilter == DeviceType.Input &&
                            input.ParentIdFilter.HasValue,
                            p => p.Address != UmsConsts.Byte32 &&
                            p.Type != DeviceType.DSSV2 &&
                            (p.Type != DeviceType.Output && p.Type != DeviceType.NotificationGroupMember)
                        )
                        .WhereIf(
                            input.DeviceTypeFilter == DeviceType.AccessLevel &&
                            input.ParentIdFilter.HasValue,
                            p => p.Address != UmsConsts.Byte32 && p.Type != DeviceType.NAC
                        )
                        .WhereIf(
                            input.DeviceTypeFilter == DeviceType.ReciprocalAccessLevel &&
                            input.ParentIdFilter.HasValue,
                            p => p.Address != UmsConsts.Byte32 && p.Type != DeviceType.NAC
                        )
                        .WhereIf(
                            input.DeviceTypeFilter == DeviceType.ElevatorGroup &&
                            input.ParentIdFilter.HasValue,
                            p => p.Type != DeviceType.NAC_RAS_Lift
                        )
                        .WhereIf(
                            input.DeviceTypeFilter == DeviceType.AccessLevelGroup &&
                            input.ParentIdFilter.HasValue,
                            p => p.Type != DeviceType.NAC
                        )
                        .WhereIf(
                            input.DeviceTypeFilter == DeviceType.LiftOutput &&
                            input.ParentIdFilter.HasValue,
                            p => p.Type != DeviceType.OutputType
                        )
                        .WhereIf(
                            input.ParentIdFilter.HasValue && input.DeviceTypeFilter == DeviceType.Reader,
                            p => p.Type == DeviceType.Reader && (p.Type != DeviceType.SmartCardProfile
                            && p.Type != DeviceType.NAC)
                        )
                        .WhereIf(
                            excludeControllers == true,
                            p => p.Type != DeviceType.Controller && p.Type != DeviceType.MDM && p.Type != DeviceType.cBridge
                                 && p.Type != DeviceType.RasBus
                                 && p.Type != DeviceType.Enrolment
                                 && p.Type != DeviceType.NAC
                                 && p.Type != DeviceType.comm
                                 && (p.Type != DeviceType.DoorController && p.Type != DeviceType.LiftController)
                        )
                        .WhereIf(
                            excludeReportTemplates,
                            p => p.Type != DeviceType.ReportTemplate
                        )
                        .WhereIf(
                        input.SiteIdFilter != null && (parent == null || (parent != null && (parent.Type == DeviceType.Reader || parent.Type == DeviceType.CommsConsole))),
                        u =>
                            (u.SiteId == input.SiteIdFilter && fitleredRegionIds.Contains(500)) ||
                            (u.SiteId != null && fitleredRegionIds.Contains((int)u.SiteId!))
                        );

                if (excludeLiftFloorNPanelFloor == true)
                {
                    matchedDevices = matchedDevices.WhereIf(
                              input.DeviceTypeFilter == DeviceType.OutputType || input.DeviceTypeFilter == DeviceType.LiftOutput,
                              p => p.Type != DeviceType.Lift && p.Type != DeviceType.PanelFloor
                          );
                }

                IQueryable<DeviceDto> finalPartialSummaryFinal;

                if (isReader == true)
                {
                    var sensors = matchedDevices
                        .Where(p => p.Identity == "2x65dd(064)#0.003").Select(x => x.Id);

                    var areaLinkIds = matchedDevices
                                        .Where(p => p.Type == DeviceType.Area).Select(x => x.Id);

                    var queryFie = deviceRepository.GetAll()
                        .Where(f => (f.Type == DeviceType.Sensor))
                        .WhereIf(
                            input.SiteIdFilter != null,
                                z => z.SiteId == input.SiteIdFilter)
                        .OrderBy(input.Sorting ?? "DeviceUid asc");

                    var queryF1Final = queryFie
                           .Select(x => new DeviceDto
                           {
                               Id = x.Id,
                               Name = x.Name,
                               Type = x.Type,
                               DeviceUid = x.DeviceUid,
                               Address = x.Address,
                               Identity = x.Identity,
                               SiteId = x.SiteId,
                               Zone = x.Zone,
                               ParentId = x.ParentId,
                               SerialNumber = x.SerialNumber,
                               Description = x.Description,
                               DeviceType = x.Type,
                               IsEnabled = x.Enabled,
                               ActionState = x.ActionState,
                               PendingChanges = x.PendingChanges,
                               MDM = x.MDM,
                               configurationData = null,
                               SourceId = x.SourceId
                           });

                    var areaLinks = matchedDevices
                        .Where(f => (f.Type == DeviceType.AreaLink) &&
                   (areaLinkIds.Contains((int)f.ParentId!)))
                        .Select(x => x.ParentId);

                    var queryF2Final = matchedDevices
                           .Select(x => new DeviceDto
                           {
                               Id = x.Id,
                               Name = x.Name,
                               Type = x.Type,
                               DeviceUid = x.DeviceUid,
                               Address = x.Address,
                               Identity = x.Identity,
                               SiteId = x.SiteId,
                               Zone = x.Zone,
                               ParentId = x.ParentId,
                               SerialNumber = x.SerialNumber,
                               Description = x.Description,
                               DeviceType = x.Type,
                               IsEnabled = x.Enabled,
                               ActionState = x.ActionState,
                               PendingChanges = x.PendingChanges,
                               MDM = x.MDM,
                               configurationData = null,
                               SourceId = x.SourceId
                           });

                    if (sensors.Count() > 0 || areaLinks.Count() > 0)
                    {
                        var queryF1FinalJoin = queryF1Final.Join(queryF2Final, f1 => f1.ParentId, f2 => f2.Id, (f1, f2) => new DeviceDto()
                        {
                            Id = f1.Id,
                            Name = SetAllowedColumn(f2.SiteId, userId, f1.Address, f1.DeviceType, f1.Name!, "Name"),
                            Type = f1.Type,
                            DeviceUid = f1.DeviceUid,
                            Address = f1.Address,
                            Identity = f1.Identity,
                            SiteId = f2.SiteId,
                            Zone = f2.Zone,
                            ParentId = f1.ParentId,
                            SerialNumber = f1.SerialNumber,
                            Description = f1.Description,
                            DeviceType = f1.DeviceType,
                            IsEnabled = f1.IsEnabled,
                            ActionState = f1.ActionState,
                            PendingChanges = f1.PendingChanges,
                            MDM = f1.MDM,
                            configurationData = null,
                            SourceId = f1.SourceId
                        });

                        finalPartialSummaryFinal = finalPartialSummaryFinal = queryF1FinalJoin;
                    }
                    else
                    {
                        finalPartialSummaryFinal = finalPartialSummaryFinal = queryF1Final;
                    }
                    return finalPartialSummaryFinal;
                }
                else
                {
                    var matchedTypelessDevice =
                        matchedDevices
                        .WhereIf(
                            input.DeviceTypeFilter == DeviceType.Door,
                            p => (p.Type != DeviceType.Reader && p.Type != DeviceType.Reader)
                        );

                    var queryFinal = deviceRepository.GetAll()
                        .Where(f => matchedTypelessDevice.Select(x => x.Id).Contains((int)f.Id) || matchedDevices.Select(x => x.Id).Contains((int)f.ParentId!))
                        .WhereIf(
                            input.SiteIdFilter != null,
                                z => z.SiteId == input.SiteIdFilter);

                    queryFinal = queryFinal
                        .OrderBy(input.Sorting ?? "DeviceUid asc");

                    var queryFinalFinal = queryFinal.Select(x => new DeviceDto
                    {
                        Id = x.Id,
                        Name = x.Name,
                        Type = x.Type,
                        DeviceUid = x.DeviceUid,
                        Address = x.Address,
                        Identity = x.Identity,
                        SiteId = x.SiteId,
                        Zone = x.Zone,
                        ParentId = x.ParentId,
                        SerialNumber = x.SerialNumber,
                        Description = x.Description,
                        DeviceType = x.Type,
                        IsEnabled = x.Enabled,
                        ActionState = x.ActionState,
                        PendingChanges = x.PendingChanges,
                        MDM = x.MDM,
                        configurationData = null,
                        SourceId = x.SourceId
                    });

                    if (parent != null && parent.Type == DeviceType.Reader)
                    {
                        var sensors = matchedDevices.Where(p => p.Identity == "2x3a03(a44)#0.1" || p.Identity == "2x3a03(a44)#0.2" || p.Identity == "2x3a03(a44)#0.3" || p.Identity == "2x3a03(a44)#0.4" || p.Identity == "2x3a03(a44)#0.5"
                        || p.Identity == "2x3a03(a44)#0.6" || p.Identity == "2x3a03(a44)#0.7" || p.Identity == "2x3a03(a44)#0.8").Select(x => x.Id);

                        var queryFie = deviceRepository.GetAll()
                            .Where(f => (f.Type == DeviceType.Sensor) &&
                       (matchedDevices.Select(x => x.Id).Contains((int)f.ParentId!)))
                            .WhereIf(
                            input.SiteIdFilter != null,
                                z => z.SiteId == input.SiteIdFilter);

                        var queryF1Final = queryFie
                           .Select(x => new DeviceDto
                           {
                               Id = x.Id,
                               Name = x.Name,
                               Type = x.Type,
                               DeviceUid = x.DeviceUid,
                               Address = x.Address,
                               Identity = x.Identity,
                               SiteId = x.SiteId,
                               Zone = x.Zone,
                               ParentId = x.ParentId,
                               SerialNumber = x.SerialNumber,
                               Description = x.Description,
                               DeviceType = x.Type,
                               IsEnabled = x.Enabled,
                               ActionState = x.ActionState,
                               PendingChanges = x.PendingChanges,
                               MDM = x.MDM,
                               configurationData = null,
                               SourceId = x.SourceId
                           });

                        var queryF2Final = matchedTypelessDevice.Select(x => new DeviceDto
                        {
                            Id = x.Id,
                            Name = x.Name,
                            Type = x.Type,
                            DeviceUid = x.DeviceUid,
                            Address = x.Address,
                            Identity = x.Identity,
                            SiteId = x.SiteId,
                            Zone = x.Zone,
                            ParentId = x.ParentId,
                            SerialNumber = x.SerialNumber,
                            Description = x.Description,
                            DeviceType = x.Type,
                            IsEnabled = x.Enabled,
                            ActionState = x.ActionState,
                            PendingChanges = x.PendingChanges,
                            MDM = x.MDM,
                            configurationData = null,
                            SourceId = x.SourceId
                        });

                        var queryF1TOJoin = queryF1Final
                            .Concat(queryF2Final);

                        if (sensors.Count() > 0)
                        {
                            finalPartialSummaryFinal = queryF1TOJoin;
                        }
                        else
                        {
                            finalPartialSummaryFinal = queryF2Final;
                        }
                        return finalPartialSummaryFinal;
                    }
                    else if (parent != null && parent.Type == DeviceType.CommsConsole)
                    {
                        var controllerDevices = matchedDevices.Where(p => p.Type == DeviceType.Controller || p.Type == DeviceType.MDM || p.Type == DeviceType.cBridge || p.Type == DeviceType.NAC || p.Type == DeviceType.RasBus || p.Type == DeviceType.Enrolment).Select(x => x.Id);

                        var queryFie = deviceRepository.GetAll()
                        .Where(f => (f.Type == DeviceType.Controller || f.Type == DeviceType.MDM || f.Type == DeviceType.cBridge || f.Type == DeviceType.NAC || f.Type == DeviceType.RasBus || f.Type == DeviceType.Enrolment) &&
                        (matchedDevices.Select(x => x.Id).Contains((int)f.ParentId!)))
                        .WhereIf(
                       input.SiteIdFilter != null,
                       z => z.SiteId == input.SiteIdFilter);

                        var queryF11Final = queryFie
                            .Select(x => new DeviceDto
                            {
                                Id = x.Id,
                                Name = x.Name,
                                Type = x.Type,
                                DeviceUid = x.DeviceUid,
                                Address = x.Address,
                                Identity = x.Identity,
                                SiteId = x.SiteId,
                                Zone = x.Zone,
                                ParentId = x.ParentId,
                                SerialNumber = x.SerialNumber,
                                Description = x.Description,
                                DeviceType = x.Type,
                                IsEnabled = x.Enabled,
                                ActionState = x.ActionState,
                                PendingChanges = x.PendingChanges,
                                MDM = x.MDM,
                                configurationData = null,
                                SourceId = x.SourceId
                            });

                        var queryF12Final = matchedTypelessDevice.Select(x => new DeviceDto
                        {
                            Id = x.Id,
                            Name = x.Name,
                            Type = x.Type,
                            DeviceUid = x.DeviceUid,
                            Address = x.Address,
                            Identity = x.Identity,
                            SiteId = x.SiteId,
                            Zone = x.Zone,
                            ParentId = x.ParentId,
                            SerialNumber = x.SerialNumber,
                            Description = x.Description,
                            DeviceType = x.Type,
                            IsEnabled = x.Enabled,
                            ActionState = x.ActionState,
                            PendingChanges = x.PendingChanges,
                            MDM = x.MDM,
                            configurationData = null,
                            SourceId = x.SourceId
                        });

                        if (controllerDevices.Count() > 0)
                        {
                            finalPartialSummaryFinal = queryF11Final;
                        }
                        else
                        {
                            finalPartialSummaryFinal = queryF12Final;
                        }
                        return finalPartialSummaryFinal;
                    }

                    if (parent != null)
                    {
                        HandleFloorSite(parent, userId, excludeLiftFloorNPanelFloor, queryFinalFinal, fields);
                    }
                    return queryFinalFinal;
                }
            }
        }
    }
}
