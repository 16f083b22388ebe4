/*
 * Creates device records and stores their configuration data. Timezone and holiday records are
 * tied to a controller through TimezoneHolidayLink rows. Other paths create top-level devices,
 * give a new controller its default timezone links and two bus devices, and check the WMSPlus
 * licence limit on controllers. Configuration arrives as a dynamic value: a handler from
 * ConfigDataFactory turns it into JSON, the JSON is read into a typed model, secret fields are
 * encrypted, and the model is written back to JSON before it is saved. Several creation paths also
 * set the shared _configUid field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Abp.Extensions;
using Abp.UI;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;
using quadavan.Services.ConfigDataParser;

namespace quadavan.Entities
{
    public partial class WmsDevicesAppService : quadavanOperationListAppServiceBase<DeviceDto>, IWmsDevicesAppService
    {
        /// <summary>
        /// Requires a ParentId, which is the controller, or it throws error code 2. The duplicate
        /// check here always passes DeviceType.Timezone. A soft timezone is stored as an ordinary
        /// Timezone device. Every other type goes to CreateTimezoneHolidayRecord, which checks
        /// again using the mapped type.
        /// </summary>
        private async Task CreateTimezoneRecord(CreateOrEditDeviceDto input)
        {
            var umsDevice = this.ObjectMapper.Map<Device>(input);
            if (umsDevice.ParentId.HasValue)
            {
                if (IsControllerTimezoneHolidayRecordExists(input.ParentId.Value, DeviceType.Timezone, input.Address.Value))
                {
                    throw new UserFriendlyException((int)ServiceDistribution.Shared.QueryReturnCodes.ItemAlreadyExist,
                        L("DuplicateRecord"));
                }

                var id = -1;
                if (input.Type == DeviceType.SoftTimezone)
                {
                    if (!TcUtility.IsSoftTimezoneRange(input.Address.Value))
                        throw new UserFriendlyException((int)ServiceDistribution.Shared.QueryReturnCodes.InvalidInputParameter,
                            L("InvalidAddressParameter"));

                    // The type is switched before the uid is built, so the uid uses Timezone, the
                    // controller id and the original address. For example, input address 5 with
                    // RelayNo 3 gives a uid built from (Timezone, controller, 5), a stored Address
                    // of 3, and a link RecordNo of 5.
                    umsDevice.Type = DeviceType.Timezone;
                    _configUid = UidHelper.BuildDeviceUid(umsDevice.Type, umsDevice.ParentId.Value,
                        umsDevice.Address.Value);
                    umsDevice.Identity = _configUid;
                    umsDevice.DeviceUid = _configUid;

                    // The SoftTimezone handler turns the dynamic ConfigData into JSON, and that
                    // JSON is read as SoftTimezoneData only to get RelayNo. This path does not
                    // call AddDeviceConfigData, so no DeviceConfig row is written here.
                    var data = JsonSerializer.Deserialize<SoftTimezoneData>(ConfigDataFactory.Instance
                        .GetHandler(DeviceType.SoftTimezone, 0)
                        .Serialise(input.ConfigData));
                    umsDevice.Address = data.RelayNo;

                    id = await _deviceRepository.InsertAndGetIdAsync(umsDevice);
                    // The new id is copied back into the input DTO, so the audit entry initialised
                    // below refers to the saved row.
                    input.Id = id;
                    // The link row is written only when the insert returned a positive id.
                    if (id > 0)
                    {
                        await _tzLinkRepository.InsertAsync(new TimezoneHolidayLink
                        {
                            ControllerId = umsDevice.ParentId.Value,
                            DeviceId = id,
                            RecordNo = input.Address.Value
                        });
                    }
                    // The audit helper is initialised and the log is sent straight away on this
                    // branch.
                    await _auditHelper.InitAsync(input, umsDevice, (int)AbpSession.UserId.Value, _deviceRepository, DbActionType.Add);
                    await _auditHelper.SendAuditLog();
                }
                else
                {
                    await CreateTimezoneHolidayRecord(input);
                }
            }
            else
            {
                throw new UserFriendlyException(2,
                    L("MissingControllerId"));
            }
        }

        /// <summary>
        /// Joins the links to the devices so the type can be tested on the device row, while the
        /// record number is tested on the link. Returns true as soon as any link matches the
        /// controller, the type and the record number.
        /// </summary>
        private bool IsControllerTimezoneHolidayRecordExists(int controllerId, DeviceType deviceType, int address)
        {
            return (from link in _tzLinkRepository.GetAll()
                    join dev in _deviceRepository.GetAll() on link.DeviceId equals dev.Id
                    where link.ControllerId == controllerId && dev.Type == deviceType && link.RecordNo == address
                    select link).FirstOrDefault() != null;
        }

        /// <summary>
        /// Handles the Timezone and Holiday types, and any other type that is not SoftTimezone. The
        /// Identity comes from a checksum of the typed configuration. The device is inserted first,
        /// and then its uid, its config row and its controller link are added.
        /// </summary>
        private async Task CreateTimezoneHolidayRecord(CreateOrEditDeviceDto input)
        {
            var umsDevice = this.ObjectMapper.Map<Device>(input);
            if (umsDevice.ParentId.HasValue)
            {
                if (IsControllerTimezoneHolidayRecordExists(input.ParentId.Value, umsDevice.Type, input.Address.Value))
                {
                    throw new UserFriendlyException((int)ServiceDistribution.Shared.QueryReturnCodes.ItemAlreadyExist,
                        L("DuplicateRecord"));
                }
                // If no handler is registered for the type, both configHandler and configData are
                // null.
                var configHandler = ConfigDataFactory.Instance.GetHandler(umsDevice.Type, 0);
                var configData = configHandler?.Serialise(input.ConfigData);
                // Because the Identity is a checksum of the configuration contents, two records
                // with the same configuration get the same Identity.
                umsDevice.Identity = GenerateTimeoneHolidayChecksum(umsDevice.Type, configData);
                var insertedId = await _deviceRepository.InsertAndGetIdAsync(umsDevice);
                input.Id = insertedId;
                // The uid is set on the entity after the insert. AddDeviceConfigData then copies
                // it into _configUid.
                _configUid = UidHelper.BuildDeviceUid(umsDevice.Type, umsDevice.ParentId.Value, umsDevice.Address.Value);
                umsDevice.DeviceUid = _configUid;
                // Must run after InsertAndGetIdAsync, because the DeviceConfig row takes its
                // DeviceId from umsDevice.Id.
                await AddDeviceConfigData(umsDevice, input.ConfigData);

                if (insertedId > 0)
                {
                    await _tzLinkRepository.InsertAsync(new TimezoneHolidayLink
                    {
                        ControllerId = umsDevice.ParentId.Value,
                        DeviceId = insertedId,
                        RecordNo = input.Address.Value
                    });
                }

                // Only initialises the audit helper; unlike the soft timezone branch, SendAuditLog
                // is not called here.
                await _auditHelper.InitAsync(input, umsDevice, (int)AbpSession.UserId.Value, _deviceRepository, DbActionType.Add);
            }
            else
            {
                throw new UserFriendlyException(2,
                    L("MissingControllerId"));
            }
        }

        /// <summary>
        /// Picks the typed model for the checksum. Holiday reads HolidayData, and every other type
        /// is read as TimezoneData.
        /// </summary>
        private string GenerateTimeoneHolidayChecksum(DeviceType deviceType, string configData)
        {
            if (deviceType == DeviceType.Holiday)
            {
                return TcUtility.GenerateChecksum(
                            JsonSerializer.Deserialize<HolidayData>(configData));
            }

            return TcUtility.GenerateChecksum(
                        JsonSerializer.Deserialize<TimezoneData>(configData));
        }
        /// <summary>
        /// Takes a ref so that the caller's configData is replaced with the JSON of the encrypted
        /// model. If no handler exists, or the handler returns null, the value is left as it was.
        /// When SimsData is null, the model is still written back without changes.
        /// </summary>
        private void EncryptCommsHardwareSecrets(ref dynamic configData)
        {
            var handler = ConfigDataFactory.Instance
                            .GetHandler(DeviceType.CommsHardware, 0);
            var commsHardwareConfigString = handler?.Serialise(configData);
            if (commsHardwareConfigString != null)
            {
                var commsHardwareConfig =
                    JsonSerializer.Deserialize<CommsHardwareGroupData>(commsHardwareConfigString);
                if (commsHardwareConfig != null && commsHardwareConfig.SimsData != null)
                {
                    foreach (var sim in commsHardwareConfig.SimsData)
                    {
                        sim.SimPassword = CryptoPrivate.Encrypt(sim.SimPassword);
                    }
                }

                configData = JsonSerializer.Serialize(commsHardwareConfig);
            }
        }
        /// <summary>
        /// For CommsPath configs, encrypts the security password in CommonData and the password in
        /// the user authentication block. Then it replaces the caller's value with the new JSON.
        /// </summary>
        private void EncryptCommsPathSecrets(ref dynamic configData)
        {
            var handler = ConfigDataFactory.Instance.GetHandler(DeviceType.CommsPath, 0);
            var commsPathConfigString = handler?.Serialise(configData);
            if (commsPathConfigString != null)
            {
                var commsPathConfig = JsonSerializer.Deserialize<CommsPathGroupData>(commsPathConfigString);
                if (commsPathConfig != null)
                {
                    var commonData = commsPathConfig.CommonData;
                    commonData.SecPassword = CryptoPrivate.Encrypt(commonData.SecPassword);

                    var requesUserAuthenticationData = commsPathConfig.RequesUserAuthenticationData;
                    requesUserAuthenticationData.Password =
                        CryptoPrivate.Encrypt(requesUserAuthenticationData.Password);
                }

                configData = JsonSerializer.Serialize(commsPathConfig);
            }
        }
        /// <summary>
        /// For HICUltra configs, encrypts the interface settings passcode. Then it replaces the
        /// caller's value with JSON, in the same way as the other ref overloads.
        /// </summary>
        private void EncryptUltraSycOptionsSecrets(ref dynamic configData)
        {
            var handler = ConfigDataFactory.Instance.GetHandler(DeviceType.HICUltra, 0);
            var ultraSyncConfigString = handler?.Serialise(configData);
            if (ultraSyncConfigString != null)
            {
                var ultraSyncConfig = JsonSerializer.Deserialize<UltraSyncOptionsData>(ultraSyncConfigString);
                if (ultraSyncConfig != null)
                {
                    var interfaceSetting = ultraSyncConfig.InterfaceSettingsData;
                    interfaceSetting.Passcode = CryptoPrivate.Encrypt(interfaceSetting.Passcode);
                }

                configData = JsonSerializer.Serialize(ultraSyncConfig);
            }

        }
        /// <summary>
        /// Reads the data as EnrollmentConfig and passes it to the overload that takes that type.
        /// Then it writes the same object back to JSON in place of the caller's value.
        /// </summary>
        private void EncryptControllerSecrets(ref dynamic configData)
        {
            var handler = ConfigDataFactory.Instance.GetHandler(DeviceType.Controller, 0);
            var configString = handler?.Serialise(configData);
            if (configString != null)
            {
                var controllerConfig = JsonSerializer.Deserialize<EnrollmentConfig>(configString);
                if (controllerConfig != null)
                {
                    EncryptControllerSecrets(controllerConfig);
                }

                configData = JsonSerializer.Serialize(controllerConfig);
            }

        }
        /// <summary>
        /// Creates a device that has no parent. The address is the positive input address, or else
        /// the next free number for the type under parent 0. A zero or negative result is rejected.
        /// Any existing device with the same Address and Type counts as a duplicate, whatever its
        /// parent.
        /// </summary>
        protected virtual async Task<Device> CreateNonParentDevice(CreateOrEditDeviceDto input)
        {
            var umsDevice = this.ObjectMapper.Map<Device>(input);
            // The mapped TenantId is replaced only when the session has a tenant.
            if (AbpSession.TenantId.HasValue)
            {
                umsDevice.TenantId = AbpSession.TenantId;
            }

            // Example: with Address null and a next free number of 4, the device is stored at
            // address 4.
            var deviceAddress = input.Address > 0 ? input.Address.Value : await GetNextAvailableDeviceNumber(0, input.Type);
            if (deviceAddress <= 0)
            {
                throw new UserFriendlyException((int)ServiceDistribution.Shared.QueryReturnCodes.InvalidInputParameter,
                L("InvalidAddressParameter"));
            }

            var existDevice = await _deviceRepository.FirstOrDefaultAsync(x =>
                                                                                x.Address == deviceAddress &&
                                                                                x.Type == input.Type);
            if (existDevice != null)
            {
                throw new UserFriendlyException((int)ServiceDistribution.Shared.QueryReturnCodes.ItemAlreadyExist,
                    L("DuplicateRecord"));
            }

            umsDevice.Address = deviceAddress;
            var deviceId = await _deviceRepository.InsertAndGetIdAsync(umsDevice);
            input.Id = deviceId;
            // The uid is built from the new database id, not from the address, so a second write
            // is needed after the insert. For example, inserted id 17 gives BuildDeviceUid(type,
            // 0, 17).
            umsDevice.DeviceUid = UidHelper.BuildDeviceUid(input.Type, 0, deviceId);
            // Sets the generated key on the entity before the update, so UpdateAsync targets the
            // row that was just inserted.
            umsDevice.Id = deviceId;
            await _deviceRepository.UpdateAsync(umsDevice);
            // A config row is written only when configuration was supplied. The audit entry is
            // initialised either way.
            if (input.ConfigData != null)
            {
                await AddDeviceConfigData(umsDevice, input.ConfigData);
            }

            await _auditHelper.InitAsync(input, umsDevice, (int)AbpSession.UserId.Value, _deviceRepository, DbActionType.Add);

            return umsDevice;
        }

        /// <summary>
        /// Sets up the defaults for a newly created controller. The tenant must already have a
        /// Timezone device at address 0 (24-hour) and one at address 25 (service), or the method
        /// throws. Each is linked to the controller with a RecordNo equal to its address. Two bus
        /// devices are then created, numbered 1 and 2. It relies on the _userId and _tenantId
        /// fields, and reading RegionId.Value and SiteId.Value throws if either is null.
        /// </summary>
        protected async Task CreateDefaultConfigurations(Device umsDevice)
        {
            var tz24hour = await _deviceRepository.FirstOrDefaultAsync(x => x.Type == DeviceType.Timezone && x.Address == 0
                                                                    && x.TenantId == AbpSession.TenantId);
            if (tz24hour == null)
                throw new UserFriendlyException(L("Missing24HourTimezone"));

            var tzService = await _deviceRepository.FirstOrDefaultAsync(x => x.Type == DeviceType.Timezone && x.Address == 25
                                                                    && x.TenantId == AbpSession.TenantId);
            if (tzService == null)
                throw new UserFriendlyException(L("MissingServiceTimezone"));

            // InsertOrUpdateAsync is used so that calling this again for the same controller does
            // not fail on an existing link.
            await _tzLinkRepository.InsertOrUpdateAsync(new TimezoneHolidayLink
            {
                ControllerId = umsDevice.Id,
                DeviceId = tz24hour.Id,
                RecordNo = 0,
                CreatorUserId = _userId,
                CreationTime = DateTime.Now
            });

            await _tzLinkRepository.InsertOrUpdateAsync(new TimezoneHolidayLink
            {
                ControllerId = umsDevice.Id,
                DeviceId = tzService.Id,
                RecordNo = 25,
                CreatorUserId = _userId,
                CreationTime = DateTime.Now
            });


            #region Bus Default Config
            // One DTO is used for both buses. The second call changes only BusId, so both buses
            // share the protocol, the zero baud rate and the empty key.
            var busConfig = new BusConfigDto
            {
                ControllerId = umsDevice.Id,
                RegionId = umsDevice.RegionId.Value,
                SiteId = umsDevice.SiteId.Value,
                BusId = 1,
                ProtocolId = 128,
                BaudRate = 0,
                EncryptionKey = ""
            };
            await CreateBusConfiguration(busConfig);

            busConfig.BusId = 2;
            busConfig.ProtocolId = 128;
            await CreateBusConfiguration(busConfig);
            #endregion

        }

        /// <summary>
        /// Creates one WmsBus device under the controller, with BusId as its address, and stores
        /// its BusConfigData. The config goes straight into the repository rather than through
        /// AddDeviceConfigData, so no handler and no encryption are applied to it.
        /// </summary>
        private async Task CreateBusConfiguration(BusConfigDto input)
        {
            var createInput = new CreateOrEditDeviceDto()
            {
                Address = input.BusId,
                Name = input.Name,
                ParentId = input.ControllerId,
                Type = DeviceType.WmsBus,
                RegionId = input.RegionId,
                SiteId = input.SiteId
            };
            var umsDevice = this.ObjectMapper.Map<Device>(createInput);
            umsDevice.TenantId = _tenantId;
            umsDevice.CreatorUserId = _userId;
            umsDevice.CreationTime = DateTime.Now;
            // Throws if ParentId or Address is null. Both are set from the bus DTO above.
            var uid = UidHelper.BuildDeviceUid(createInput.Type, createInput.ParentId.Value, createInput.Address.Value);

            umsDevice.DeviceUid = uid;
            // Replaces input.Name, which CreateDefaultConfigurations does not set, with the type
            // name and the uid, in the form "WmsBus-{uid}".
            umsDevice.Name = $"{DeviceType.WmsBus}-{uid}";
            var deviceId = await _deviceRepository.InsertAndGetIdAsync(umsDevice);

            var deviceConfig = new DeviceConfig();
            deviceConfig.DeviceId = deviceId;
            deviceConfig.TenantId = _tenantId;
            var configData = new BusConfigData()
            {
                BusId = input.BusId,
                ProtocolId = input.ProtocolId,
                BaudRate = input.BaudRate,
                EncryptionKey = input.EncryptionKey
            };
            deviceConfig.ConfigData = JsonSerializer.Serialize(configData);
            // The insert is synchronous, so the DeviceConfig row is added before the method
            // returns.
            _deviceConfigRepository.Insert(deviceConfig);
        }

        /// <summary>
        /// Counts every Controller device and compares the total with the Value of the first
        /// WMSPlus licence module. For example, 9 controllers plus 2 to enroll against a limit of
        /// 10 gives 11, which throws. If Modules is null or has no WMSPlus entry, the system is
        /// treated as unlicensed. If Value is not numeric, int.Parse throws FormatException.
        /// </summary>
        private async Task CheckWmsPlusControllerLicenseCountAsync(int numberControllerToEnroll = 1)
        {
            var currentControllerCount = await _deviceRepository.CountAsync(x => x.Type == DeviceType.Controller);
            var licInfo = await _licenseAppService.GetLicenseInfo();
            var isLicensed = false;
            if (licInfo.Modules != null)
            {
                foreach (var item in licInfo.Modules)
                {
                    if (item.ModuleType == ModuleType.WMSPlus)
                    {
                        var maxControllerCount = int.Parse(item.Value);
                        if (currentControllerCount + numberControllerToEnroll > maxControllerCount)
                            throw new UserFriendlyException(message: L("MaximumControllerCount_Error_Message"),
                                                            details: L("MaximumControllerCount_Error_Detail", maxControllerCount));
                        isLicensed = true;
                        break;
                    }
                }
            }
            if (!isLicensed)
                throw new UserFriendlyException(L("SystemIsUnlicensed"));
        }
        /// <summary>
        /// Stores a device's configuration. Secrets are encrypted according to the device type
        /// before the handler serialises the data, so the stored JSON holds encrypted values. The
        /// same encrypted data is then passed on to the sub-device save. _configUid is set even
        /// when configData is null.
        /// </summary>
        private async Task AddDeviceConfigData(Device umsDevice, dynamic configData)
        {
            try
            {
                if (configData != null)
                {
                    var deviceConfig = new DeviceConfig();
                    deviceConfig.DeviceId = umsDevice.Id;
                    deviceConfig.TenantId = umsDevice.TenantId;

                    // Bus is the only type given an explicit SubType, which is 0. The other four
                    // listed types only have their secrets encrypted.
                    if (umsDevice.Type == DeviceType.Bus)
                    {
                        deviceConfig.SubType = 0;
                    }
                    else if (umsDevice.Type == DeviceType.CommsHardware)
                    {
                        EncryptCommsHardwareSecrets(ref configData);
                    }
                    else if (umsDevice.Type == DeviceType.CommsPath)
                    {
                        EncryptCommsPathSecrets(ref configData);
                    }
                    else if (umsDevice.Type == DeviceType.HICUltra)
                    {
                        EncryptUltraSycOptionsSecrets(ref configData);
                    }
                    else if (umsDevice.Type == DeviceType.Controller)
                    {
                        EncryptControllerSecrets(ref configData);
                    }
                    // If no handler exists for the type, ConfigData is stored as null, but the row
                    // is still inserted.
                    var configHandler = ConfigDataFactory.Instance.GetHandler(umsDevice.Type, 0);
                    deviceConfig.ConfigData = configHandler?.Serialise(configData);
                    await _deviceConfigRepository.InsertAsync(deviceConfig);

                    await SaveSubDeviceConfigDataAsync(umsDevice, configData);
                }

                _configUid = umsDevice.DeviceUid;
            }
            catch (JsonException e)
            {
                // A JSON error from any step above is turned into a user-facing error with code 1
                // and the parser's message.
                throw new UserFriendlyException(1, e.Message);
            }
        }

        /// <summary>
        /// This DTO-based version writes back to input.ConfigData instead of a ref value. It does
        /// nothing when the handler's output is null or empty, and it writes back only when the
        /// model was read successfully.
        /// </summary>
        private static void EncryptUltraSycOptionsSecrets(CreateOrEditDeviceDto input, IConfigDataParser handler)
        {
            var deviceConfigString = handler?.Serialise(input.ConfigData);
            if (!string.IsNullOrEmpty(deviceConfigString))
            {
                var ultraSyncConfig = JsonSerializer.Deserialize<UltraSyncOptionsData>(deviceConfigString);
                if (ultraSyncConfig != null)
                {
                    var interfaceSetting = ultraSyncConfig.InterfaceSettingsData;
                    interfaceSetting.Passcode = CryptoPrivate.Encrypt(interfaceSetting.Passcode);

                    input.ConfigData = JsonSerializer.Serialize(ultraSyncConfig);
                }
            }
        }

        /// <summary>
        /// Encrypts the two CommsPath passwords in the DTO's ConfigData. The input is left
        /// unchanged when the serialised string is empty or when it deserialises to null.
        /// </summary>
        private static void EncryptCommsPathSecrets(CreateOrEditDeviceDto input, IConfigDataParser handler)
        {
            var deviceConfigString = handler?.Serialise(input.ConfigData);
            if (!string.IsNullOrEmpty(deviceConfigString))
            {
                var adapterConfig = JsonSerializer.Deserialize<CommsPathGroupData>(deviceConfigString);
                if (adapterConfig != null)
                {
                    var commonData = adapterConfig.CommonData;
                    commonData.SecPassword = CryptoPrivate.Encrypt(commonData.SecPassword);

                    var requesUserAuthenticationData = adapterConfig.RequesUserAuthenticationData;
                    requesUserAuthenticationData.Password = CryptoPrivate.Encrypt(requesUserAuthenticationData.Password);

                    input.ConfigData = JsonSerializer.Serialize(adapterConfig);
                }
            }
        }
        /// <summary>
        /// When the incoming CommsPath config has an empty EncryptionKey, the key is copied from
        /// the saved DeviceConfig, so an edit that leaves out the key keeps the stored one. If
        /// nothing is saved, the config is written back with the empty key. A non-empty incoming
        /// key leaves the input as it was.
        /// </summary>
        private static void HandleCommsPathEnryptionKey(CreateOrEditDeviceDto input, IConfigDataParser handler, DeviceConfig deviceConfig)
        {
            var deviceConfigString = handler?.Serialise(input.ConfigData);
            if (!string.IsNullOrEmpty(deviceConfigString))
            {
                var adapterConfig = JsonSerializer.Deserialize<CommsPathGroupData>(deviceConfigString);
                if (adapterConfig != null && adapterConfig.EncryptionData.EncryptionKey.IsNullOrEmpty())
                {
                    if (deviceConfig != null && !string.IsNullOrEmpty(deviceConfig.ConfigData))
                    {
                        var persistedAdapterConfig = JsonSerializer.Deserialize<CommsPathGroupData>(deviceConfig.ConfigData);
                        adapterConfig.EncryptionData.EncryptionKey = persistedAdapterConfig.EncryptionData.EncryptionKey;
                    }
                    input.ConfigData = JsonSerializer.Serialize(adapterConfig);
                }
            }
        }

        /// <summary>
        /// Encrypts each SIM password in the DTO's ConfigData. Nothing is written back when
        /// SimsData is null.
        /// </summary>
        private static void EncryptCommsHardwareSecrets(CreateOrEditDeviceDto input, IConfigDataParser handler)
        {
            var deviceConfigString = handler?.Serialise(input.ConfigData);
            if (!string.IsNullOrEmpty(deviceConfigString))
            {
                var commsHardwareConfig =
                    JsonSerializer.Deserialize<CommsHardwareGroupData>(deviceConfigString);
                if (commsHardwareConfig != null && commsHardwareConfig.SimsData != null)
                {
                    foreach (var sim in commsHardwareConfig.SimsData)
                    {
                        sim.SimPassword = CryptoPrivate.Encrypt(sim.SimPassword);
                    }
                    input.ConfigData = JsonSerializer.Serialize(commsHardwareConfig);
                }

            }
        }

        /// <summary>
        /// Standard, Liftonly and Roomstation devices can share one address under the same parent.
        /// This method finds another device of one of these types at the same parent and address,
        /// excluding the device itself, and copies the current device's name onto it. Devices of
        /// other types are ignored.
        /// </summary>
        private async Task SyncRasStdDoorLiftName(Device umsDevice)
        {
            var types = new List<DeviceType>{
                                DeviceType.Standard,
                                DeviceType.Liftonly,
                                DeviceType.Roomstation
                           };
            if (types.Contains((DeviceType)umsDevice.Type))
            {
                var dev = await _deviceRepository.FirstOrDefaultAsync(
                        x => x.ParentId == umsDevice.ParentId &&
                             x.Address == umsDevice.Address &&
                             types.Contains((DeviceType)x.Type) &&
                             x.Id != umsDevice.Id
                        );

                if (dev != null)
                {
                    dev.Name = umsDevice.Name;
                }
            }
        }


    }
}
