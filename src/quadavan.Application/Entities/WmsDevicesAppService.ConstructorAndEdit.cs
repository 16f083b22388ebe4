/*
 * Holds the device service's constructor and its edit-side work. It loads one device for the edit
 * form, parsing its stored configuration text per device type and decrypting stored secrets. It
 * steps to the next, previous, first or last device in a filtered, sorted list. It creates or
 * updates a device, with separate branches for timezone records. CreateOrEdit first hooks
 * Current_Completed onto the ambient unit of work and then runs the save, which records
 * _savedDeviceId and _configUid. After commit the handler reads that shared state and either
 * resyncs an UltraSync interface or sends kiosk data, unless _skipSendToPanel is set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text.Json;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.UI;
using Abp.Linq.Extensions;
using Microsoft.EntityFrameworkCore;
using quadavan.Authorization;
using quadavan.ServiceCore.Shared;
using quadavan.DeviceControls;
using Abp.Events.Bus;
using Abp.Localization;
using Abp.Domain.Uow;
using Abp.Events.Bus.Handlers;
using Abp.Runtime.Caching;
using quadavan.Entities.Dtos;
using quadavan.Entities.Exporting;
using quadavan.Auditing;
using quadavan.Services.ConfigDataParser;
using quadavan.EntityFrameworkCore.Repositories;
using Microsoft.Extensions.Logging;

namespace quadavan.Entities
{
    public partial class WmsDevicesAppService : quadavanOperationListAppServiceBase<DeviceDto>, IWmsDevicesAppService
    {
        protected readonly ILogger _logger = ServiceLogger.Instance.GetLogger();

        /// <summary>
        /// Passed to SendKioskData when the unit of work completes; it starts as NoCommand.
        /// </summary>
        private ControlCommand _controllerCommand = ControlCommand.NoCommand;
        private List<string> _warnings = new List<string>();

        /// <summary>
        /// Stores the injected services. The list service and custom map repository go to the base
        /// class. A single AuditHelper is built here from the localization manager, and every
        /// update path on this instance reuses it through InitAsync or InitStzAsync.
        /// </summary>
        public WmsDevicesAppService(
            IRepository<Device> deviceRepository,
            IRepository<DeviceConfig> deviceConfigRepository,
            IServicePermissionManager servicePermissionManager,
            IRepository<TimezoneHolidayLink> tzLinkRepository,
            IRepository<Site> siteRepository,
            IListAppService listAppService,
            IRepository<CustomMap> customMapRepository,
            IAlarmGroupsAppService alarmGroupsAppService,
            IDeviceControlAppService deviceControlAppService,
            IServiceResourceManager serviceResourceManager,
            ILicenseAppService licenseAppService,
            IRepository<DeviceStatus> deviceStatusRepository,
            IRepository<Region> regionRepository,
            IRepository<RegionMap> regionMapRepository,
            IRepository<MapElement> mapElementRepository,
            IRepository<RequestQueue> requestQueueRepository,
            IRepository<AutomationAction> automationActionRepository,
            IRepository<AutomationTrigger> automationTriggerRepository,
            ILocalizationManager localizationManager,
            IUnitOfWorkManager unitOfWorkManager
            ) : base(listAppService, customMapRepository)
        {
            _deviceRepository   = deviceRepository;
            _deviceConfigRepository = deviceConfigRepository;
            _unitOfWorkManager  = unitOfWorkManager;
            _servicePermissionManager = servicePermissionManager;
            _serviceWmsPlusResourceManager = serviceResourceManager;
            _licenseAppService     = licenseAppService;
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
            _auditHelper = new AuditHelper(localizationManager);
        }

        /// <summary>
        /// Defaults to the null provider and can be replaced through property injection.
        /// Current_Completed uses it to run its calls with CancellationToken.None.
        /// </summary>
        public Abp.Threading.ICancellationTokenProvider CancellationTokenProvider { get; set; } = Abp.Threading.NullCancellationTokenProvider.Instance;

        /// <summary>
        /// Hooked onto the unit of work's Completed event by CreateOrEdit, so it runs only after
        /// the save has committed. If the device's UltraSync interface bit is on, it resyncs the
        /// device and sets _skipSendToPanel, so later completions on this instance return at once.
        /// Otherwise it sends kiosk data with _controllerCommand.
        /// </summary>
        private async void Current_Completed(object sender, System.EventArgs e)
        {
            //skip send to panel when sync from import where autocreate enabled
            if (_skipSendToPanel)
                return;

            // Copies the id saved by InternalCreateOrEdit before any await, so the rest of the
            // handler works on one fixed device.
            int deviceId = _savedDeviceId;
            // The calls below may run after the request has ended: they keep its user and tenant,
            // and read no cancellation from it.
            using var session = AbpSession.Use(AbpSession.TenantId, AbpSession.UserId);
            using var requestToken = CancellationTokenProvider.Use(System.Threading.CancellationToken.None);

            // True only when the device has an UltraSync config row whose interface Options has
            // bit 0 set.
            var enabled = await IsUltraSyncEnabled(deviceId);
            if (enabled)
            {
                // Set before the resync, so any further Completed event on this service instance
                // exits at the first check.
                _skipSendToPanel = true;
                await _deviceControlAppService.ResyncUltraSync(deviceId);
                return;
            }

            await _deviceControlAppService.SendKioskData(deviceId, this._controllerCommand);
        }

        /// <summary>
        /// Updates a timezone-holiday style device together with its config row. If the device id
        /// is not found, nothing happens. If any link puts the device under a controller other than
        /// input.ParentId, it throws RecordAlreadyExist. Changes are written only when a link
        /// matches the device, controller and record number exactly. Otherwise the method returns
        /// without saving.
        /// </summary>
        private async Task UpdateTimezoneHolidayRecord(CreateOrEditDeviceDto input)
        {
            // input.Id must have a value. InternalCreateOrEdit reaches this only when Id > 0.
            var umsDevice = await _deviceRepository.FirstOrDefaultAsync(input.Id.Value);        //Device original ID
            if (umsDevice != null)
            {
                // Example: the device is linked to controller 2, and input.ParentId is 5. The link
                // matches this query, so the edit is refused.
                if (await _tzLinkRepository.FirstOrDefaultAsync(x => x.DeviceId == umsDevice.Id && x.ControllerId != input.ParentId) != null)
                {
                    throw new UserFriendlyException((int)ExceptionType.RecordAlreadyExist, this.L("DeviceInUsedByOtherControllers"));
                }

                var tzLink = await _tzLinkRepository.FirstOrDefaultAsync(x => x.DeviceId == input.Id && x.ControllerId == input.ParentId && x.RecordNo == input.Address);
                if (tzLink != null)
                {
                    if (input.ParentId != tzLink.ControllerId)
                        throw new UserFriendlyException((int)ExceptionType.RecordNotExist, this.L("ParentIdMismatched", tzLink.ControllerId));
                    if (input.Address != tzLink.RecordNo)
                        throw new UserFriendlyException((int)ExceptionType.RecordNotExist, this.L("DeviceAddressMismatched", tzLink.RecordNo));

                    try
                    {
                        // The audit is set up from the input and the unchanged entity before
                        // mapping. After ObjectMapper.Map the entity already holds the new values
                        // and the old ones are lost.
                        await _auditHelper.InitAsync(input, umsDevice, (int)AbpSession.UserId, _deviceRepository, DbActionType.Modified);
                        _auditHelper.AddDeviceChangesLog();

                        // Copies the input onto the tracked entity. The changes are persisted when
                        // the unit of work commits.
                        ObjectMapper.Map(input, umsDevice);
                        // Reads the link again by device only. The uid built from type, controller
                        // and record number is what InternalCreateOrEdit returns as DeviceUid.
                        tzLink = await _tzLinkRepository.FirstOrDefaultAsync(x => x.DeviceId == umsDevice.Id);
                        _configUid = UidHelper.BuildDeviceUid(input.Type, tzLink.ControllerId, tzLink.RecordNo);

                        var odc = await _deviceConfigRepository.FirstOrDefaultAsync(x => x.DeviceId == umsDevice.Id);
                        // A device with no config row yet gets a new one carrying its device and
                        // tenant ids. An existing row first has its old values added to the audit
                        // change logs.
                        if (odc == null)
                        {
                            odc = new DeviceConfig();
                            odc.DeviceId = umsDevice.Id;
                            odc.TenantId = umsDevice.TenantId;
                        }
                        else
                        {
                            _auditHelper.AddChangeLogs(odc);
                        }
                        var handler = ConfigDataFactory.Instance.GetHandler(umsDevice.Type);
                        // With no handler for the type, ConfigData becomes null, and neither the
                        // checksum step nor the identity change happens.
                        odc.ConfigData = handler?.Serialise(input.ConfigData);

                        if (odc != null && !string.IsNullOrEmpty(odc.ConfigData))
                        {
                            // Identity is recomputed from the serialised config only when that
                            // text is non-empty. Otherwise it keeps the mapped value.
                            umsDevice.Identity = GenerateTimeoneHolidayChecksum(umsDevice.Type, odc.ConfigData);
                        }
                        await _deviceConfigRepository.InsertOrUpdateAsync(odc);
                    }
                    catch (JsonException jex)
                    {
                        // Serialisation failures reach the caller as an InvalidFormatData user
                        // error that carries the JSON message.
                        throw new UserFriendlyException((int)ExceptionType.InvalidFormatData, jex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Only TimezoneReader is handled here. Every other type is passed to
        /// UpdateTimezoneHolidayRecord, including SoftTimezone, which InternalCreateOrEdit has
        /// already turned into TimezoneHolidayMaster. A TimezoneReader edit throws NoDeviceExists
        /// when the device or its exact link is missing. It stores the device as
        /// TimezoneHolidayMaster, with Address replaced by the relay number from its config.
        /// </summary>
        private async Task UpdateTimezoneRecord(CreateOrEditDeviceDto input)
        {
            if (input.Type == DeviceType.TimezoneReader)
            {
                var umsDevice = await _deviceRepository.FirstOrDefaultAsync(input.Id.Value);        //Device original ID
                if (umsDevice == null)
                {
                    throw new UserFriendlyException((int)ExceptionType.RecordNotExist, this.L("NoDeviceExists"));
                }

                var tzLink = await _tzLinkRepository.FirstOrDefaultAsync(x => x.DeviceId == input.Id && x.ControllerId == input.ParentId && x.RecordNo == input.Address);
                if (tzLink == null)
                {
                    throw new UserFriendlyException((int)ExceptionType.RecordNotExist, this.L("NoDeviceExists"));
                }

                try
                {
                    // Uses the SoftTimezone audit setup, and it runs before mapping so the old
                    // values are captured.
                    await _auditHelper.InitStzAsync(input, umsDevice, (int)AbpSession.UserId, _deviceRepository, DbActionType.Modified);
                    _auditHelper.AddDeviceChangesLog();

                    // Keeps the address from before mapping, for the relay change log entry below.
                    var address = umsDevice.Address;

                    ObjectMapper.Map(input, umsDevice);
                    // Set after Map, because Map would otherwise leave the input's TimezoneReader
                    // type on the stored row.
                    umsDevice.Type = DeviceType.TimezoneHolidayMaster;
                    // Both ParentId and Address must have values. The Identity also becomes
                    // _configUid, which is returned as DeviceUid.
                    umsDevice.Identity = UidHelper.BuildDeviceUid(DeviceType.TimezoneHolidayMaster, input.ParentId.Value, input.Address.Value);        //RelayNo as device no for SoftTimezone

                    //map SofTimezone data to TimezoneHolidayMaster
                    var handler = ConfigDataFactory.Instance.GetHandler(DeviceType.TimezoneReader);
                    var configDataStz = handler.Serialise(input.ConfigData);
                    // Serialises the reader config with the TimezoneReader handler and reads it
                    // back as SoftTimezoneData to get RelayNo. Example: old address 3 and RelayNo
                    // 5 log Old "3" and New "5", and Address becomes 5.
                    var stzData = JsonSerializer.Deserialize<SoftTimezoneData>(configDataStz);
                    _auditHelper.GetUmsAuditInfo().ChangeLogs.Add(new ChangeLog() { Field = "Relay to affect timezone", Old = $"{address}", New = $"{stzData.RelayNo}" });


                    umsDevice.Address = stzData.RelayNo;

                    _configUid = umsDevice.Identity;
                }
                catch (JsonException jex)
                {
                    throw new UserFriendlyException((int)ExceptionType.InvalidFormatData, jex.Message);
                }
            }
            else
            {
                await UpdateTimezoneHolidayRecord(input);
            }
        }
        /// <summary>
        /// Splits a sub-device uid into its parent number and controller id, then looks for the Nac
        /// device with that address under that controller. It returns that device's id, or throws
        /// FailedToReadRecord when none matches.
        /// </summary>
        private async Task<int> GetNacIdAsync(string nacSubDeviceUid)
        {
            var nacAddress = UidHelper.GetParentNumber(nacSubDeviceUid);
            var parentId = UidHelper.GetControllerId(nacSubDeviceUid);//we'll try to use controller id

            var nac = await _deviceRepository.FirstOrDefaultAsync(x => x.Address == nacAddress && x.ParentId == parentId && x.Type == DeviceType.Nac);
            if (nac == null)
            {
                throw new UserFriendlyException((int)ExceptionType.RecordNotExist, this.L("FailedToReadRecord"));
            }

            return nac.Id;
        }

        /// <summary>
        /// Decrypts the UltraSync interface passcode in place on the parsed config. The cast
        /// requires ConfigData to be UltraSyncOptionsData or null. A null config or null interface
        /// settings leaves the output unchanged.
        /// </summary>
        private void DecryptUltraSyncOptionsSecrets(ref CreateOrEditDeviceDtoOutput output)
        {
            if (output.Device != null)
            {
                var config = (UltraSyncOptionsData)output.Device.ConfigData;
                if (config?.InterfaceSettingsData != null)
                {
                    var data = config.InterfaceSettingsData;
                    data.Passcode = CryptoPrivate.DecryptCypherText(data.Passcode);

                    output.Device.ConfigData = config;
                }
            }
        }

        /// <summary>
        /// Works only when the parsed config is PanelOnboardData or DgpOptionsGroupedData. Each
        /// reader bus EncryptionKey is replaced by its decrypted text in place. Any other config
        /// type, or a null reader list, is left alone.
        /// </summary>
        private static void DecryptReaderOptionsSecrets(CreateOrEditDeviceDtoOutput output)
        {
            IList<BusConfigData> readOpts = null;

            if (output.Device?.ConfigData is PanelOnboardData ob)
                readOpts = ob.ReaderOptions;
            else if (output.Device?.ConfigData is DgpOptionsGroupedData dgp)
                readOpts = dgp.ReaderOptions;

            if (readOpts == null)
                return;
            foreach (var busOptions in readOpts)
            {
                //decrypt
                busOptions.EncryptionKey = CryptoPrivate.DecryptCypherText(busOptions.EncryptionKey);
            }
        }

        /// <summary>
        /// Tries the Panel shape first. If the config serialises through the Panel handler and has
        /// reader options, each EncryptionKey is encrypted and configData becomes the JSON string
        /// of that object. Only otherwise is the DGP handler tried in the same way. If neither
        /// yields reader options, configData is not changed.
        /// </summary>
        private static void EncryptReaderOptionsSecrets(ref object configData)
        {
            var handlerOb = ConfigDataFactory.Instance.GetHandler(DeviceType.Panel);
            var serOb = handlerOb?.Serialise(configData);

            if (serOb != null)
            {
                var ob = JsonSerializer.Deserialize<PanelOnboardData>(serOb);

                if (ob?.ReaderOptions != null)
                {
                    foreach (var busOptions in ob.ReaderOptions)
                    {
                        //encrypt
                        busOptions.EncryptionKey = CryptoPrivate.Encrypt(busOptions.EncryptionKey);
                    }

                    //serialize to string
                    configData = JsonSerializer.Serialize(ob);
                    return;
                }
            }

            var handlerDgp = ConfigDataFactory.Instance.GetHandler(DeviceType.DGP);
            var serDgp = handlerDgp?.Serialise(configData);
            if (serDgp == null)
                return;

            var dgp = JsonSerializer.Deserialize<DgpOptionsGroupedData>(serDgp);
            if (dgp?.ReaderOptions == null)
                return;

            foreach (var busOptions in dgp.ReaderOptions)
            {
                //encrypt
                busOptions.EncryptionKey = CryptoPrivate.Encrypt(busOptions.EncryptionKey);
            }

            //serialize to string
            configData = JsonSerializer.Serialize(dgp);
        }

        /// <summary>
        /// Like the ref overload, but it uses the given handler to serialise once and tests that
        /// same text against the Panel shape, then the DGP shape. A null handler or null
        /// serialisation leaves input.ConfigData unchanged. On success ConfigData becomes a JSON
        /// string, not a typed object.
        /// </summary>
        private static void EncryptReaderOptionsSecrets(CreateOrEditDeviceDto input, IConfigDataParser handler)
        {
            var ser = handler?.Serialise(input.ConfigData);
            if (ser == null)
                return;

            var ob = JsonSerializer.Deserialize<PanelOnboardData>(ser);
            if (ob?.ReaderOptions != null)
            {
                foreach (var busOptions in ob.ReaderOptions)
                {
                    //encrypt
                    busOptions.EncryptionKey = CryptoPrivate.Encrypt(busOptions.EncryptionKey);
                }

                //serialize to string
                input.ConfigData = JsonSerializer.Serialize(ob);
                return;
            }

            var dgp = JsonSerializer.Deserialize<DgpOptionsGroupedData>(ser);
            if (dgp?.ReaderOptions == null)
                return;

            foreach (var busOptions in dgp.ReaderOptions)
            {
                //encrypt
                busOptions.EncryptionKey = CryptoPrivate.Encrypt(busOptions.EncryptionKey);
            }

            //serialize to string
            input.ConfigData = JsonSerializer.Serialize(dgp);
        }

        /// <summary>
        /// Sets the handler-parsed value first, then replaces it with a CommsPathGroupData read
        /// from the raw text. In that object the security password and the user authentication
        /// password are decrypted.
        /// </summary>
        private static void DecryptCommsPathSecrets(DeviceConfig deviceConfig, CreateOrEditDeviceDtoOutput output, IConfigDataParser handler)
        {
            if (deviceConfig != null && !string.IsNullOrEmpty(deviceConfig.ConfigData))
            {
                output.Device.ConfigData = handler != null ? handler.Parse(deviceConfig.ConfigData) : deviceConfig.ConfigData;

                var data = JsonSerializer.Deserialize<CommsPathGroupData>(deviceConfig.ConfigData);
                var common = data.CommonData;
                common.SecPassword = CryptoPrivate.DecryptCypherText(common.SecPassword);

                var primary = data.RequesUserAuthenticationData;
                primary.Password = CryptoPrivate.DecryptCypherText(primary.Password);
                output.Device.ConfigData = data;
            }
        }

        /// <summary>
        /// Sets the handler-parsed value first. Only when the raw text has SIM entries is it
        /// replaced by a typed object whose SIM passwords are decrypted.
        /// </summary>
        private static void DecryptCommsHardwareSecrets(DeviceConfig deviceConfig, CreateOrEditDeviceDtoOutput output, IConfigDataParser handler)
        {
            if (deviceConfig != null && !string.IsNullOrEmpty(deviceConfig.ConfigData))
            {
                output.Device.ConfigData = handler != null ? handler.Parse(deviceConfig.ConfigData) : deviceConfig.ConfigData;

                var data = JsonSerializer.Deserialize<CommsHardwareGroupData>(deviceConfig.ConfigData);
                if (data.SimsData != null)
                {
                    foreach (var sim in data.SimsData)
                    {
                        sim.SimPassword = CryptoPrivate.DecryptCypherText(sim.SimPassword);
                    }
                    output.Device.ConfigData = data;
                }
            }
        }

        /// <summary>
        /// Only Relay and ChannelEvent devices have usage lookups. Every other type gets an empty
        /// list.
        /// </summary>
        private async Task<IList<UsageInfo>> GetUsageInfos(Device umsDevice)
        {
            switch (umsDevice.Type)
            {
                case DeviceType.Relay:
                    return await GetRelayUsageInfo(umsDevice);
                case DeviceType.ChannelEvent:
                    return await GetChEventUsageInfo(umsDevice);
            }

            return new List<UsageInfo>();
        }

        /// <summary>
        /// ABP grants access when the caller holds either of the two permissions.
        /// </summary>
        [AbpAuthorize("Pages.Devices", "Pages.Administration.CardProgrammers")]
        public async Task<CreateOrEditDeviceDtoOutput> GetDeviceForEdit(EntityDto input)
        {
            var output = new CreateOrEditDeviceDtoOutput();

            try
            {
                var umsDevice = await _deviceRepository.FirstOrDefaultAsync(input.Id);      //Device
                output.Device = ObjectMapper.Map<CreateOrEditDeviceDto>(umsDevice);
                // The parent's type is reported. When the parent is a Reader, the grandparent's
                // type replaces it.
                var nac = await _deviceRepository.FirstOrDefaultAsync(x => x.Id == umsDevice.ParentId);      //TimezoneReader, Parent NAC
                output.ParentType = nac?.Type;
                output.AddChildSupported = umsDevice.AddChildSupported;

                if (nac?.Type == DeviceType.Reader)
                {
                    var nac1 = await _deviceRepository.FirstOrDefaultAsync(x => x.Id == nac.ParentId);      //Parent ACU
                    output.ParentType = nac1.Type;
                }

                var deviceConfig = await _deviceConfigRepository.FirstOrDefaultAsync(x => x.DeviceId == input.Id);
                var handler = ConfigDataFactory.Instance.GetHandler(umsDevice.Type);


                // Where the parsed config goes depends on the type. Timezone, alarm group, local
                // driver, channel event, premises, InliteNAX and Redundant_Server types fill
                // output.ConfigData. All others fill output.Device.ConfigData. With no handler,
                // several branches fall back to the raw stored text.
                switch (umsDevice.Type)
                {
                    case DeviceType.TimezoneHolidayMaster:
                    case DeviceType.TimezoneReader:
                        if (umsDevice.Type == DeviceType.TimezoneHolidayMaster)
                        {
                            // A TimezoneHolidayMaster shows the controller id and record number
                            // from its timezone link as its ParentId and Address, in place of the
                            // device row's values.
                            var tzLink = await _tzLinkRepository.FirstOrDefaultAsync(x => x.DeviceId == input.Id);
                            output.Device.ParentId = tzLink.ControllerId;
                            output.Device.Address = tzLink.RecordNo;
                        }

                        if (deviceConfig != null) //TimezoneHoliday, SoftTimezone
                        {
                            // Unlike the other branches, this one has no empty-text check. Any
                            // existing row is passed to the handler, and a null handler gives
                            // null.
                            output.ConfigData = handler?.Parse(deviceConfig.ConfigData);
                        }
                        break;

                    case DeviceType.PageUnit:
                    case DeviceType.VolumeControl:
                    case DeviceType.Relay:
                    case DeviceType.OutputRelayExtender:
                    default:
                        if (deviceConfig != null && !string.IsNullOrEmpty(deviceConfig.ConfigData))
                        {
                            output.Device.ConfigData = handler != null ? handler.Parse(deviceConfig.ConfigData) : deviceConfig.ConfigData;
                        }
                        break;

                    case DeviceType.OutputZoneExtender:
                    case DeviceType.MechSounder:
                    case DeviceType.TTR:
                    case DeviceType.LocalChime:
                    case DeviceType.LocalVR:
                        // A stored text of null deserialises to null, and the handler result is
                        // then not assigned.
                        if (deviceConfig != null && !string.IsNullOrEmpty(deviceConfig.ConfigData))
                        {
                            // The result is used only as a format check. Malformed
                            // text throws and becomes InvalidFormatData below.
                            var solutionOptions = JsonSerializer.Deserialize<object>(deviceConfig.ConfigData);
                            if (solutionOptions != null)
                            {
                                output.Device.ConfigData = handler?.Parse(deviceConfig.ConfigData);
                            }
                        }
                        break;

                    case DeviceType.Panel:
                    case DeviceType.EmbeddedGateway:
                        if (deviceConfig != null && !string.IsNullOrEmpty(deviceConfig.ConfigData))
                        {
                            output.Device.ConfigData = handler != null ? handler.Parse(deviceConfig.ConfigData) : deviceConfig.ConfigData;
                            // Decryption runs after parsing because it chooses the reader list by
                            // the parsed object's type.
                            DecryptReaderOptionsSecrets(output);
                        }
                        break;

                    case DeviceType.DGP:
                        if (deviceConfig != null && !string.IsNullOrEmpty(deviceConfig.ConfigData))
                        {
                            output.Device.ConfigData = handler != null ? handler.Parse(deviceConfig.ConfigData) : deviceConfig.ConfigData;
                            DecryptReaderOptionsSecrets(output);
                        }
                        break;

                    case DeviceType.AlarmGroup:
                    case DeviceType.LocalDriver:
                    case DeviceType.MainAlarmGroup:
                        if (deviceConfig != null && !string.IsNullOrEmpty(deviceConfig.ConfigData))
                        {
                            //AlarmGroup
                            output.ConfigData = handler?.Parse(deviceConfig.ConfigData);

                        }
                        break;

                    case DeviceType.ChannelEvent:
                        if (deviceConfig != null && !string.IsNullOrEmpty(deviceConfig.ConfigData))
                        {
                            //ChannelEvents
                            output.ConfigData = handler?.Parse(deviceConfig.ConfigData);

                            //BC-3285
                            output.Device.Address = null;
                        }
                        break;

                    case DeviceType.PremisesSystem:
                        // Missing or empty text gives null, a handler gives the parsed value, and
                        // otherwise the raw text is used.
                        output.ConfigData = string.IsNullOrEmpty(deviceConfig?.ConfigData) ? null : handler != null ? handler.Parse(deviceConfig.ConfigData) : deviceConfig.ConfigData;
                        break;

                    case DeviceType.PanelConfiguration:
                        if (deviceConfig != null && !string.IsNullOrEmpty(deviceConfig.ConfigData))
                        {
                            output.Device.ConfigData = handler != null ? handler.Parse(deviceConfig.ConfigData) : deviceConfig.ConfigData;
                        }
                        break;

                    case DeviceType.InliteNAX:
                    case DeviceType.Redundant_Server:
                        if (deviceConfig != null && !string.IsNullOrEmpty(deviceConfig.ConfigData))
                        {
                            //InliteNAX
                            output.ConfigData = handler?.Parse(deviceConfig.ConfigData);
                        }
                        break;

                    case DeviceType.CommsPath:
                        if (deviceConfig != null && !string.IsNullOrEmpty(deviceConfig.ConfigData))
                        {
                            DecryptCommsPathSecrets(deviceConfig, output, handler);
                        }
                        break;

                    case DeviceType.CommsHardware:
                        if (deviceConfig != null && !string.IsNullOrEmpty(deviceConfig.ConfigData))
                        {
                            DecryptCommsHardwareSecrets(deviceConfig, output, handler);
                        }
                        break;
                    case DeviceType.ACSReader:
                        if (deviceConfig != null && !string.IsNullOrEmpty(deviceConfig.ConfigData))
                        {
                            //Reader HW Set - LED/Buzzer output relay address, configured in ReaderOnboard yi data
                            output.Device.ConfigData = handler?.Parse(deviceConfig.ConfigData);
                        }
                        break;

                    case DeviceType.ACSReaderDoor:
                        if (deviceConfig != null && !string.IsNullOrEmpty(deviceConfig.ConfigData))
                        {
                            //Reader Door(R) Options - Door/Reader address, configured in ReaderOnboard zi, adi data, do linkages in data of the device
                            output.Device.ConfigData = handler?.Parse(deviceConfig.ConfigData);
                        }
                        break;

                    case DeviceType.UltraSyncControl:
                        if (deviceConfig != null && !string.IsNullOrEmpty(deviceConfig.ConfigData))
                        {
                            output.Device.ConfigData = handler?.Parse(deviceConfig.ConfigData);
                            DecryptUltraSyncOptionsSecrets(ref output);

                        }
                        break;

                    case DeviceType.DeviceLink:
                        if (deviceConfig != null && !string.IsNullOrEmpty(deviceConfig.ConfigData))
                        {
                            output.Device.ConfigData = handler?.Parse(deviceConfig.ConfigData);
                        }
                        break;

                    case DeviceType.Installer:
                        if (deviceConfig != null && !string.IsNullOrEmpty(deviceConfig.ConfigData))
                        {
                            // As with ChannelEvent, the address is cleared only when config text
                            // exists.
                            output.Device.Address = null;

                            output.Device.ConfigData = handler?.Parse(deviceConfig.ConfigData);
                        }
                        break;
                }


                //capture all the usage
                output.UsageInfos = await GetUsageInfos(umsDevice);
                // Usage, general tab and solution config are gathered for every type after the
                // switch, with the same device and config row.
                output.General = await GetGeneralTabsInfo(umsDevice, deviceConfig);
                output.SolutionConfig = await GetSolutionConfigInfo(umsDevice, deviceConfig); //for feature management

            }
            catch (JsonException jex)
            {
                // A JSON error from any parse or decrypt step above becomes an InvalidFormatData
                // user error.
                throw new UserFriendlyException((int)ExceptionType.InvalidFormatData, jex.Message);
            }

            return output;
        }

        /// <summary>
        /// A caller's sort string is used as given. Null or empty falls back to type, then parent,
        /// then address, ascending, as a Dynamic LINQ order string.
        /// </summary>
        private static string BuildDeviceSorting(string inputSorting)
        {
            if (!string.IsNullOrEmpty(inputSorting))
            {
                return inputSorting;
            }

            return "Type asc, ParentId asc, Address asc";
        }

        /// <summary>
        /// When all ID's are after the passed ID, return the passed ID
        /// </summary>
        public virtual async Task<int> GetNextDeviceForEdit(int currentId, GetWmsDevicesInput input)
        {
            // Loads the whole sorted result into memory, skips to currentId, and takes the row
            // after it. Example: with the sorted ids 7, 3, 9, current 3 gives 9. Current 9 finds
            // nothing and returns 9. An id not in the list also returns itself.
            var q = await GetDevicesQuery(input, false, true);
            var sorting = BuildDeviceSorting(input.Sorting);
            var found = q.OrderBy(sorting).AsEnumerable().SkipWhile(e => e.Id != currentId).Skip(1).FirstOrDefault();

            return found?.Id ?? currentId;
        }

        /// <summary>
        /// When all ID's are before the passed ID, return the passed ID
        /// </summary>
        public virtual async Task<int> GetPreviousDeviceForEdit(int currentId, GetWmsDevicesInput input)
        {
            var q = await GetDevicesQuery(input, false, true);
            var sorting = BuildDeviceSorting(input.Sorting);
            // Same walk over the reversed list. With sorted ids 7, 3, 9, current 3 gives 7, and
            // current 7 returns 7.
            var found = q.OrderBy(sorting).AsEnumerable().Reverse().SkipWhile(e => e.Id != currentId).Skip(1).FirstOrDefault();

            return found?.Id ?? currentId;
        }

        /// <summary>
        /// Returns 0 for both ids when the filtered query has no rows. Otherwise it returns the ids
        /// at both ends of the sorted order, with excludeControllers passed to the query builder.
        /// </summary>
        public virtual async Task<FirstLastDto> GetFirstAndLastIds(bool excludeControllers, GetWmsDevicesInput input)
        {
            var q = await GetDevicesQuery(input, false, excludeControllers);
            var sorting = BuildDeviceSorting(input.Sorting);
            var filteredDevices = q.OrderBy(sorting);

            int firstId = 0, lastId = 0;
            if (await filteredDevices.AnyAsync())
            {
                // Each AsEnumerable call runs the sorted query again, so it is executed once for
                // the first id and once for the last.
                firstId = filteredDevices.AsEnumerable().FirstOrDefault().Id;
                lastId = filteredDevices.AsEnumerable().LastOrDefault().Id;
            }

            return new FirstLastDto()
            {
                FirstId = firstId,
                LastId = lastId
            };
        }

        /// <summary>
        /// Looks for the device's config row with the UltraSyncControl sub type. Example: Options
        /// 5, binary 101, gives true, and Options 4 gives false. A missing row, empty text or no
        /// interface settings gives false.
        /// </summary>
        private async Task<bool> IsUltraSyncEnabled(int id)
        {
            var config = await _deviceConfigRepository.FirstOrDefaultAsync(x => x.DeviceId == id && x.SubType == (int)DeviceType.UltraSyncControl);
            if (config != null && !string.IsNullOrEmpty(config.ConfigData))
            {
                var data = JsonSerializer.Deserialize<UltraSyncOptionsData>(config.ConfigData);
                //Options[bit0]- Enable Interface in SAI
                if (data.InterfaceSettingsData != null)
                    return (data.InterfaceSettingsData.Options & 0x1) != 0;
            }
            return false;
        }
        /// <summary>
        /// A positive Id means edit and anything else means create. A null Id compares as not
        /// greater than 0, so it creates. SoftTimezone is turned into TimezoneHolidayMaster before
        /// the timezone update. Afterwards input.Id must have a value, which Create's general
        /// branch fills in. The returned DeviceUid is whatever _configUid holds at that point.
        /// </summary>
        private async Task<DeviceResultDto> InternalCreateOrEdit(CreateOrEditDeviceDto input)
        {
            if (input.Id > 0)
            {
                if (input.Type == DeviceType.TimezoneHolidayMaster || input.Type == DeviceType.TimezoneReader || input.Type == DeviceType.SoftTimezone)
                {
                    if (input.Type == DeviceType.SoftTimezone)
                    {
                        input.Type = DeviceType.TimezoneHolidayMaster;
                    }

                    await UpdateTimezoneRecord(input);
                }
                else if (input.Type == DeviceType.TimezoneHoliday)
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
                // Create always starts with _commsOptions set to 1.
                _commsOptions = 1;
                await Create(input);
            }

            // Saved for Current_Completed, which reads it after the unit of work commits.
            _savedDeviceId = input.Id.Value;
            return new DeviceResultDto
            {
                Id = input.Id.Value,
                DeviceUid = this._configUid,
            };
        }

        /// <summary>
        /// Needs an ambient unit of work, since the handler is attached to Current. Each call adds
        /// another subscription, and the handler only runs once the save commits.
        /// </summary>
        public async Task<DeviceResultDto> CreateOrEdit(CreateOrEditDeviceDto input)
        {
            _unitOfWorkManager.Current.Completed += Current_Completed;

            return await InternalCreateOrEdit(input);
        }

        /// <summary>
        /// Chooses a create path by type, and SoftTimezone is turned into TimezoneHolidayMaster
        /// first. In the general branch the device is prepared, inserted to obtain its id, linked
        /// to regions, and given its config row. The id is written back to input.Id, so
        /// InternalCreateOrEdit can return it.
        /// </summary>
        protected override async Task<int> Create(CreateOrEditDeviceDto input)
        {
            //First verify whether the device is entered correctly.
            if (input.Type == DeviceType.NAC || input.Type == DeviceType.OutputExtender || input.Type == DeviceType.InputExtender)
            {
                await CreateNonParentDevice(input);
            }
            else if (input.Type == DeviceType.TimezoneHolidayMaster || input.Type == DeviceType.TimezoneReader || input.Type == DeviceType.SoftTimezone)
            {
                if (input.Type == DeviceType.SoftTimezone)
                    input.Type = DeviceType.TimezoneHolidayMaster;

                await CreateTimezoneRecord(input);
            }
            else if (input.Type == DeviceType.TimezoneHoliday)
            {
                await CreateTimezoneHolidayRecord(input);
            }
            else
            {
                var umsDevice = await PrepareDeviceForStoring(input);

                // Set before commit so the completion handler can see it. Auto-created devices
                // skip the panel push, and a null flag counts as false.
                _skipSendToPanel = input.AutoCreated ?? false;

                var insertedId = await _deviceRepository.InsertAndGetIdAsync(umsDevice);
                input.Id = insertedId;

                await AssignRegionToDevice(umsDevice, insertedId);

                await AddDeviceConfigData(umsDevice, input.ConfigData);
            }

            return input.Id.Value;
        }

        /// <summary>
        /// Does nothing when the device has no region. An internal region that is not read-only
        /// holds a JSON list of region ids in its Name, and the device is mapped to each of them.
        /// Example: Name "[4,9]" writes RegionMap rows for regions 4 and 9. A missing, external or
        /// read-only region maps only RegionId itself.
        /// </summary>
        private async Task AssignRegionToDevice(Device umsDevice, int insertedId)
        {
            if (umsDevice.RegionId != null)
            {
                var region = await _regionRepository.FirstOrDefaultAsync(x => x.Id == umsDevice.RegionId);
                var regionIdLinks = new List<int>();

                if (region != null && region.Internal && (region.ReadOnly == null || region.ReadOnly == false))
                {
                    try
                    {
                        regionIdLinks = JsonSerializer.Deserialize<List<int>>(region.Name);
                    }
                    catch (JsonException jex)
                    {
                        // A Name that is not a JSON integer list fails the create as
                        // InvalidFormatData.
                        throw new UserFriendlyException((int)ExceptionType.InvalidFormatData, jex.Message);
                    }
                }
                else
                {
                    regionIdLinks.Add(umsDevice.RegionId.Value);
                }

                foreach (var regionId in regionIdLinks)
                {
                    await _regionMapRepository.InsertOrUpdateAsync(new RegionMap()
                    {
                        CreatorUserId = AbpSession.UserId,
                        RegionId = regionId,
                        MapType = RegionMapType.Device,
                        PrimaryId = insertedId
                    });
                }
            }
        }
    }
}
