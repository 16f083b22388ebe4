/*
 * Reads, creates and edits device records for an ABP application service, and moves between
 * records on the edit screen. CreateOrEdit first hooks the unit of work's Completed event.
 * InternalCreateOrEdit then routes by Id and device type: existing timezone devices go to
 * UpdateTimezoneRecord or UpdateTimezoneHolidayRecord, other existing devices go to Update, and
 * new devices go to Create, which splits again into panels, timezones and ordinary devices. The
 * timezone update paths set the shared _configUid field, which InternalCreateOrEdit returns as
 * DeviceUid. GetDeviceForEdit loads a device and its config row, parses the config by device type
 * and decrypts stored secrets. The next, previous and first/last helpers all walk the same
 * filtered, sorted device query.
 */
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Collections.Extensions;
using Abp.Json;
using Abp.Domain.Repositories;
using quadavan.Entities.Dtos;
using System;
using System.Linq.Dynamic.Core;
using System.Text.Json;
using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.ServiceCore.Shared;
using Abp.Domain.Uow;
using System.Linq;
using Abp.Organizations;
using quadavan.DataService;
using Abp.Extensions;
using Abp.Application.Authorize;
using Abp.Authorization.Users;
using System.Text.Json.Nodes;
using Stripe;
using Abp.UI;
using quadavan.Services;
using Abp.Dependency;
using Microsoft.EntityFrameworkCore;
using quadavan.Services.ConfigDataParser;
using quadavan.Authorization;

namespace quadavan.Entities
{
    public class WmsDevicesAppService : quadavanOperationListAppServiceBase<DeviceDto>, IWmsDevicesAppService
    {
        /// <summary>
        /// Links a timezone or holiday device to a controller; each row is found by DeviceId,
        /// ControllerId and RecordNo.
        /// </summary>
        protected IRepository<TimezoneHolidayLink> _tzLinkRepository;
        private readonly IRepository<Region> _regionRepository;
        /// <summary>
        /// Set on the create path for ordinary devices; true only when the input is flagged
        /// AutoCreated.
        /// </summary>
        bool _skipSendToPanel;
        /// <summary>
        /// Set to DownloadConfigInfo by InternalCreateOrEdit before every create.
        /// </summary>
        int _commsOptions;

        /// <summary>
        /// Changes a timezone-linked device only when a link row matches its Id, ParentId and
        /// Address. If the device or that exact link is missing, it returns quietly and changes
        /// nothing.
        /// </summary>
        async Task UpdateTimezoneHolidayRecord(CreateOrEditDeviceDto input)
        {
            var umsDevice = await _deviceRepository.FirstOrDefaultAsync((int)input.Id);
            if (umsDevice != null)
            {
                // Any link for this device under a different controller blocks the edit. For
                // example, device 7 linked to controller 3 throws when input.ParentId is 5.
                var deviceInUsedRecord = await _tzLinkRepository.FirstOrDefaultAsync(x => x.DeviceId == umsDevice.Id && x.ControllerId != input.ParentId);
                if (deviceInUsedRecord != null)
                {
                    throw new UserFriendlyException((int)EnrolmentStatusCodes.FeatureNotSupported, L("DeviceInUsedByOtherControllers"));
                }

                var modifiedRecord = await _tzLinkRepository.FirstOrDefaultAsync(x => x.DeviceId == (int)input.Id && x.ControllerId == input.ParentId && x.RecordNo == input.Address);

                if (modifiedRecord != null)
                {
                    int? parentId = input.ParentId;

                    if (parentId != modifiedRecord.ControllerId)
                    {
                        throw new UserFriendlyException((int)EnrolmentStatusCodes.RecordNotFound, L("ParentIdMismatched", modifiedRecord.ControllerId));
                    }

                    int? address = input.Address;

                    if (address != modifiedRecord.RecordNo)
                    {
                        throw new UserFriendlyException((int)EnrolmentStatusCodes.RecordNotFound, L("DeviceAddressMismatched", modifiedRecord.RecordNo));
                    }


                    try
                    {
                        // The audit helper is set up, and the change log taken, before
                        // ObjectMapper.Map. This way umsDevice still holds the stored values when
                        // differences are recorded.
                        await _auditHelper.InitAsync(input, umsDevice, (int)AbpSession.UserId, _deviceRepository, DbActionType.Modify);

                        _auditHelper.AddDeviceChangesLog();
                        ObjectMapper.Map(input, umsDevice);
                        // Retrieve controller UID from timezone link
                        var tzLink = await _tzLinkRepository.FirstOrDefaultAsync(x => x.DeviceId == umsDevice.Id);

                        // The UID is built from the input type plus the link's controller id and
                        // record number. It becomes the DeviceUid returned to the caller.
                        _configUid = UidHelper.BuildDeviceUid(input.Type, tzLink.ControllerId, tzLink.RecordNo);

                        // Handle device config data creation
                        var deviceConfigData = await _deviceConfigRepository.FirstOrDefaultAsync(x => x.DeviceId == umsDevice.Id);

                        // A missing config row is created for this device and tenant. An existing
                        // row is added to the change log before it is overwritten.
                        if (deviceConfigData == null)
                        {
                            deviceConfigData = new DeviceConfig();
                            deviceConfigData.DeviceId = umsDevice.Id;
                            deviceConfigData.TenantId = umsDevice.TenantId;
                        }
                        else
                        {
                            _auditHelper.AddChangeLogs(deviceConfigData);
                        }

                        // The parser is chosen by device type. If no handler exists, ConfigData
                        // becomes null and the checksum step below is skipped.
                        var parser = ConfigDataFactory.Instance.GetHandler(umsDevice.Type);
                        deviceConfigData.ConfigData = parser?.Serialise(input.ConfigData);
                        if (deviceConfigData != null && !string.IsNullOrEmpty(deviceConfigData.ConfigData))
                        {
                            // Identity is replaced by a checksum of the serialised config, but
                            // only when serialisation produced text.
                            umsDevice.Identity = GenerateTimeoneHolidayChecksum(umsDevice.Type, deviceConfigData.ConfigData);
                        }

                        await _deviceConfigRepository.InsertOrUpdateAsync(deviceConfigData);
                    }
                    catch (JsonException ex)
                    {
                        // JSON errors from serialising the config reach the user as a Failure
                        // status with the parser's message.
                        throw new UserFriendlyException((int)EnrolmentStatusCodes.Failure, ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Only TimezoneEvent input is handled here. Every other type, including SoftTimezone, is
        /// passed to UpdateTimezoneHolidayRecord.
        /// </summary>
        private async Task UpdateTimezoneRecord(CreateOrEditDeviceDto input)
        {
            if ((int)input.Type == (int)DeviceType.TimezoneEvent)
            {
                var umsDevice = await _deviceRepository.FirstOrDefaultAsync((int)input.Id);
                // Unlike the holiday path, a missing device or link throws RecordNotFound here
                // instead of returning quietly.
                if (umsDevice == null)
                {
                    throw new UserFriendlyException((int)EnrolmentStatusCodes.RecordNotFound, L("NoDeviceExists"));
                }

                var modifiedRecord = await _tzLinkRepository.FirstOrDefaultAsync(x => x.DeviceId == (int)input.Id && x.ControllerId == input.ParentId && x.RecordNo == input.Address);

                if (modifiedRecord == null)
                {
                    throw new UserFriendlyException((int)EnrolmentStatusCodes.RecordNotFound, L("NoDeviceExists"));
                }

                try
                {
                    await _auditHelper.InitStzAsync(input, umsDevice, (int)AbpSession.UserId, _deviceRepository, DbActionType.Modify);
                    _auditHelper.AddDeviceChangesLog();

                    // The old address is the old relay number, kept so the relay change can be
                    // logged as old and new values.
                    var oldRelayNo = umsDevice.Address;
                    ObjectMapper.Map(input, umsDevice);
                    // After mapping, the stored type is forced to SoftTimezone. Identity is
                    // rebuilt from ParentId and Address, so both must have values here.
                    umsDevice.Type = DeviceType.SoftTimezone;
                    umsDevice.Identity = UidHelper.BuildDeviceUid(DeviceType.SoftTimezone, input.ParentId.Value, input.Address.Value);

                    var parser = ConfigDataFactory.Instance.GetHandler(DeviceType.TimezoneEvent);
                    // The config is serialised by the TimezoneEvent parser and read back as
                    // SoftTimezoneData, only to extract RelayNo.
                    var configJson = JsonSerializer.Deserialize<SoftTimezoneData>(parser.Serialise(input.ConfigData));

                    _auditHelper.GetUmsAuditInfo().ChangeLogs.Add(new ChangeLog() { Field = "Relay to affect timezone", Old = $"{oldRelayNo}", New = $"{configJson.RelayNo}" });

                    // Address now holds the relay number, while the record number lives in
                    // Identity. GetDeviceForEdit reverses this mapping for SoftTimezone devices.
                    umsDevice.Address = configJson.RelayNo;

                    _configUid = umsDevice.Identity;
                }
                catch (JsonException ex)
                {
                    throw new UserFriendlyException((int)EnrolmentStatusCodes.Failure, ex.Message);
                }
            }
            else
            {
                await UpdateTimezoneHolidayRecord(input);
            }
        }

        /// <summary>
        /// Takes the parent number and controller id from a sub-device UID. It then finds the NAC
        /// device at that address under that controller and throws FailedToReadRecord if none
        /// exists.
        /// </summary>
        private async Task<int> GetNacIdAsync(string nacSubDeviceUid)
        {
            int nacAddress = UidHelper.GetParentNumber(nacSubDeviceUid);
            int controllerId = UidHelper.GetControllerId(nacSubDeviceUid);
            var nacDevice = await _deviceRepository.FirstOrDefaultAsync(x => x.Address == nacAddress && x.ParentId == controllerId && x.Type == DeviceType.NAC);

            if (nacDevice == null)
            {
                throw new UserFriendlyException((int)EnrolmentStatusCodes.RecordNotFound, L("FailedToReadRecord"));
            }

            return nacDevice.Id;
        }
        /// <summary>
        /// Casts ConfigData to UltraSyncOptionsData, so any other non-null type throws
        /// InvalidCastException. When interface settings are present, the passcode is replaced with
        /// its decrypted text.
        /// </summary>
        private void DecryptUltraSyncOptionsSecrets(ref CreateOrEditDeviceDtoOutput output)
        {
            if (output.Device != null)
            {
                var config = (UltraSyncOptionsData)output.Device.ConfigData;

                if (config?.InterfaceSettingsData != null)
                {
                    var interfaceSettingsData = config.InterfaceSettingsData;
                    interfaceSettingsData.Passcode = CryptoPrivate.DecryptCypherText(interfaceSettingsData.Passcode);

                    output.Device.ConfigData = config;
                }
            }
        }

        /// <summary>
        /// The handler result is assigned first, then replaced by a fresh CommsPathGroupData read
        /// from the raw JSON. In that object the security password and the request-authentication
        /// password are decrypted. Null or empty config leaves output untouched.
        /// </summary>
        private static void DecryptCommsPathSecrets(DeviceConfig deviceConfig, CreateOrEditDeviceDtoOutput output, IConfigDataParser handler)
        {
            if (deviceConfig != null && !string.IsNullOrEmpty(deviceConfig.ConfigData))
            {
                output.Device.ConfigData = handler?.Parse(deviceConfig.ConfigData) ?? deviceConfig.ConfigData;

                var configJson = JsonSerializer.Deserialize<CommsPathGroupData>(deviceConfig.ConfigData);
                var commonData = configJson.CommonData;
                commonData.SecPassword = CryptoPrivate.DecryptCypherText(commonData.SecPassword);

                var reqUserAuthenticationData = configJson.RequesUserAuthenticationData;
                reqUserAuthenticationData.Password = CryptoPrivate.DecryptCypherText(reqUserAuthenticationData.Password);
                output.Device.ConfigData = configJson;

            }
        }

        /// <summary>
        /// Each SIM password is decrypted. When SimsData is null, output keeps whatever the handler
        /// parsed, or else the raw string.
        /// </summary>
        private static void DecryptCommsHardwareSecrets(DeviceConfig deviceConfig, CreateOrEditDeviceDtoOutput output, IConfigDataParser handler)
        {
            if (deviceConfig != null && !string.IsNullOrEmpty(deviceConfig.ConfigData))
            {
                output.Device.ConfigData = handler?.Parse(deviceConfig.ConfigData) ?? deviceConfig.ConfigData;

                var configJson = JsonSerializer.Deserialize<CommsHardwareGroupData>(deviceConfig.ConfigData);
                if (configJson.SimsData != null)
                {
                    foreach (var simdata in configJson.SimsData)
                    {
                        simdata.SimPassword = CryptoPrivate.DecryptCypherText(simdata.SimPassword);
                    }
                    output.Device.ConfigData = configJson;
                }

            }
        }

        /// <summary>
        /// Only AcL and ChEvents devices report usage; every other type gets an empty list.
        /// </summary>
        private async Task<IList<UsageInfo>> GetUsageInfos(Device umsDevice)
        {
            switch (umsDevice.Type)
            {
                case DeviceType.AcL:
                    return await GetRelayUsageInfo(umsDevice);
                case DeviceType.ChEvents:
                    return await GetChEventUsageInfo(umsDevice);
            }

            return new List<UsageInfo>();
        }

        [AbpAuthorize(AppPermissions.Pages_Devices, AppPermissions.Pages_Administration_CardProgrammers)]
        public async Task<CreateOrEditDeviceDtoOutput> GetDeviceForEdit(EntityDto input)
        {
            // A missing id falls through to the RecordNotFound exception at the end of the method.
            var device = await _deviceRepository.FirstOrDefaultAsync(input.Id);

            if (device != null)
            {

                // The region permission is checked before any config data is read.
                await CheckAllowedRegionPermission(device.RegionId);
                // Ordering by SubType picks the row with the lowest SubType when a device has
                // several config rows, such as a separate UltraSync row.
                var deviceConfig = await _deviceConfigRepository.GetAll()
                    .OrderBy(x => x.SubType).FirstOrDefaultAsync(x => x.DeviceId == device.Id);

                var output = new CreateOrEditDeviceDtoOutput();
                output.Device = ObjectMapper.Map<CreateOrEditDeviceDto>(device);

                if (deviceConfig != null)
                {
                    var handler = ConfigDataFactory.Instance.GetHandler(output.Device.Type);
                    
                    // The NAC variants use parser variant 1 and pass the NAC id. The raw string is
                    // returned when the default handler for the type is null.
                    if (output.Device.Type is DeviceType.NAC or DeviceType.LNL_NAC or DeviceType.AA_NAC)
                    {
                        int nacId = await GetNacIdAsync(device.DeviceUid);
                        var nacParser = ConfigDataFactory.Instance.GetHandler(output.Device.Type, 1);
                        output.Device.ConfigData = handler != null ? nacParser.Parse(deviceConfig.ConfigData, nacId) : deviceConfig.ConfigData;
                    }
                    else if (output.Device.Type == DeviceType.Hardware)
                    {
                        DecryptCommsHardwareSecrets(deviceConfig, output, handler);
                    }
                    else if (output.Device.Type == DeviceType.CommsPath)
                    {
                        DecryptCommsPathSecrets(deviceConfig, output, handler);

                        // The encryption key is blanked after decryption, so it is never sent back
                        // in the edit payload.
                        if (output.Device.ConfigData != null)
                        {
                            ((CommsPathGroupData)output.Device.ConfigData).EncryptionData.EncryptionKey = null;
                        }
                    }
                    else
                    {
                        output.Device.ConfigData = handler?.Parse(deviceConfig.ConfigData) ?? deviceConfig.ConfigData;

                        if (output.Device.Type == DeviceType.Panel)
                        {
                            if (!string.IsNullOrEmpty(deviceConfig.ConfigData))
                            {
                                // For panels the raw JSON is read again as PanelData so that
                                // secrets can be decrypted and the UltraSync flag added.
                                var controllerConfigData = JsonSerializer.Deserialize<PanelData>(deviceConfig.ConfigData);

                                // Decrypt panel secrets when retrieving
                                PanelDataHandler.DecryptPanelSecrets(controllerConfigData);

                                // UltraSync state comes from a separate config row. When it is
                                // enabled, auto time sync is always reported as disabled.
                                controllerConfigData.UltraSyncEnabled = await IsUltraSyncEnabled(input.Id);

                                if (controllerConfigData.UltraSyncEnabled)
                                {
                                    controllerConfigData.DisableAutoTimeSync = true;
                                }

                                output.Device.ConfigData = controllerConfigData;
                            }
                        }
                        else if (output.Device.Type == DeviceType.Door)
                        {
                            // A door is RAS when the cached lift type for this panel and item is
                            // RA, or when the item number is in the RAS range and no lift type is
                            // cached. For example, an in-range item with an RA lift type is RAS,
                            // and an in-range item whose cached type is something other than RA or
                            // None is not.
                            int panelId = UidHelper.GetControllerId(device.DeviceUid);

                            foreach (var door in ((DoorGroupData)output.Device.ConfigData).AssignedDoors)
                            {
                                var relatedLift = CachedManager.Instance.GetDoorLiftType(panelId, door.ItemNo);

                                door.IsRas = relatedLift == DeviceType.RA || (TcUtility.IsRasRange(door.ItemNo) && relatedLift == DeviceType.None);
                            }
                        }
                    }
                }
                else if (output.Device.Type == DeviceType.SoftTimezone && output.Device.ParentId.HasValue)
                {
                    // Programmed sub-device Time Zones don't have data
                    // In order to seializa it as JSON we need an appropriate data structure that we can map to pass around.
                    SoftTimezoneData? jsonContent = new()
                      {
                          RelayNo = device.Address ?? null
                      };

                    // A parented SoftTimezone without config is shown as a TimezoneEvent. The
                    // relay comes from Address, and Address is restored to the device number held
                    // in Identity, which reverses what UpdateTimezoneRecord stores.
                    output.Device.Type = DeviceType.TimezoneEvent;
                    output.Device.ConfigData = jsonContent;
                    output.Device.Address = UidHelper.GetDeviceNumber(device.Identity);
                }

                // Sub-device config is loaded after the main config has been mapped.
                await LoadSubDeviceConfigDataAsync(output);

                // ParentAddress comes from the parent number in the device UID, whatever the
                // device type.
                var parentId = UidHelper.GetParentNumber(device.DeviceUid);

                output.Device.ParentAddress = parentId;

                output.UsageInfos = await GetUsageInfos(device);
                return output;
            }

            throw new UserFriendlyException((int)EnrolmentStatusCodes.RecordNotFound, L("RecordNotExists"));
        }

        /// <summary>
        /// The whole sorted query is read into memory, skipped up to the current id, and the
        /// following record is taken. When the current record is last or absent, currentId is
        /// returned. The default sort is "Type asc".
        /// </summary>
        public virtual async Task<int> GetNextDeviceForEdit(int currentId, GetWmsDevicesInput input)
        {
            var sorting = string.IsNullOrEmpty(input.Sorting) ? "Type asc" : input.Sorting;
            var nextRecord = (await GetDevicesQuery(input)).OrderBy(sorting).AsEnumerable().SkipWhile(e => e.Id != currentId).Skip(1).FirstOrDefault();
            return nextRecord?.Id ?? currentId;
        }

        public virtual async Task<int> GetPreviousDeviceForEdit(int currentId, GetWmsDevicesInput input)
        {
            var sorting = string.IsNullOrEmpty(input.Sorting) ? "Type asc" : input.Sorting;
            // Reversing the order makes the element after the current id the previous record.
            var prevRecord = (await GetDevicesQuery(input)).OrderBy(sorting).AsEnumerable().Reverse().SkipWhile(e => e.Id != currentId).Skip(1).FirstOrDefault();
            return prevRecord?.Id ?? currentId;
        }

        /// <summary>
        /// excludeControllers is passed to the query only here. An empty result returns 0 for both
        /// ids. AnyAsync runs in the database, and First and Last then each enumerate the sorted
        /// query.
        /// </summary>
        public virtual async Task<FirstLastDto> GetFirstAndLastIds(bool excludeControllers, GetWmsDevicesInput input)
        {
            var allDevices = await GetDevicesQuery(input, excludeControllers: excludeControllers);
            var sorting = string.IsNullOrEmpty(input.Sorting) ? "Type asc" : input.Sorting;
            var filteredDevices = allDevices.OrderBy(sorting);

            var firstId = 0;
            var lastId = 0;

            if (await filteredDevices.AnyAsync())
            {
                firstId = filteredDevices.AsEnumerable().First().Id;
                lastId = filteredDevices.AsEnumerable().Last().Id;
            }

            return new FirstLastDto()
            {
                FirstId = firstId,
                LastId = lastId
            };
        }

        /// <summary>
        /// Returns true only when the UltraSync config row exists, is non-empty, has interface
        /// settings and has the lowest Options bit set. For example, Options 5 gives true and
        /// Options 4 gives false.
        /// </summary>
        private async Task<bool> IsUltraSyncEnabled(int id)
        {
            var ultraSyncOptionsDeviceData = await _deviceConfigRepository.FirstOrDefaultAsync(x => x.DeviceId == id && x.SubType == (int)DeviceType.UltraSync);
            if (ultraSyncOptionsDeviceData != null && !string.IsNullOrEmpty(ultraSyncOptionsDeviceData.ConfigData))
            {
                var ultraSyncOptionsData = JsonSerializer.Deserialize<UltraSyncOptionsData>(ultraSyncOptionsDeviceData.ConfigData);

                if (ultraSyncOptionsData.InterfaceSettingsData != null)
                {
                    return (ultraSyncOptionsData.InterfaceSettingsData.Options & 0x01) != 0;
                }
            }

            return false;
        }

        /// <summary>
        /// An Id greater than zero means edit and anything else means create. The returned Id is
        /// read from input.Id after the work is done, so the create path must have filled it in.
        /// </summary>
        private async Task<DeviceResultDto> InternalCreateOrEdit(CreateOrEditDeviceDto input)
        {
            if (input.Id > 0)
            {
                if ((int)input.Type == (int)DeviceType.TimezoneEvent || (int)input.Type == (int)DeviceType.TimezoneScheduleCreationPending || input.Type == DeviceType.SoftTimezone)
                {
                    // TimezoneScheduleCreationPending becomes SoftTimezone before the update.
                    // Inside UpdateTimezoneRecord it is then handled by
                    // UpdateTimezoneHolidayRecord, because only TimezoneEvent is processed there
                    // directly.
                    if ((int)input.Type == (int)DeviceType.TimezoneScheduleCreationPending)
                    {
                        input.Type = DeviceType.SoftTimezone;
                    }

                    await UpdateTimezoneRecord(input);
                }
                else if (input.Type == DeviceType.TimezoneLinkedTo)
                {
                    await UpdateTimezoneHolidayRecord(input);

                }
                else
                {
                    await Update(input);
                }
            }
            else
            {
                _commsOptions = (int)DownloadOptions.DownloadConfigInfo;

                await Create(input);
            }
            var output = new DeviceResultDto();
            output.Id = (int)input.Id;
            output.DeviceUid = _configUid;
            return output;
        }

        public async Task<DeviceResultDto> CreateOrEdit(CreateOrEditDeviceDto input)
        {
            // Current_Completed is subscribed on the ambient unit of work, so an active unit of
            // work is required. It runs when that unit of work completes successfully.
            _unitOfWorkManager.Current.Completed += Current_Completed;
            return await InternalCreateOrEdit(input);
        }
        /// <summary>
        /// Panels, decoders and intercoms go through CreateNonParentDevice. Timezone types are
        /// normalised and sent to the timezone creators, and all other types are inserted directly
        /// here.
        /// </summary>
        protected override async Task<int> Create(CreateOrEditDeviceDto input)
        {
            if (input.Type == DeviceType.Panel ||
                input.Type == DeviceType.Decoder ||
                input.Type == DeviceType.Intercom)
            {
                await CreateNonParentDevice(input);
            }
            else if ((int)input.Type == (int)DeviceType.TimezoneEvent || (int)input.Type == (int)DeviceType.TimezoneScheduleCreationPending || input.Type == DeviceType.SoftTimezone)
            {
                // TimezoneScheduleCreationPending - Checked db value, as older version already inserted all the timezone as db value 102 (Device' table 'Type' field) 
                // SoftTimezone - Sub-Device Time Zone creation
                if ((int)input.Type == (int)DeviceType.TimezoneScheduleCreationPending)
                {
                    input.Type = DeviceType.SoftTimezone;
                }

                await CreateTimezoneRecord(input);
            }
            else if (input.Type == DeviceType.TimezoneLinkedTo)
            {
                await CreateTimezoneHolidayRecord(input);
            }
            else
            {
                var umsDevice = await PrepareDeviceForStoring(input);

                _skipSendToPanel = input.AutoCreated == true;

                // The generated id is copied back into input.Id, which both Create and
                // InternalCreateOrEdit return.
                var insertedId = await _deviceRepository.InsertAndGetIdAsync(umsDevice);

                input.Id = insertedId;

                if (umsDevice.RegionId != null)
                {
                    var regions = await _regionRepository.FirstOrDefaultAsync(x => x.Id == umsDevice.RegionId);
                    var regionIds = new List<int>();

                    // For an internal region that is not read-only, Name holds a JSON array of
                    // region ids. For example, "[2,5]" maps the device into regions 2 and 5. A
                    // region that is missing, or is not internal, or is read-only, maps only the
                    // device's own RegionId.
                    if (regions != null && regions.Internal && (regions.ReadOnly == null || regions.ReadOnly == false))
                    {
                        try
                        {
                            regionIds = JsonSerializer.Deserialize<List<int>>(regions.Name);
                        }
                        catch (JsonException ex)
                        {
                            throw new UserFriendlyException((int)EnrolmentStatusCodes.Failure, message: ex.Message);
                        }
                    }
                    else
                    {
                        regionIds.Add((int)umsDevice.RegionId);
                    }

                    foreach (var regionId in regionIds)
                    {
                        // One RegionMap row of type Device is written for each region id, pointing
                        // at the new device id.
                        await _regionMapRepository.InsertOrUpdateAsync(new RegionMap()
                        {
                            CreatorUserId = AbpSession.UserId,
                            RegionId = regionId,
                            MapType = RegionMapType.Device,
                            PrimaryId = insertedId
                        });
                    }
                }

                // Config data is stored after the insert so that it can refer to the new device
                // id.
                await AddDeviceConfigData(umsDevice, input.ConfigData);
            }

            return (int)input.Id;
        }
    }
}
