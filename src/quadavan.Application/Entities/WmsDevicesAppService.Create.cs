/*
 * Creates device records for this service and stores their configuration. Timezone and holiday
 * records always hang off a controller and are also recorded as link rows. Devices without a
 * parent get an address and a UID built from their new id. New controllers get two default
 * timezone links and two default bus devices, and a license check limits how many controllers may
 * exist. In each path the input is mapped to a Device and inserted first, because the generated id
 * is needed for links, UIDs and config rows. Secret fields are encrypted before the config is
 * written, and the shared _configUid field is set as records are created.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text.Json;
using System.Threading.Tasks;
using Abp.Application.Features;
using Abp.Collections.Extensions;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Extensions;
using Abp.UI;
using Asp.Versioning;
using Microsoft.EntityFrameworkCore;
using quadavan.Authorization;
using quadavan.Authorization.Roles;
using quadavan.Authorization.Users;
using quadavan.DataExporting.Excel.MiniExcel;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.EntityFrameworkCore.Repositories;
using quadavan.ServiceCore.Shared;
using quadavan.Services;
using quadavan.Services.ConfigDataParser;

namespace quadavan.Entities;

public partial class WmsDevicesAppService : quadavanOperationListAppServiceBase<DeviceDto>, IWmsDevicesAppService
{
    /// <summary>
    /// Requires ParentId and throws MissingControllerId without it. The duplicate check here always
    /// looks for TimeZone links on this controller with this record number, so a holiday input is
    /// also refused when a timezone already uses that number. Soft-lag input is handled in the
    /// branch below; every other type goes to CreateTimezoneHolidayRecord, which repeats the check
    /// with its own type.
    /// </summary>
    private async Task CreateTimezoneRecord(CreateOrEditDeviceDto input)
    {
        var umsDevice = ObjectMapper.Map<Device>(input);

        if (umsDevice.ParentId.HasValue)
        {
            if (IsControllerTimezoneHolidayRecordExists(input.ParentId.Value, DeviceType.TimeZone,
                    input.Address.Value))
                throw new UserFriendlyException((int)UserFriendlyExceptionCode.DuplicateRecord, L("DuplicateRecord"));

            if (input.Type == DeviceType.SoftLagTimezone)
            {
                // Soft-lag addresses must fall inside the range TcUtility accepts; otherwise
                // InvalidAddressParameter is thrown before anything is written.
                if (!TcUtility.IsSoftTimezoneRange(input.Address.Value))
                    throw new UserFriendlyException((int)UserFriendlyExceptionHandler.InvalidAddressParameter, L("InvalidAddressParameter"));

                // The soft-lag type is not stored: the row is saved as a plain TimeZone, and the
                // UID on the next line is built with TimeZone as its type.
                umsDevice.Type = DeviceType.TimeZone;
                _configUid = UidHelper.BuildDeviceUid(umsDevice.Type, umsDevice.ParentId.Value, umsDevice.Address.Value);
                // On this path Identity and DeviceUid hold the same UID, whereas
                // CreateTimezoneHolidayRecord puts a config checksum in Identity.
                umsDevice.Identity = _configUid;
                umsDevice.DeviceUid = _configUid;
                // The config is passed through the soft-lag handler and read back only to get
                // RelayNo; no DeviceConfig row is written on this path.
                var handler = ConfigDataFactory.Instance.GetHandler(DeviceType.SoftLagTimezone);
                var data = JsonSerializer.Deserialize<SoftTimezoneData>(handler.Serialise(input.ConfigData));
                // The device row takes the relay number as its Address, while the link keeps
                // input.Address as RecordNo. For example, an input Address of 3 with RelayNo 7
                // gives device Address 7 and link RecordNo 3.
                umsDevice.Address = data.RelayNo;

                var insertedId = await _deviceRepository.InsertAndGetIdAsync(umsDevice);
                input.Id = insertedId;
                // The link row needs the generated device id, so it is added only when the insert
                // returned a positive id.
                if (insertedId > 0)
                {
                    await _tzLinkRepository.InsertAsync(new TimezoneHolidayLink()
                    {
                        ControllerId = umsDevice.ParentId.Value, DeviceId = insertedId, RecordNo = input.Address.Value
                    });
                }

                // The audit helper is set up with the input and the saved entity, then the log is
                // sent straight away on this path.
                await _auditHelper.InitAsync(input, umsDevice, (int)AbpSession.UserId.Value, _deviceRepository);
                await _auditHelper.SendAuditLog();
            }
            else
            {
                await CreateTimezoneHolidayRecord(input);
            }
        }
        else
        {
            throw new UserFriendlyException((int)UserFriendlyExceptionHandler.MissingControllerId, L("MissingControllerId"));
        }
    }

    /// <summary>
    /// Joins link rows to their devices and looks for any link on this controller whose RecordNo
    /// equals the address and whose device has the given type. Types are compared as ints. The
    /// query runs synchronously and only checks whether such a link exists.
    /// </summary>
    private bool IsControllerTimezoneHolidayRecordExists(int controllerId, DeviceType deviceType, int address)
    {
        var tzLinks = _tzLinkRepository.GetAll();
        var devices = _deviceRepository.GetAll();

        var timezoneRecord = tzLinks.Join(
                devices,
                link => link.DeviceId,
                dev => dev.Id,
                (link, dev) => new { link, dev }
            )
            .Where(h => h.link.ControllerId == controllerId && (int)h.dev.Type == (int)deviceType &&
                        h.link.RecordNo == address)
            .Select(h => h.link)
            .FirstOrDefault();
        return timezoneRecord != null;
    }

    /// <summary>
    /// Used for timezone and holiday types other than soft-lag. Identity is set to a checksum of
    /// the config before the insert. DeviceUid is set only after the insert and before the config
    /// is written.
    /// </summary>
    private async Task CreateTimezoneHolidayRecord(CreateOrEditDeviceDto input)
    {
        var umsDevice = ObjectMapper.Map<Device>(input);

        if (umsDevice.ParentId.HasValue)
        {
            if (IsControllerTimezoneHolidayRecordExists(input.ParentId.Value, umsDevice.Type, input.Address.Value))
                throw new UserFriendlyException((int)UserFriendlyExceptionCode.DuplicateRecord, L("DuplicateRecord"));
            
            // Generate checksum
            var handler = ConfigDataFactory.Instance.GetHandler(umsDevice.Type);
            // If the type has no handler, serialisedConfig is null, and deserialising null in
            // GenerateTimeoneHolidayChecksum makes System.Text.Json throw ArgumentNullException.
            var serialisedConfig = handler?.Serialise(input.ConfigData);
            umsDevice.Identity = GenerateTimeoneHolidayChecksum(umsDevice.Type, serialisedConfig);
            var insertedId = await _deviceRepository.InsertAndGetIdAsync(umsDevice);
            input.Id = insertedId;
            
            // The UID encodes the type, controller id and record number. AddDeviceConfigData sets
            // _configUid again from DeviceUid, so both assignments give the same value.
            _configUid = UidHelper.BuildDeviceUid(umsDevice.Type, umsDevice.ParentId.Value, umsDevice.Address.Value);
            umsDevice.DeviceUid = _configUid;
            await AddDeviceConfigData(umsDevice, input.ConfigData);

            if (insertedId > 0)
            {
                await _tzLinkRepository.InsertAsync(new TimezoneHolidayLink()
                {
                    ControllerId = umsDevice.ParentId.Value, DeviceId = insertedId, RecordNo = input.Address.Value
                });
            }

            await _auditHelper.InitAsync(input, umsDevice, (int)AbpSession.UserId.Value, _deviceRepository);
        }
        else
        {
            throw new UserFriendlyException((int)UserFriendlyExceptionHandler.MissingControllerId, L("MissingControllerId"));
        }
    }

    // Generates the timeone and holiday checksum.
    private string GenerateTimeoneHolidayChecksum(DeviceType deviceType, string configData)
    {
        // Any type other than HolidayType is read as TimezoneData, so the checksum is built from
        // the config in the shape that matches its type.
        if (deviceType == DeviceType.HolidayType)
            return TcUtility.GenerateChecksum(JsonSerializer.Deserialize<HolidayData>(configData));

        return TcUtility.GenerateChecksum(JsonSerializer.Deserialize<TimezoneData>(configData));
    }
    
    /// <summary>
    /// Runs the config through the Hardware handler and encrypts each SIM password, then replaces
    /// configData with a JSON string. If there is no handler or it returns null, configData is left
    /// as it was. If SimsData is null, the data is re-serialised without changes.
    /// </summary>
    private void EncryptCommsHardwareSecrets(ref object configData)
    {
        var handler = ConfigDataFactory.Instance.GetHandler(DeviceType.Hardware);
        var serialisedData = handler?.Serialise(configData);
        if (serialisedData == null) return;

        var data = JsonSerializer.Deserialize<CommsHardwareGroupData>(serialisedData);
        if (data is { SimsData: not null })
        {
            foreach (var sim in data.SimsData)
            {
                sim.SimPassword = CryptoPrivate.Encrypt(sim.SimPassword);
            }
        }

        // From here configData is a JSON string, and AddDeviceConfigData passes it through the
        // type handler once more.
        configData = JsonSerializer.Serialize(data);
    }

    /// <summary>
    /// Encrypts the security password in CommonData and the password in
    /// RequesUserAuthenticationData. When data is present, both nested objects must be present too,
    /// or dereferencing them throws.
    /// </summary>
    private void EncryptCommsPathSecrets(ref object configData)
    {
        var handler = ConfigDataFactory.Instance.GetHandler(DeviceType.Path);
        var serialisedData = handler?.Serialise(configData);
        if (serialisedData == null) return;

        var data = JsonSerializer.Deserialize<CommsPathGroupData>(serialisedData);

        if (data != null)
        {
            var commonData = data.CommonData;
            commonData.SecPassword = CryptoPrivate.Encrypt(commonData.SecPassword);

            var requesUserAuthenticationData = data.RequesUserAuthenticationData;
            requesUserAuthenticationData.Password = CryptoPrivate.Encrypt(requesUserAuthenticationData.Password);
        }

        // When the JSON deserialises to null, configData becomes the string "null".
        configData = JsonSerializer.Serialize(data);
    }

    /// <summary>
    /// Encrypts the Passcode in InterfaceSettingsData. InterfaceSettingsData must be present
    /// whenever data is.
    /// </summary>
    private void EncryptUltraSycOptionsSecrets(ref object configData)
    {
        var handler = ConfigDataFactory.Instance.GetHandler(DeviceType.UltraSyncOptions);
        var serialisedData = handler?.Serialise(configData);
        if (serialisedData == null) return;

        var data = JsonSerializer.Deserialize<UltraSyncOptionsData>(serialisedData);
        if (data != null)
        {
            var interfaceSettingsData = data.InterfaceSettingsData;
            interfaceSettingsData.Passcode = CryptoPrivate.Encrypt(interfaceSettingsData.Passcode);
        }

        configData = JsonSerializer.Serialize(data);
    }
    
    /// <summary>
    /// Reads the config as an EnrollmentConfig and hands it to the EnrollmentConfig overload of
    /// EncryptControllerSecrets, then writes it back as JSON.
    /// </summary>
    private void EncryptControllerSecrets(ref object configData)
    {
        var handler = ConfigDataFactory.Instance.GetHandler(DeviceType.Controller);
        var serialisedData = handler?.Serialise(configData);
        if (serialisedData == null) return;
        
        var data = JsonSerializer.Deserialize<EnrollmentConfig>(serialisedData);
        if (data != null)
        {
            EncryptControllerSecrets(data);
        }
        configData = JsonSerializer.Serialize(data);
    }

    /// <summary>
    /// A positive input.Address is used as given. A null or non-positive one is replaced by
    /// GetNextAvailableDeviceNumber(0, type), since a lifted comparison with null is false. If the
    /// result is still not positive, InvalidAddressParameter is thrown. The duplicate check matches
    /// address and type across the whole repository, not per parent.
    /// </summary>
    protected virtual async Task<Device> CreateNonParentDevice(CreateOrEditDeviceDto input)
    {
        var umsDevice = ObjectMapper.Map<Device>(input);

        if (AbpSession.TenantId.HasValue)
        {
            // Without a tenant in the session, the TenantId from the mapping stays as it is.
            umsDevice.TenantId = AbpSession.TenantId;
        }

        var deviceAddress = input.Address > 0
            ? input.Address.Value
            : await GetNextAvailableDeviceNumber(0, input.Type);

        if (deviceAddress > 0)
        {
            var device = await _deviceRepository.FirstOrDefaultAsync(x =>
                x.Address == deviceAddress && x.Type == input.Type);
            if (device != null)
            {
                throw new UserFriendlyException((int)UserFriendlyExceptionCode.DuplicateRecord, L("DuplicateRecord"));
            }

            umsDevice.Address = deviceAddress;
            var insertedId = await _deviceRepository.InsertAndGetIdAsync(umsDevice);
            input.Id = insertedId;
            // The UID is built from the new row id, not the address. For example, address 5
            // inserted as id 42 gives a UID built from the type, 0 and 42. This is why the row is
            // updated a second time.
            umsDevice.DeviceUid = UidHelper.BuildDeviceUid(input.Type, 0, insertedId);
            // Update Identity Property
            umsDevice.Id = insertedId;
            await _deviceRepository.UpdateAsync(umsDevice);

            // Config is optional here. The null check matters because AddDeviceConfigData would
            // otherwise set only _configUid.
            if (input.ConfigData != null)
            {
                await AddDeviceConfigData(umsDevice, input.ConfigData);
            }

            await _auditHelper.InitAsync(input, umsDevice, (int)AbpSession.UserId.Value, _deviceRepository);
            return umsDevice;
        }
        else
        {
            throw new UserFriendlyException((int)UserFriendlyExceptionHandler.InvalidAddressParameter, L("InvalidAddressParameter"));
        }
    }

    /// <summary>
    /// Requires the tenant's TimeZone devices at addresses 0 and 25, and throws a separate message
    /// when either is missing. Both are linked to the controller with RecordNo equal to their
    /// address. Then two Bus485 devices are created. RegionId and SiteId must both be set on the
    /// controller.
    /// </summary>
    protected async Task CreateDefaultConfigurations(Device umsDevice)
    {
        var tz24hour = await _deviceRepository.FirstOrDefaultAsync(x =>
            x.Type == DeviceType.TimeZone && x.Address == 0 && x.TenantId == AbpSession.TenantId);

        if (tz24hour == null)
        {
            throw new UserFriendlyException(L("Missing24HourTimezone"));
        }

        var tzService = await _deviceRepository.FirstOrDefaultAsync(x =>
            x.Type == DeviceType.TimeZone && x.Address == 25 && x.TenantId == AbpSession.TenantId);


        if (tzService == null)
        {
            throw new UserFriendlyException(L("MissingServiceTimezone"));
        }

        await _tzLinkRepository.InsertOrUpdateAsync(new TimezoneHolidayLink()
        {
            ControllerId = umsDevice.Id, DeviceId = tz24hour.Id, RecordNo = 0,
            CreatorUserId = _userId, CreationTime = DateTime.Now
        });

        await _tzLinkRepository.InsertOrUpdateAsync(new TimezoneHolidayLink()
        {
            ControllerId = umsDevice.Id, DeviceId = tzService.Id, RecordNo = 25,
            CreatorUserId = _userId, CreationTime = DateTime.Now
        });

        // Proceed with other configurations
        var busConfig = new BusConfigDto()
        {
            ControllerId = umsDevice.Id,
            RegionId = umsDevice.RegionId.Value,
            SiteId = umsDevice.SiteId.Value,
            BusId = (byte)Bus.Bus1,
            ProtocolId = Protocol.Wiegand26,
            BaudRate = (byte)Baud.Baud9600,
            EncryptionKey = "",
        };

        await CreateBusConfiguration(busConfig);

        // The same DTO is reused for the second bus, so only BusId really changes. Baud rate,
        // protocol and the empty key carry over from Bus1.
        busConfig.BusId = (byte)Bus.Bus2;
        busConfig.ProtocolId = Protocol.Wiegand26;
        await CreateBusConfiguration(busConfig);
    }

    /// <summary>
    /// Makes a Bus485 child of the controller whose address is the bus number. The UID is built
    /// from type, controller and bus number, and the name is built from the UID, so input.Name is
    /// overwritten. Tenant and creator come from the _tenantId and _userId fields. The config row
    /// is written directly as BusConfigData JSON with a synchronous Insert, without any handler or
    /// encryption.
    /// </summary>
    private async Task CreateBusConfiguration(BusConfigDto input)
    {
        // Map and save inputs to new device
        var deviceDto = new CreateOrEditDeviceDto
        {
            Address = (int)input.BusId,
            Name = input.Name,
            ParentId = input.ControllerId,
            Type = DeviceType.Bus485,
            RegionId = input.RegionId,
            SiteId = input.SiteId
        };

        var deviceMap = ObjectMapper.Map<Device>(deviceDto);
        deviceMap.TenantId = _tenantId;
        deviceMap.CreatorUserId = _userId;
        deviceMap.CreationTime = DateTime.Now;

        var uid = UidHelper.BuildDeviceUid(DeviceType.Bus485, deviceDto.ParentId.Value, deviceDto.Address.Value);
        deviceMap.DeviceUid = uid;
        deviceMap.Name = $"{DeviceType.Bus485}-{uid}";
        
        var insertedId = await _deviceRepository.InsertAndGetIdAsync(deviceMap);
        var deviceConfigMap = new DeviceConfig();
        deviceConfigMap.DeviceId = insertedId;
        deviceConfigMap.TenantId = _tenantId;
        var busConfigData = new BusConfigData
        {
            BusId = input.BusId, ProtocolId = input.ProtocolId, BaudRate = input.BaudRate,
            EncryptionKey = input.EncryptionKey
        };
        deviceConfigMap.ConfigData = JsonSerializer.Serialize(busConfigData);
        _deviceConfigRepository.Insert(deviceConfigMap);
    }

    /// <summary>
    /// Counts the existing controllers and uses the first WmsPlus module's Value, parsed as int, as
    /// the maximum. For example, with 9 controllers and a maximum of 10, enrolling 2 throws because
    /// 11 &gt; 10, while enrolling 1 passes. Null Modules or no WmsPlus module gives
    /// SystemIsUnlicensed. A Value that is not numeric makes int.Parse throw FormatException.
    /// </summary>
    protected async Task CheckWmsPlusControllerLicenseCountAsync(int numberControllerToEnroll = 1)
    {
        var currentControllerCount = await _deviceRepository.CountAsync(x => x.Type == DeviceType.Controller);
        var licenseInfo = await _licenseAppService.GetLicenseInfo();

        var license = false;
        if (licenseInfo.Modules != null)
        {
            foreach (var moduleInfo in licenseInfo.Modules)
            {
                if (moduleInfo.ModuleType == ModuleType.WmsPlus)
                {
                    var maximumControllerCount = int.Parse(moduleInfo.Value);
                    if (currentControllerCount + numberControllerToEnroll > maximumControllerCount)
                    {
                        throw new UserFriendlyException(L("MaximumControllerCount_Error_Message"),
                            L("MaximumControllerCount_Error_Detail", maximumControllerCount));
                    }

                    license = true;
                    break;
                }
            }
        }

        if (!license)
        {
            throw new UserFriendlyException(L("SystemIsUnlicensed"));
        }
    }

    /// <summary>
    /// Writes one DeviceConfig row per call. Type-specific secrets are encrypted first, and the
    /// result is then run through the type handler, so stored data is already encrypted. A
    /// JsonException from any step is rethrown as a UserFriendlyException carrying its message.
    /// _configUid is set even when configData is null.
    /// </summary>
    private async Task AddDeviceConfigData(Device umsDevice, object configData)
    {
        try
        {
            if (configData != null)
            {
                var deviceConfig = new DeviceConfig();
                deviceConfig.DeviceId = umsDevice.Id;
                deviceConfig.TenantId = umsDevice.TenantId;

                //Since only one row is being inserted for User device that means if there are multiple config UI for single device, but
                //only one is passed while configuring then SubType is mandatory for the device
                //Because of that some time on device setting screen SubType has to be passed 

                //Actually it is up to DB design, if proper design is there then in below cases it won't require to set the SubType
                if (umsDevice.Type == DeviceType.User)
                {
                    deviceConfig.SubType = (int?)UserSubType.General;
                }
                else if (umsDevice.Type == DeviceType.Hardware)
                {
                    EncryptCommsHardwareSecrets(ref configData);
                }
                else if (umsDevice.Type == DeviceType.Path)
                {
                    EncryptCommsPathSecrets(ref configData);
                }
                else if (umsDevice.Type == DeviceType.UltraSyncOptions)
                {
                    EncryptUltraSycOptionsSecrets(ref configData);
                }
                else if (umsDevice.Type == DeviceType.ReaderOptions)
                {
                    EncryptReaderOptionsSecrets(ref configData);
                }
                else if (umsDevice.Type == DeviceType.Controller)
                {
                    EncryptControllerSecrets(ref configData);
                }
                var handler = ConfigDataFactory.Instance.GetHandler(umsDevice.Type);
                // A type with no handler stores null ConfigData rather than failing.
                deviceConfig.ConfigData = handler?.Serialise(configData);
                await _deviceConfigRepository.InsertAsync(deviceConfig);

                // Sub-device config gets the configData after encryption, not the original input.
                await SaveSubDeviceConfigDataAsync(umsDevice, configData);
            }

            _configUid = umsDevice.DeviceUid;
        }
        catch (JsonException e)
        {
            throw new UserFriendlyException((int)UserFriendlyExceptionHandler.JsonException, e.Message);
        }
    }

    /// <summary>
    /// Works like the ref version but on the DTO. input.ConfigData is replaced only when the
    /// serialised text is not empty and deserialises to a non-null value; otherwise it is left
    /// untouched.
    /// </summary>
    private static void EncryptUltraSycOptionsSecrets(CreateOrEditDeviceDto input, IConfigDataParser handler)
    {
        var serialisedData = handler?.Serialise(input.ConfigData);
        if (!string.IsNullOrEmpty(serialisedData))
        {
            var data = JsonSerializer.Deserialize<UltraSyncOptionsData>(serialisedData);

            if (data != null)
            {
                var interfaceSettingsData = data.InterfaceSettingsData;
                interfaceSettingsData.Passcode = CryptoPrivate.Encrypt(interfaceSettingsData.Passcode);
                input.ConfigData = JsonSerializer.Serialize(data);
            }
        }
    }

    /// <summary>
    /// DTO form of the path encryption. It has the same need for CommonData and
    /// RequesUserAuthenticationData to be present whenever data is.
    /// </summary>
    private static void EncryptCommsPathSecrets(CreateOrEditDeviceDto input, IConfigDataParser handler)
    {
        var serialisedData = handler?.Serialise(input.ConfigData);
        if (!string.IsNullOrEmpty(serialisedData))
        {
            var data = JsonSerializer.Deserialize<CommsPathGroupData>(serialisedData);

            if (data != null)
            {
                var commonData = data.CommonData;
                commonData.SecPassword = CryptoPrivate.Encrypt(commonData.SecPassword);

                var requesUserAuthenticationData = data.RequesUserAuthenticationData;
                requesUserAuthenticationData.Password = CryptoPrivate.Encrypt(requesUserAuthenticationData.Password);

                input.ConfigData = JsonSerializer.Serialize(data);
            }
        }
    }

    /// <summary>
    /// When the incoming path config has an empty EncryptionKey, the key is copied from the stored
    /// config, so a save with a blank key keeps the existing one. For example, a blank key plus a
    /// stored key K saves K. Without a stored config, the data is re-serialised with the key still
    /// empty. EncryptionData must be present in the incoming data, and in the stored data when it
    /// is read.
    /// </summary>
    private static void HandleCommsPathEnryptionKey(CreateOrEditDeviceDto input, IConfigDataParser handler,
        DeviceConfig deviceConfig)
    {
        var serialisedData = handler?.Serialise(input.ConfigData);
        if (!string.IsNullOrEmpty(serialisedData))
        {
            var data = JsonSerializer.Deserialize<CommsPathGroupData>(serialisedData);
            if (data != null && data.EncryptionData.EncryptionKey.IsNullOrEmpty())
            {
                if (deviceConfig != null && !string.IsNullOrEmpty(deviceConfig.ConfigData))
                {
                    var deviceDataConfig = JsonSerializer.Deserialize<CommsPathGroupData>(deviceConfig.ConfigData);
                    data.EncryptionData.EncryptionKey = deviceDataConfig.EncryptionData.EncryptionKey;
                }

                input.ConfigData = JsonSerializer.Serialize(data);
            }
        }
    }

    /// <summary>
    /// DTO form of the SIM password encryption. ConfigData is rewritten only when SimsData is
    /// present.
    /// </summary>
    private static void EncryptCommsHardwareSecrets(CreateOrEditDeviceDto input, IConfigDataParser handler)
    {
        var serialisedData = handler?.Serialise(input.ConfigData);
        if (!string.IsNullOrEmpty(serialisedData))
        {
            var data = JsonSerializer.Deserialize<CommsHardwareGroupData>(serialisedData);
            if (data is { SimsData: not null })
            {
                foreach (var sim in data.SimsData)
                {
                    sim.SimPassword = CryptoPrivate.Encrypt(sim.SimPassword);
                }

                input.ConfigData = JsonSerializer.Serialize(data);
            }
        }
    }

    /// <summary>
    /// For a Reader, SingleDoor or Lift, finds another device of one of those types under the same
    /// parent and at the same address, and gives it this device's name. Only the first match is
    /// renamed, and the name is changed on the loaded entity without an explicit update call.
    /// </summary>
    private async Task SyncRasStdDoorLiftName(Device umsDevice)
    {
        var linkReaders = new List<DeviceType>
            { DeviceType.Reader, DeviceType.SingleDoor, DeviceType.Lift };
        if (linkReaders.Contains(umsDevice.Type))
        {
            var deviceTyps = await _deviceRepository.FirstOrDefaultAsync(x =>
                x.ParentId == umsDevice.ParentId && x.Address == umsDevice.Address &&
                linkReaders.Contains(x.Type) && x.Id != umsDevice.Id);
            if (deviceTyps != null)
            {
                deviceTyps.Name = umsDevice.Name;
            }
        }
    }
}
