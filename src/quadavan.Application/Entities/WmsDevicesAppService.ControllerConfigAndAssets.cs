/*
 * Loads, saves and audits per-controller configuration blobs, and supplies helpers for device
 * filtering, assignment limits, unassigned-address lists, asset details and device conversion.
 * Configuration for a controller is stored as one DeviceConfig row per (DeviceId, SubType), where
 * SubType is a DeviceType value. ConfigDataFactory handlers chosen by type and version parse and
 * serialise that row. Reads may upgrade old UltraSync and hold-up formats, decrypt secrets on the
 * way out and encrypt them on the way in. Saves run through _auditHelper to build change logs and
 * leave the new device uid in the shared _configUid field. Raw SQL counts cap how many devices of
 * a type a controller may hold in an address range.
 */
using Abp.Application.Services.Dto;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Extensions;
using Abp.Linq.Extensions;
using Abp.Runtime.Validation;
using Abp.UI;
using Abp.Zero.Configuration;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using quadavan.Authorization.Roles;
using quadavan.Authorization.Users;
using quadavan.Entities.Common;
using quadavan.Entities.Dtos;
using quadavan.EntityFrameworkCore;
using Abp.EntityFrameworkCore.Uow;
using quadavan.Localization;
using quadavan.MultiTenancy;
using quadavan.ServiceCore.Shared;
using quadavan.Services.ConfigDataParser;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using System.Collections;
using Castle.Core.Internal;


namespace quadavan.Entities
{
    public partial class WmsDevicesAppService : quadavanOperationListAppServiceBase<DeviceDto>, IWmsDevicesAppService
    {
        #region Save Config Data

        /// <summary>
        /// Builds a holiday-type audit record in the shared _umsAuditInfo field and returns its
        /// change logs as JSON, or an empty string when nothing changed. AbpSession.UserId is cast
        /// to int, so a signed-in user is needed.
        /// </summary>
        private string DoHoidayTypeAuditLog(CreateOrEditDeviceDto holidayDevice, Device oldDevice)
        {
            // Holiday types are addressed by id with parent 0; a new one has no Id yet and gets 0.
            int holidayId = holidayDevice.Id ?? 0;
            string holidayUid = UidHelper.BuildDeviceUid(DeviceType.Holidaytype, 0, holidayId);
            _umsAuditInfo = new UmsAuditInfo
            {
                OperatorId = (int)AbpSession.UserId,
                DeviceName = holidayDevice.Name,
                EventUid = holidayUid,
                DeviceType = DeviceType.Holidaytype,
                DbActionType = DbActionType.Modified,
                ChangeLogs = new List<ChangeLog>()
            };
            // Compares the new name with the stored device and adds an entry to
            // _umsAuditInfo.ChangeLogs, so _umsAuditInfo must be assigned first.
            AddDeviceNameChangeLog(holidayDevice.Name, oldDevice);
            var sOptions = new JsonSerializerOptions
            {
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            };
            string changeLog = "";
            if (_umsAuditInfo.ChangeLogs.Count > 0)
            {
                // Every backslash is stripped from the serialised text, so escaped quotes inside
                // values lose their escape character.
                changeLog = System.Text.Json.JsonSerializer.Serialize(_umsAuditInfo.ChangeLogs, sOptions).Replace("\\", "");
            }
            return changeLog;
        }
        /// <summary>
        /// Returns the device with the configuration for the requested subtype attached, or null
        /// when no device has input.Id. The returned Type is input.DeviceType, not the stored
        /// device type.
        /// </summary>
        public async Task<CreateOrEditDeviceDtoOutput> GetControllerConfigForEdit(GetConfigForEditInput input)
        {
            var umsDevice = await _deviceRepository.FirstOrDefaultAsync(input.Id);
            if (umsDevice != null)
            {

                var output = new CreateOrEditDeviceDtoOutput
                {
                    Device = ObjectMapper.Map<CreateOrEditDeviceDto>(umsDevice)
                };
                output.Device.Type = input.DeviceType;
                // PanelOptions is not stored as one row; it is put together from ten separate
                // subtype rows. Any subtype with no row comes back null, and casting null leaves
                // that property null.
                if (input.DeviceType == DeviceType.PanelOptions)
                {
                    var panelOptions = new AllPanelOptionsData();
                    panelOptions.AutoReset = (AutoResetData)await LoadPanelConfigData(umsDevice.Id, DeviceType.AutoResetOptions);
                    panelOptions.AutBatteryTest = (BatteryTestData)await LoadPanelConfigData(umsDevice.Id, DeviceType.BatteryTestOptions);
                    panelOptions.ClockCorrection = (ClockCorrectionData)await LoadPanelConfigData(umsDevice.Id, DeviceType.ClockCorrectionDSTOptions);
                    panelOptions.CustomRasDisplay = (CustomRasDisplayData)await LoadPanelConfigData(umsDevice.Id, DeviceType.CustomRasDisplayOptions);
                    panelOptions.NextService = (NextServiceData)await LoadPanelConfigData(umsDevice.Id, DeviceType.NextServiceOptions);
                    panelOptions.SummaryEventFlags = (SummaryEventFlagsData)await LoadPanelConfigData(umsDevice.Id, DeviceType.SummaryEventFlags);
                    panelOptions.SystemOptions = (SystemOptionsData)await LoadPanelConfigData(umsDevice.Id, DeviceType.SystemOptions);
                    panelOptions.Timers = (TimersData)await LoadPanelConfigData(umsDevice.Id, DeviceType.Timers);
                    panelOptions.VaultArea = (VaultAreaData)await LoadPanelConfigData(umsDevice.Id, DeviceType.VaultArea);
                    panelOptions.UltraSyncOptions = (UltraSyncOptionsData)await LoadPanelConfigData(umsDevice.Id, DeviceType.UltraSyncOption);
                    output.Device.ConfigData = panelOptions;
                }
                else
                {
                    // Secrets are stored encrypted, so UltraSync and Reader configs are decrypted
                    // before they reach the editor. Other types are returned exactly as parsed.
                    output.Device.ConfigData = await LoadPanelConfigData(umsDevice.Id, input.DeviceType);
                    if (output.Device.Type == DeviceType.UltraSyncOption)
                    {
                        DecryptUltraSyncOptionsSecrets(ref output);
                    }
                    else if (output.Device.Type == DeviceType.Reader)
                    {
                        DecryptReaderOptionsSecrets(output);
                    }
                }

                return output;
            }
            return null;
        }

        /// <summary>
        /// Finds the DeviceConfig row for (controllerId, deviceType) and turns its ConfigData into
        /// a typed object through the factory handler for the row's version. Returns null when no
        /// row exists.
        /// </summary>
        private async Task<object> LoadPanelConfigData(int controllerId, DeviceType deviceType)
        {
            var configObj = await _deviceConfigRepository.FirstOrDefaultAsync(x => x.DeviceId == controllerId && x.SubType == (int)deviceType);
            if (configObj != null)
            {
                // Version-1 UltraSync and hold-up data is parsed with the version-1 handler and
                // then passed through the version-2 handler's Upgrade, so callers always get the
                // newer shape. The stored row is not rewritten here.
                if ((deviceType == DeviceType.UltraSyncOption && configObj.Version == (int)UltrasyncOptionsDataVersion.Version1) ||
                    (deviceType == DeviceType.HoldUps && configObj.Version == (int)HoldUpDataVersion.Version1))
                {
                    var ser = ConfigDataFactory.Instance.GetHandler(deviceType, 1);
                    var handler = ConfigDataFactory.Instance.GetHandler(deviceType, (int)UltrasyncOptionsDataVersion.Version2);
                    var config = ser.Parse(configObj.ConfigData);
                    config = handler.Upgrade(config);
                    return config;
                }
                else
                {
                    // Every other row is parsed by the handler for its own stored version.
                    var handler = ConfigDataFactory.Instance.GetHandler(deviceType, configObj.Version.Value);
                    return handler.Parse(configObj.ConfigData);
                }
            }
            return null;
        }

        /// <summary>
        /// Saves one configuration subtype for a controller, creating the row when none exists.
        /// Audit logs are built from the stored row before its data is overwritten.
        /// </summary>
        public async Task CreateOrEditControllerConfig(CreateOrEditControllerConfigDto input)
        {
            // The handler runs when the current unit of work completes, after InsertOrUpdateAsync
            // below has been flushed.
            _unitOfWorkManager.Current.Completed += Current_Completed;
            try
            {
                var umsDevice = await _deviceRepository.FirstOrDefaultAsync(input.Id);
                // The audit helper is seeded with the incoming data and the stored device before
                // any change, so later Handle and AddChangeLogs calls can compare against both.
                await _auditHelper.InitAsync(new CreateOrEditDeviceDto { Id = input.Id, Type = input.Type, ConfigData = input.ConfigData }, umsDevice, (int)AbpSession.UserId, _deviceRepository, DbActionType.Modified);

                DeviceConfig configObj = await _deviceConfigRepository.FirstOrDefaultAsync(x => x.DeviceId == input.Id && x.SubType == (int)input.Type);
                // A new row has nothing to compare with, so no change logs are written for it.
                if (configObj == null)
                {
                    configObj = new DeviceConfig
                    {
                        DeviceId = input.Id,
                        TenantId = AbpSession.TenantId,
                        SubType = (int?)input.Type,
                    };
                }
                else
                {
                    // Some subtypes need flags and enums mapped to readable values before change
                    // logs are built. SummaryEventFlags and AutoResetOptions need no mapping, and
                    // types not listed here go straight to AddChangeLogs.
                    switch (input.Type)
                    {
                        case DeviceType.SystemOptions:
                            _auditHelper.HandleSystemOptionsFlagsAndEnums(input, umsDevice, configObj);
                            break;
                        case DeviceType.UltraSyncOption:
                            _auditHelper.HandleUltraSyncOptionsFlags(input, umsDevice, configObj);
                            break;
                        case DeviceType.BatteryTestOptions:
                            _auditHelper.HandleBatteryTestEnums(input, umsDevice, configObj);
                            break;
                        case DeviceType.ClockCorrectionDSTOptions:
                            _auditHelper.HandleClockCorrectionAndDstEnums(input, umsDevice, configObj);
                            break;
                        case DeviceType.Reader:
                            _auditHelper.HandleOnboardOptionsEnums(input, umsDevice, configObj);
                            break;
                        case DeviceType.SummaryEventFlags:
                            break;
                        case DeviceType.AutoResetOptions:
                            break;
                    }

                    // Runs while configObj.ConfigData still holds the stored value, because it is
                    // overwritten only at the Serialise step below.
                    _auditHelper.AddChangeLogs(configObj); //Log all changes
                }
                // Secrets are encrypted after auditing and just before serialising, so the audit
                // helpers above saw the values as submitted.
                if (input.Type == DeviceType.UltraSyncOption)
                {
                    var configData = input.ConfigData;
                    EncryptUltraSycOptionsSecrets(ref configData);
                    input.ConfigData = configData;
                }
                else if (input.Type == DeviceType.Reader)
                {
                    var configData = input.ConfigData;
                    EncryptReaderOptionsSecrets(ref configData);
                    input.ConfigData = configData;
                }

                // Version 0 is passed to get the serialising handler for the current format,
                // whatever version the row had before.
                var configObjHandler = ConfigDataFactory.Instance.GetHandler(input.Type, 0);
                configObj.ConfigData = configObjHandler.Serialise(input.ConfigData);
                await _deviceConfigRepository.InsertOrUpdateAsync(configObj);

                // The uid for (type, controller, address 0) is kept in a field rather than
                // returned.
                _configUid = UidHelper.BuildDeviceUid(input.Type, input.Id, 0);
            }
            catch (JsonException ex)
            {
                // Malformed config JSON reaches the caller as a user-facing error with code 1 and
                // the parser's message.
                throw new UserFriendlyException(1, ex.Message);
            }
        }

        #endregion

        /// <summary>
        /// Maps the resource manager's supported time zones to DTOs. The work is synchronous and
        /// wrapped in a completed Task.
        /// </summary>
        public Task<IList<SupportTimeZoneDto>> GetSupportTimeZones()
        {
            var srcZones = _serviceWmsPlusResourceManager.GetSupportTimeZoneInfos();
            var list = new List<SupportTimeZoneDto>();
            foreach (var z in srcZones)
            {
                list.Add(new SupportTimeZoneDto
                {
                    Id = z.Id,
                    DisplayName = z.DisplayName
                });
            }
            return Task.FromResult(list as IList<SupportTimeZoneDto>);
        }
        #region Filter helper
        /// <summary>
        /// Expands status filters into the concrete device types to query. Group types fan out to
        /// their members and any other type passes through as is. A null list gives an empty list.
        /// Duplicates are kept, for example [Contact, IndicatorGroup] gives 10 entries with
        /// PIRLiveWalkTest twice.
        /// </summary>
        public static IList<DeviceType> GetFilteredDeviceTypes(IList<StatusFilter> statusFilers)
        {
            var filteredDeviceType = new List<DeviceType>();
            if (statusFilers != null)
            {
                foreach (var f in statusFilers)
                {
                    switch (f.DeviceType)
                    {
                        case DeviceType.Contact:
                            filteredDeviceType.Add(DeviceType.Contact);
                            filteredDeviceType.Add(DeviceType.PIRLiveWalkTest);
                            break;
                        case DeviceType.ReadHead:
                            filteredDeviceType.Add(DeviceType.ReadHeadCard);
                            filteredDeviceType.Add(DeviceType.ReadHeadPIN);
                            filteredDeviceType.Add(DeviceType.ReadHeadBoth);
                            break;
                        case DeviceType.RasPoint:
                            filteredDeviceType.Add(DeviceType.RasCircuit);
                            filteredDeviceType.Add(DeviceType.RasFunction1);
                            filteredDeviceType.Add(DeviceType.RasFunction2);
                            break;
                        case DeviceType.IndicatorGroup:
                            filteredDeviceType.Add(DeviceType.IndicatorArea);
                            filteredDeviceType.Add(DeviceType.IndicatorDoor);
                            filteredDeviceType.Add(DeviceType.IndicatorSystem);
                            filteredDeviceType.Add(DeviceType.IndicatorZone);
                            filteredDeviceType.Add(DeviceType.IndicatorOutput);
                            filteredDeviceType.Add(DeviceType.IndicatorTimer);
                            filteredDeviceType.Add(DeviceType.DoorArea);
                            filteredDeviceType.Add(DeviceType.PIRLiveWalkTest);
                            break;
                        default:
                            filteredDeviceType.Add(f.DeviceType);
                            break;
                    }
                }
            }
            return filteredDeviceType;
        }
        /// <summary>
        /// Returns each filter's EventCode as an int, in order and with duplicates. Unlike
        /// GetFilteredDeviceTypes it has no null check, so a null list throws.
        /// </summary>
        public static IList<int> GetFilteredStatus(IList<StatusFilter> statusFilers)
        {
            var filteredStatus = new List<int>();
            foreach (var f in statusFilers)
            {
                filteredStatus.Add((int)f.EventCode);
            }
            return filteredStatus;
        }

        #endregion Filter helper

        /// <summary>
        /// In select-all mode the count is recomputed through UpdateSelectAll with a default input.
        /// Otherwise the base class count is used.
        /// </summary>
        public override async Task<int> GetSelectedCount()
        {
            if (await IsSelectAll())
            {
                return await UpdateSelectAll<GetWmsDevicesInput>(new GetWmsDevicesInput(), false);
            }
            return await base.GetSelectedCount();
        }

        #region Create Or Edit

        /// <summary>
        /// Counts the undeleted devices of deviceType whose Address lies in [deviceRangeMin,
        /// deviceRangeMax] on the controller whose DeviceUid equals controllerId. Returns false
        /// once that count reaches the limit.
        /// </summary>
        protected async Task<bool> CheckAssignmentLimit(int controllerId, DeviceType deviceType, int deviceRangeMin, int deviceRangeMax)
        {
            // new int() is 0.
            int count = new int();
            var withinLimit = true;
            var sqlStrBuilder = new StringBuilder();
            sqlStrBuilder.AppendLine("SELECT  Count([W].[id]) AS [Count] FROM [dbo].[UMSDevices] AS [W] INNER JOIN [dbo].[UMSControllers] AS [C1] ON [W].[ParentId] = [C1].[Id] WHERE ([C1].[DeviceUid] = @controllerId) AND ([W].[Address] >= @deviceRangeMin) AND ([W].[Address] <= @deviceRangeMax) AND ([W].[IsDeleted] = 0) AND ([W].[Type] = @deviceType)");
            // The raw SQL runs on the current unit of work's DbContext, so it sees the same
            // connection and transaction as the repositories.
            await CurrentUnitOfWork.GetDbContext<quadavanDbContext>().Database.ExecuteSqlCommandAsync(async (command, cancellationToken) =>
            {
                AddSqlParameter(command, "@controllerId", controllerId);
                AddSqlParameter(command, "@deviceRangeMin", deviceRangeMin);
                AddSqlParameter(command, "@deviceRangeMax", deviceRangeMax);
                AddSqlParameter(command, "@deviceType", (int)deviceType);
                // COUNT yields a single row, so the loop body runs once. The return only leaves
                // the lambda, and withinLimit carries the result out.
                using var reader = await command.ExecuteReaderAsync();
                while (reader.Read())
                {
                    // A column name is passed here, which needs a GetInt32 overload that takes a
                    // name rather than an ordinal.
                    count = reader.GetInt32("Count");
                    // A controller whose range reaches past the standard holiday table (a NAC) is
                    // held to NacHolidayMax; every other one is held to HolidayLimit.
                    if (deviceRangeMax > ServiceCoreConsts.HolidayLimit)
                    {
                        // Reaching the maximum already counts as full; for example a count equal
                        // to NacHolidayMax gives false.
                        if (count >= ServiceCoreConsts.NacHolidayMax)
                        {
                            withinLimit = false;
                            return;
                        }
                    }
                    else
                    {
                        if (count >= ServiceCoreConsts.HolidayLimit)
                        {
                            withinLimit = false;
                            return;
                        }
                    }
                }

            }, sqlStrBuilder.ToString());
            // True means one more device still fits.
            return withinLimit;
        }

        #region Libraries

        /// <summary>
        /// Same count query as CheckAssignmentLimit with a single cap, TimezoneLimit. Returns false
        /// once the count is equal to or greater than that limit.
        /// </summary>
        protected async Task<bool> CheckTimezoneAssignmentLimit(int controllerId, DeviceType deviceType, int deviceRangeMin, int deviceRangeMax)
        {
            int count = new int();
            var withinLimit = true;
            var sqlStrBuilder = new StringBuilder();
            sqlStrBuilder.AppendLine("SELECT  Count([W].[id]) AS [Count] FROM [dbo].[UMSDevices] AS [W] INNER JOIN [dbo].[UMSControllers] AS [C1] ON [W].[ParentId] = [C1].[Id] WHERE ([C1].[DeviceUid] = @controllerId) AND ([W].[Address] >= @deviceRangeMin) AND ([W].[Address] <= @deviceRangeMax) AND ([W].[IsDeleted] = 0) AND ([W].[Type] = @deviceType)");
            await CurrentUnitOfWork.GetDbContext<quadavanDbContext>().Database.ExecuteSqlCommandAsync(async (command, cancellationToken) =>
            {
                AddSqlParameter(command, "@controllerId", controllerId);
                AddSqlParameter(command, "@deviceRangeMin", deviceRangeMin);
                AddSqlParameter(command, "@deviceRangeMax", deviceRangeMax);
                AddSqlParameter(command, "@deviceType", (int)deviceType);
                using var reader = await command.ExecuteReaderAsync();
                while (reader.Read())
                {
                    count = reader.GetInt32("Count");
                    if (count >= ServiceCoreConsts.TimezoneLimit)
                    {
                        withinLimit = false;
                        return;
                    }
                }

            }, sqlStrBuilder.ToString());
            return withinLimit;
        }

        /// <summary>
        /// Creates a provider-neutral parameter through the command itself, so values are bound
        /// rather than spliced into the SQL text.
        /// </summary>
        private static void AddSqlParameter(DbCommand command, string name, object value)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value;
            command.Parameters.Add(parameter);
        }

        /// <summary>
        /// Lists every free address slot of deviceType under every Controller and ZBC device, as
        /// rows ready for selection. The work is done in memory and then exposed as an IQueryable.
        /// </summary>
        protected async Task<IQueryable<UmsDeviceConfigCommon>> GetAllUnassignedQuery(ListCommonInput input, DeviceType deviceType)
        {
            var devices = _deviceRepository.GetAllIncluding(d => d.Parent).Where(x => x.Type == DeviceType.Controller || x.Type == DeviceType.ZBC).ToList();
            var unAssigned = new List<UmsDeviceConfigCommon>();
            foreach (var controller in devices)
            {
                // A ZBC parent allows 31 slots. A controller's slot count comes from its panel
                // model's Max for deviceType, which needs Model to have a value.
                int limit = controller.Type == DeviceType.ZBC ? 31 : _serviceWmsPlusResourceManager.GetModelSupportLimitsInfo((PanelModel)controller.Model.Value).Max[deviceType];

                // Slots are numbered 1..n and then multiplied by the type's stride. For example,
                // Bus on a controller with a limit of 4 gives addresses 8, 16, 24 and 32.
                int range = 1;
                switch (deviceType)
                {
                    case DeviceType.ZBC:
                        range = 16; break;
                    case DeviceType.OMNIIIc:
                        range = 9; break;
                    case DeviceType.Bus:
                        range = 8; break;
                    default:
                        break;
                }
                // ZBC numbering starts at 32, so a ZBC-type list with stride 16 runs 512, 528 and
                // so on.
                var limitMin = deviceType == DeviceType.ZBC ? 32 : 1;

                var list = Enumerable.Range(limitMin, limit).Select(i => i * range);
                var assigned = _deviceRepository.GetAll().Where(x => x.ParentId == controller.Id && x.Type == deviceType).Select(x => x.Address);

                // Left join that keeps only candidate addresses with no matching assigned device.
                // The assigned query is evaluated for each candidate.
                var avail = from l in list
                            from a in assigned.Where(r => r == l).DefaultIfEmpty()
                            where a == null
                            select l;

                foreach (var host in avail)
                {
                    var data = new UmsDeviceConfigCommon
                    {
                        ControllerName = $"{(controller.Type == DeviceType.Controller ? "Controller" : "ZBC Module")} - {controller.Address}{(controller.Type == DeviceType.ZBC ? $".{host / 16}" : "")}",
                        ControllerId = controller.Id,
                        Address = host
                    };
                    data.DeviceUid = UidHelper.BuildDeviceUid(deviceType, controller.Id, host);
                    data.DeviceType = deviceType;
                    unAssigned.Add(data);
                }
            }
            // Sorted by the label string and then by address.
            return unAssigned.OrderBy(x => x.ControllerName).ThenBy(x => x.Address).AsQueryable();
        }

        #endregion

        /// <summary>
        /// Converts the two service dates in place on the DTO passed in.
        /// </summary>
        private void ConvertDatetimeToUtc(DeviceAssetDto input)
        {
            input.LastServiced = TcUtility.ConvertDatetimeToUtc(input.LastServiced);
            input.NextServiceDue = TcUtility.ConvertDatetimeToUtc(input.NextServiceDue);
        }

        /// <summary>
        /// Returns a device's asset fields with dates converted. A missing id throws a user-facing
        /// error with code 5.
        /// </summary>
        public async Task<DeviceAssetDto> GetDeviceAssetForEdit(EntityDto input)
        {
            var device = await _deviceRepository.FirstOrDefaultAsync(input.Id);
            if (device == null)
            {
                throw new UserFriendlyException(5,
                    $"Record {input.Id} does not exist");
            }

            var dto = ObjectMapper.Map<DeviceAssetDto>(device);
            ConvertDatetimeToUtc(dto);

            return dto;
        }

        /// <summary>
        /// Updates asset fields on an existing device. An Id of 0 or less, or an unknown id, does
        /// nothing and raises no error.
        /// </summary>
        public async Task AddOrUpdateAssetDetails(DeviceAssetDto input)
        {
            if (input.Id > 0)
            {
                var umsDevice = await _deviceRepository.FirstOrDefaultAsync(input.Id);
                if (umsDevice != null)
                {
                    // Dates are converted before the audit log so the log compares converted
                    // values against the stored ones.
                    ConvertDatetimeToUtc(input);
                    await _auditHelper.AddAssetDetailsLog(input, umsDevice, (int)AbpSession.UserId, _deviceRepository, DbActionType.Modified);

                    // No Update call follows; the entity loaded in this unit of work is changed in
                    // place.
                    umsDevice.AssetType = input.AssetType;
                    umsDevice.LastServiced = input.LastServiced;
                    umsDevice.NextServiceDue = input.NextServiceDue;
                    umsDevice.Manufacturer = input.Manufacturer;
                    umsDevice.ModelPartNumber = input.ModelPartNumber;
                    umsDevice.Description = input.Description;
                    umsDevice.InstalledBy = input.InstalledBy;
                }
            }
        }

        #endregion

        #region Convert to different product/types (Only used in MobileWorks button)               
        /// <summary>
        /// Allowed conversions: ReadHead to CPM or Output, Input or SixInOutModule to Input or
        /// Output, and SwipeLock to CBCModule. Every other pair returns false.
        /// </summary>
        private bool ValidateTarget(DgpModel sourceType, ConvertDeviceType targetType)
        {
            switch (targetType)
            {
                case ConvertDeviceType.CPM:
                    if (sourceType == DgpModel.ReadHead)
                        return true;
                    break;
                case ConvertDeviceType.Input:
                    if (sourceType == DgpModel.Input || sourceType == DgpModel.SixInOutModule)
                        return true;
                    break;
                case ConvertDeviceType.Output:
                    if (sourceType == DgpModel.Input || sourceType == DgpModel.SixInOutModule || sourceType == DgpModel.ReadHead)
                        return true;
                    break;
                case ConvertDeviceType.CBCModule:
                    if (sourceType == DgpModel.SwipeLock)
                        return true;
                    break;
            }
            return false;
        }

        private bool ValidateNacConversion(Device umsDevice)
        {
            return true;
        }

        /// <summary>
        /// Tells whether comm path number no is the selected path on an enabled Ethernet or radio
        /// interface in the controller's UltraSync config. Returns false for a null number, a
        /// missing row or missing interface settings.
        /// </summary>
        private async Task<bool> UsedByUltrasync(int? no, int controllerId)
        {
            if (no != null)
            {
                var configObj = await _deviceConfigRepository.FirstOrDefaultAsync(x => x.IsDeleted == false && x.DeviceId == controllerId && x.SubType == (int)DeviceType.UltraSyncOption);
                if (configObj != null)
                {
                    // The row is deserialised directly with default JsonSerializer options rather
                    // than through the versioned handler.
                    var usOps = JsonSerializer.Deserialize<UltraSyncOptionsData>(configObj.ConfigData);
                    if (usOps?.InterfaceSettingsData != null)
                    {
                        if (usOps.InterfaceSettingsData.EthernetPathEnabled != null && usOps.InterfaceSettingsData.EthernetPathEnabled.Value == true)
                        {
                            if (usOps.InterfaceSettingsData.EthernetCommPath == no)
                            {
                                return true;
                            }
                        }
                        if (usOps.InterfaceSettingsData.RadioPathEnabled != null && usOps.InterfaceSettingsData.RadioPathEnabled.Value == true)
                        {
                            if (usOps.InterfaceSettingsData.RadioCommPath == no)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        private async Task<bool> ValidateDiscoveryConversion(Device umsDevice)
        {
            await _deviceRepository.EnsureCollectionLoadedAsync(umsDevice, x => x.DeviceConfigs);

            return true;
        }

        private async Task<bool> ValidateHelper(Device umsDevice, ConvertDeviceType targetType)
        {
            //these can be converted to anything if they are not used by anything else
            if (umsDevice.Type == DeviceType.OctalOffCard || umsDevice.Type == DeviceType.FourInputsOffCard)
            {
                return true;
            }

            // Child boards and a PIR live walk test config are looked up only when the device is
            // not an off-card type.
            var childBrds = await _deviceRepository.CountAsync(b => b.IsDeleted == false && b.ParentId == umsDevice.Id);
            var configObj = await _deviceConfigRepository.FirstOrDefaultAsync(x => x.IsDeleted == false && x.DeviceId == umsDevice.Id && x.SubType == (int)DeviceType.PIRLiveWalkTest);
            if (childBrds > 0 && configObj != null)
            {
                if (umsDevice.Type == DeviceType.Input || umsDevice.Type == DeviceType.SixInOutModule)
                {
                    if (targetType == ConvertDeviceType.Output)
                    {
                        configObj.LoadIfNot(x => x.DeviceConfigRegs);
                        var regs = configObj.DeviceConfigRegs.Where(x => x.IsDeleted == false).ToList();
                        foreach (var reg in regs)
                        {
                            reg.LoadIfNot(x => x.Data);
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Inserts the given Device object as a new bus at addr and gives it its own config row.
        /// The caller's object is changed and reused, and ParentId must have a value.
        /// </summary>
        private async Task CreateBusConfiguration(Device bus, BusConfigData busConfig, int addr)
        {
            var dev = bus;
            // Id is set to 0 so the insert creates a new row instead of updating the source
            // device.
            dev.Id = 0;

            dev.Address = addr;
            dev.DeviceUid = UidHelper.BuildDeviceUid(DeviceType.Bus, dev.ParentId.Value, dev.Address.Value);
            // The name follows the pattern "Bus-<uid>".
            dev.Name = $"{DeviceType.Bus}-{dev.DeviceUid}";

            int id = await _deviceRepository.InsertAndGetIdAsync(dev);

            //Create new config entry
            DeviceConfig configObj = new DeviceConfig();
            configObj.DeviceId = id;
            configObj.TenantId = dev.TenantId;
            // The byte cast keeps only the low 8 bits, so addr 260 is stored as BusId 4.
            busConfig.BusId = (byte)addr;
            // The JSON is written with default serializer options, and no SubType is set on this
            // row.
            configObj.ConfigData = System.Text.Json.JsonSerializer.Serialize(busConfig);

            await _deviceConfigRepository.InsertAsync(configObj);
        }

        #endregion

        /// <summary>
        /// Resets a comms path's common data to fixed defaults, then disables the path device and
        /// names it "NONE". Both objects are changed only in memory.
        /// </summary>
        private void SetToNone(Device path, CommsPathGroupData commsPathData)
        {
            //Common
            commsPathData.CommonData.Location = (byte)1;
            commsPathData.CommonData.ReportFormat = (byte)0;
            commsPathData.CommonData.AccountNumber = 1;
            commsPathData.CommonData.Slot = (byte)0;
            path.Enabled = false;
            path.Name = "NONE";
        }
    }
}
