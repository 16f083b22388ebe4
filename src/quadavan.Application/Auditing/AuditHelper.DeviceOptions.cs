using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.Services;
using quadavan.ServiceCore.Shared;

namespace quadavan.Auditing
{
    /// <summary>
    /// The audit of the device option records that the app services hand over as a whole: alarm
    /// group flags, DGP options, the onboard reader buses (reader options and OSDP LED features),
    /// the soft timezone record, and the name look-ups and value names the option helpers use.
    /// </summary>
    public partial class AuditHelper
    {
        /// <summary>
        /// Starts the record of a soft timezone (STZ) edit: the timezone is shared by controllers,
        /// so the record is named after the controller the form edits (input.ParentId) and carries
        /// the uid of the record number there (input.Address).
        /// </summary>
        public async Task InitStzAsync(CreateOrEditDeviceDto input, Device umsDevice, int operatorId,
            IRepository<Device> deviceRepository, DbActionType dbActionType = DbActionType.Modified)
        {
            if (input == null || umsDevice == null)
            {
                return;
            }

            _input = input;
            _device = umsDevice;
            _operatorId = operatorId;
            _deviceRepository = deviceRepository;

            var controllerId = input.ParentId ?? 0;
            var deviceName = umsDevice.Name ?? input.Name ?? "";
            var controllerName = await GetControllerName(controllerId);
            if (!string.IsNullOrEmpty(controllerName))
            {
                deviceName = controllerName + " " + deviceName;
            }

            CreateUmsAuditInfo(umsDevice, umsDevice.Type, deviceName, dbActionType);
            if (controllerId > 0 && input.Address.HasValue)
            {
                _umsAuditInfo.EventUid = UidHelper.BuildDeviceUid(umsDevice.Type, controllerId, input.Address.Value);
            }
            _umsAuditInfo.ControllerId = controllerId;
        }

        /// <summary>
        /// Logs an alarm group's flags bit by bit (AlarmGroupOption texts; bits 16-23 are the user
        /// categories, which UserCategories repeats) and its menus as the numbers of the menus
        /// given. Must run before deviceConfig.ConfigData is replaced.
        /// </summary>
        public void HandleAllAlarmGroupFlags(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            if (umsDevice == null || deviceConfig == null || input?.ConfigData == null || string.IsNullOrEmpty(deviceConfig.ConfigData))
            {
                return;
            }

            var options = new Dictionary<byte, string>();
            for (byte bit = 0; bit < 24; bit++)
            {
                options.Add(bit, _localizationSource.GetString($"AlarmGroupOption{bit}"));
            }
            HandleFlagsEnums(new FlagsEnumsDto
            {
                UmsDevice = umsDevice,
                DeviceConfig = deviceConfig,
                Input = input,
                FieldName = nameof(AlarmGroupData.AlarmGroupFlags),
                FlagsEnums = options,
                FieldType = FieldType.FLAGS
            });
            AddExcludeProp(nameof(AlarmGroupData.UserCategories));

            var oldMenus = ReadTopLevelValue(deviceConfig.ConfigData, nameof(AlarmGroupData.Menus));
            var newMenus = ReadTopLevelValue(input.ConfigData.ToString(), nameof(AlarmGroupData.Menus));
            if (oldMenus.HasValue && newMenus.HasValue && oldMenus != newMenus)
            {
                var menus = new Dictionary<byte, string>();
                for (byte bit = 0; bit < 24; bit++)
                {
                    menus.Add(bit, "");
                }
                AddFlagsChangesLogCompact(menus, (int)oldMenus.Value, (int)newMenus.Value, nameof(AlarmGroupData.Menus));
                AddExcludeProp(nameof(AlarmGroupData.Menus));
            }
        }

        /// <summary>
        /// Logs a DGP's options by name (EOL resistor, siren modes, input expander types) and its
        /// reader buses (reader options and OSDP LED features). Must run before
        /// deviceConfig.ConfigData is replaced.
        /// </summary>
        public void HandleDgpOptionsEnumsAndFlags(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            if (umsDevice == null || deviceConfig == null || input?.ConfigData == null || string.IsNullOrEmpty(deviceConfig.ConfigData))
            {
                return;
            }

            var eolResistors = new Dictionary<byte, string>();
            for (byte key = 0; key <= 10; key++)
            {
                eolResistors.Add(key, HandleEolResistorEnum(key));
            }
            var sirenModes = new Dictionary<byte, string>
            {
                { 0, HandleSirenModeEnum(0) },
                { 1, HandleSirenModeEnum(1) }
            };
            var inputExpanderTypes = new Dictionary<byte, string>
            {
                { 0, _localizationSource.GetString("InputExpander1") },
                { 1, _localizationSource.GetString("InputExpander2") },
                { 2, _localizationSource.GetString("InputExpander3") }
            };

            var parentKey = nameof(DgpOptionsGroupedData.DgpOptions);
            HandleFlagsEnums(DgpOptionsDto(input, umsDevice, deviceConfig, nameof(DgpOptionsData.EolResistor), eolResistors, FieldType.ENUMS), parentKey);
            HandleFlagsEnums(DgpOptionsDto(input, umsDevice, deviceConfig, nameof(DgpOptionsData.SirenMode), sirenModes, FieldType.ENUMS), parentKey);
            HandleFlagsEnums(DgpOptionsDto(input, umsDevice, deviceConfig, nameof(DgpOptionsData.InternalSirenMode), sirenModes, FieldType.ENUMS), parentKey);
            HandleFlagsEnums(DgpOptionsDto(input, umsDevice, deviceConfig, nameof(DgpOptionsData.InputExpTypes), inputExpanderTypes, FieldType.FLAGS), parentKey);

            HandleReaderBuses(deviceConfig.ConfigData, input.ConfigData.ToString());
        }

        /// <summary>
        /// Logs the controller's onboard reader buses: reader options (protocol, baud rate,
        /// encryption key) and OSDP LED features, per bus. Must run before configObj.ConfigData
        /// is replaced.
        /// </summary>
        public void HandleOnboardOptionsEnums(CreateOrEditControllerConfigDto input, Device umsDevice, DeviceConfig configObj)
        {
            if (umsDevice == null || configObj == null || input?.ConfigData == null || string.IsNullOrEmpty(configObj.ConfigData))
            {
                return;
            }

            HandleReaderBuses(configObj.ConfigData, input.ConfigData.ToString());
        }

        private static FlagsEnumsDto DgpOptionsDto(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig,
            string fieldName, Dictionary<byte, string> flagsEnums, FieldType fieldType)
        {
            return new FlagsEnumsDto
            {
                UmsDevice = umsDevice,
                DeviceConfig = deviceConfig,
                Input = input,
                FieldName = fieldName,
                FlagsEnums = flagsEnums,
                FieldType = fieldType
            };
        }

        /// <summary>
        /// Hands the ReaderOptions and OsdpLedFeatures lists of the stored and the submitted
        /// configuration to their helpers (which log into this record) and leaves them out of the
        /// generic diff. A list missing on one side counts as empty.
        /// </summary>
        private void HandleReaderBuses(string existing, string modified)
        {
            if (_umsAuditInfo == null || _localizationManager == null)
            {
                return;
            }

            var act = Capitalize(JObject.Parse(existing));
            var xpt = Capitalize(JObject.Parse(modified));

            var readerOptionsName = nameof(PanelOnboardData.ReaderOptions);
            if (TryGetChangedArrays(act, xpt, readerOptionsName, out var oldReaders, out var newReaders))
            {
                var readerOptionsHelper = new ReaderOptionsAuditHelper(_localizationManager);
                readerOptionsHelper.SetUmsAuditInfo(_umsAuditInfo);
                readerOptionsHelper.CompareArrays(readerOptionsName, oldReaders, newReaders, new List<System.Tuple<string, string>>(), new List<System.Tuple<string, string>>());
                AddExcludeProp(readerOptionsName);
            }

            var ledFeaturesName = nameof(PanelOnboardData.OsdpLedFeatures);
            if (TryGetChangedArrays(act, xpt, ledFeaturesName, out var oldLeds, out var newLeds))
            {
                var ledFeaturesHelper = new OsdpLedFeaturesAuditHelper(_localizationManager);
                ledFeaturesHelper.SetUmsAuditInfo(_umsAuditInfo);
                ledFeaturesHelper.CompareArrays(ledFeaturesName, oldLeds, newLeds, new List<System.Tuple<string, string>>(), new List<System.Tuple<string, string>>());
                AddExcludeProp(ledFeaturesName);
            }
        }

        private static bool TryGetChangedArrays(JObject act, JObject xpt, string name, out JArray oldArr, out JArray newArr)
        {
            oldArr = act[name] as JArray ?? new JArray();
            newArr = xpt[name] as JArray ?? new JArray();
            if (act[name] == null && xpt[name] == null)
            {
                return false;
            }
            return !JToken.DeepEquals(oldArr, newArr);
        }

        private static long? ReadTopLevelValue(string json, string name)
        {
            var token = Capitalize(JObject.Parse(json))[name];
            return token != null && token.Type == JTokenType.Integer ? token.Value<long>() : null;
        }

        /// <summary>
        /// The name of the device with this uid, or null when there is none; read through the
        /// repository given to InitAsync, else through the device repository.
        /// </summary>
        protected string GetDeviceName(string deviceUid)
        {
            var repository = _deviceRepository ?? IocManager.Instance.Resolve<IRepository<Device>>();
            return repository.GetAll().Where(d => d.DeviceUid == deviceUid).Select(d => d.Name).FirstOrDefault();
        }

        /// <summary>
        /// The name of alarm control level number level of the DGP areaId of a NAC controller
        /// (the NAC's alarm control level sub device), or null when none matches.
        /// </summary>
        protected async Task<string> GetAlarmControlLevelName(int controllerId, int areaId, int level)
        {
            var levelUid = UidHelper.BuildDeviceUid(DeviceType.NacAlarmControlLevel, controllerId, areaId, level);

            // A fresh context is created per call and disposed on return.
            using var db = quadavanServiceDbContext.CreateDbContext();
            return await db.Devices
                .Where(d => d.DeviceUid == levelUid)
                .Select(d => d.Name)
                .FirstOrDefaultAsync();
        }

        /// <summary>
        /// Reader bus protocols (the low three bits of ProtocolId); the names are protocol names and
        /// are not localized.
        /// </summary>
        protected Dictionary<byte, string> GetBusProtocolEnums()
        {
            return new Dictionary<byte, string>
            {
                { 0, "Tecom" },
                { 1, "OSDP" },
                { 2, "Aperio" },
                { 3, "Sallis" },
            };
        }

        /// <summary>
        /// Reader bus baud rate codes, each shown as its rate.
        /// </summary>
        protected Dictionary<byte, string> GetBusBaudRateEnums()
        {
            return new Dictionary<byte, string>
            {
                { 0, "4800" },
                { 1, "9600" },
                { 2, "19200" },
                { 3, "38400" },
                { 4, "57600" },
                { 5, "115200" }
            };
        }

        /// <summary>
        /// OSDP LED colour codes (bits 3-5 of the LED byte), named as the OSDP colours.
        /// </summary>
        protected Dictionary<int, string> GetLedColourEnums()
        {
            return new Dictionary<int, string>
            {
                { 0, "Black" },
                { 1, "Red" },
                { 2, "Green" },
                { 3, "Amber" },
                { 4, "Blue" },
                { 5, "Magenta" },
                { 6, "Cyan" },
                { 7, "White" }
            };
        }

        /// <summary>
        /// LED model codes (bits 6-7 of the LED byte) that have a LedModel text; others show as
        /// numbers.
        /// </summary>
        protected Dictionary<int, string> GetLedModelEnums()
        {
            return GetNumberedTexts("LedModel", 4);
        }

        /// <summary>
        /// LED function codes (the byte after the LED byte) that have a LedFunction text; others
        /// show as numbers.
        /// </summary>
        protected Dictionary<int, string> GetLedFunctionEnums()
        {
            return GetNumberedTexts("LedFunction", 256);
        }

        private Dictionary<int, string> GetNumberedTexts(string prefix, int count)
        {
            var texts = new Dictionary<int, string>();
            for (var value = 0; value < count; value++)
            {
                var text = _localizationSource?.GetStringOrNull($"{prefix}{value}");
                if (text != null)
                {
                    texts.Add(value, text);
                }
            }
            return texts;
        }
    }
}
