/*
 * Reads the service's static JSON resources once, in the constructor, and caches them in lists and
 * concurrent dictionaries keyed by device type, control command, report type, card technology and
 * panel model. The public getters then serve lookups from those caches. Per-device command lists
 * also feed a reverse map from command to device types. Model support limits must load before
 * device ranges are asked for, because GetDeviceRangeSupport builds each range list on first
 * request from those limits and then caches it per panel model and device type. The two settings
 * getters are different: they read the settings files from disk on every call and cache nothing.
 */
using Abp.Dependency;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Shared;

namespace quadavan
{
    /// <summary>
    /// Implements ISingletonDependency, which the ABP framework uses to register the class as a
    /// singleton, so the constructor's loading runs once and every caller shares these caches.
    /// </summary>
    public class ServiceResourceManager : IServiceResourceManager, ISingletonDependency
    {
        /// <summary>
        /// Holds one entry per distinct permission string across all loaded device types.
        /// GetAllSupportCommands returns this same list instance.
        /// </summary>
        private IList<SupportCommandInfo> _allSupportCommands;
        /// <summary>
        /// Maps each loaded device type to its own command list. A type gets an entry only when its
        /// category JSON has a command list.
        /// </summary>
        private ConcurrentDictionary<DeviceType, IList<SupportCommandInfo>> _cachedCommandInfo = new ConcurrentDictionary<DeviceType, IList<SupportCommandInfo>>();
        /// <summary>
        /// Reverse of _cachedCommandInfo. It maps a command to the sorted set of device types that
        /// support it, filled while commands are loaded.
        /// </summary>
        private ConcurrentDictionary<ControlCommand, SortedSet<DeviceType>> _cachedCommandInfoReversed = new ConcurrentDictionary<ControlCommand, SortedSet<DeviceType>>();
        private ConcurrentDictionary<ReportType, ReportTemplateInfo> _cachedReportInfo = new ConcurrentDictionary<ReportType, ReportTemplateInfo>();
        private ConcurrentDictionary<CardTechnology, SupportFormat> _cachedCardFormatInfo = new ConcurrentDictionary<CardTechnology, SupportFormat>();

        private string _quadavanVersion;
        private ConcurrentDictionary<DeviceType, IList<StatusFiltersInfo>> _cachedStatusFiltersInfo = new ConcurrentDictionary<DeviceType, IList<StatusFiltersInfo>>();
        /// <summary>
        /// Filled lazily by GetDeviceRangeSupport, first per panel model and then per device type,
        /// so each range list is built at most once per pair in the usual case.
        /// </summary>
        private ConcurrentDictionary<PanelModel, ConcurrentDictionary<DeviceType, IList<DeviceRange>>> _cachedDeviceRangeInfo = new ConcurrentDictionary<PanelModel, ConcurrentDictionary<DeviceType, IList<DeviceRange>>>();
        private ConcurrentDictionary<PanelModel, ModelSupportLimitsDto> _cachedModelSupportLimitsInfo = new ConcurrentDictionary<PanelModel, ModelSupportLimitsDto>();
        private IList<SupportTimeZoneInfo>? _allSupportTimeZones;

        /// <summary>
        /// The commands load first, while the reverse command map is still empty. Each loader runs
        /// in turn, so an exception thrown by any loader stops construction.
        /// </summary>
        public ServiceResourceManager()
        {
            LoadComputerCategoryResource();
            LoadReportTemplateResource();
            LoadModelSupportLimitsResource();
            LoadCardFormatResource();
            LoadQuadaVanVersion();
            LoadSupportTimezones();
        }

        private void LoadSupportTimezones()
        {
            // The resource holds a JSON array. It is read without custom options, so property
            // names must match SupportTimeZoneInfo exactly, since System.Text.Json matches
            // case-sensitively by default.
            string supportTimeZonesJson = ResourceAccessor.Instance.GetString("SupportTimeZones");
            _allSupportTimeZones = JsonSerializer.Deserialize<IList<SupportTimeZoneInfo>>(supportTimeZonesJson);
        }

        /// <summary>
        /// Load commands and event data from system resources
        /// </summary>
        private void LoadComputerCategoryResource()
        {
            var options = new JsonSerializerOptions();
            // Adds a converter so enum fields in the category JSON can be written as names instead
            // of numbers.
            options.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter(JsonNamingPolicy.CamelCase));

            _allSupportCommands = new List<SupportCommandInfo>();
            // These three types are loaded even though the cutoff check below would otherwise drop
            // them.
            List<DeviceType> extraCCats = new List<DeviceType> { DeviceType.RJ45_TwistedPair_Bridge, DeviceType.MODBUS, DeviceType.RESTfulAPI };

            //---------------------------
            // Load Commands
            //----------------------------
            foreach (DeviceType deviceType in Enum.GetValues(typeof(DeviceType)).Cast<DeviceType>())
            {
                // Relies on the enum's numeric order. Every type valued above NotifyMobileProgress
                // is skipped unless it is in the extra list.
                if (deviceType > DeviceType.NotifyMobileProgress && !extraCCats.Contains(deviceType)) continue;

                // Load commands of device and category
                var resourceRoot = deviceType.DeclaredName();
                // The resource name is whatever DeclaredName returns for the device type. A null
                // result means no category resource, and the type is skipped with no cache
                // entries.
                var str = ResourceAccessor.Instance.GetString(resourceRoot);
                if (str == null) continue;

                var computerCategory = JsonSerializer.Deserialize<ComputerCategoryJson>(str, options);
                // This is the category-wide permission prefix, used for every command that has no
                // OverridePermission of its own.
                var permission = computerCategory.Permission;
                var returnCommandList = new List<SupportCommandInfo>();
                if (computerCategory.CommandList != null)
                {
                    foreach (var cmd in computerCategory.CommandList)
                    {
                        // These two commands are dropped for every device type, so they never show
                        // up in any command list or in the reverse map.
                        if (cmd.ControlCommand == ControlCommand.EnableEConnectService || cmd.ControlCommand == ControlCommand.DisableEConnectService)
                        {
                            continue;
                        }
                        // Backup and restore are dropped only for HOST. Another device type that
                        // lists them still keeps them.
                        if (deviceType == DeviceType.HOST && (cmd.ControlCommand == ControlCommand.BackupHost || cmd.ControlCommand == ControlCommand.RestoreHost))
                        {
                            continue;
                        }

                        // The command's own override replaces the category prefix. For example,
                        // prefix "X" and a command whose declared name is "Y" give the permission
                        // "X.Y".
                        string overridePermission = cmd.OverridePermission != null ? cmd.OverridePermission : permission;
                        SupportCommandInfo commandInfo = new SupportCommandInfo { CommandText = cmd.ControlCommand.DeclaredName(), Permission = overridePermission + "." + cmd.ControlCommand.DeclaredName(), ControlCommand = cmd.ControlCommand };

                        if (cmd.ExtraParameters != null)
                        {
                            commandInfo.ExtraParameters = new List<ActionParameter>();
                            foreach (var parameter in cmd.ExtraParameters)
                            {
                                // The deserialized parameter objects are changed in place and then
                                // shared by reference with the command info.
                                parameter.ResourceText = parameter.ActionParameterType.DeclaredName();
                                // A missing or zero MaxInputLength defaults to 256, while any
                                // other value is kept as given.
                                if (parameter.MaxInputLength == 0)
                                {
                                    parameter.MaxInputLength = 256;
                                }
                                commandInfo.ExtraParameters.Add(parameter);
                            }
                        }
                        // Deduplicates by full permission string with a linear scan. A command
                        // that two device types share under the same permission appears once here,
                        // but it stays in each type's own list.
                        if (_allSupportCommands.FirstOrDefault(x => x.Permission == commandInfo.Permission) == null)
                        {
                            _allSupportCommands.Add(commandInfo);
                        }
                        returnCommandList.Add(commandInfo);

                        // Update command reverse list
                        if (_cachedCommandInfoReversed.ContainsKey(commandInfo.ControlCommand) == false)
                        {
                            _cachedCommandInfoReversed.TryAdd(commandInfo.ControlCommand, new SortedSet<DeviceType>());
                        }
                        _cachedCommandInfoReversed[commandInfo.ControlCommand].Add(deviceType);
                    }

                    // Set only inside the null-check on CommandList, so a category with no command
                    // list gets no entry, and GetCommandList returns null for it.
                    _cachedCommandInfo[deviceType] = returnCommandList;

                    // Load events of device and category
                    if (computerCategory.EventList != null)
                    {
                        // EventList is read only inside the CommandList block. A category that
                        // lists events but no commands therefore gets no status filters.
                        IList<StatusFiltersInfo> statusFilters;
                        // Reuses any list already stored for the type, so new filters are appended
                        // to it rather than replacing it.
                        if (_cachedStatusFiltersInfo.ContainsKey(deviceType) == false)
                        {
                            statusFilters = new List<StatusFiltersInfo>();
                        }
                        else
                        {
                            statusFilters = _cachedStatusFiltersInfo[deviceType];
                        }

                        foreach (var item in computerCategory.EventList)
                        {
                            // Only events flagged as status filters are kept. For example, event
                            // code 12 gives a filter whose ResourceText is "E12".
                            if (item.StatusFilter)
                            {
                                statusFilters.Add(new StatusFiltersInfo { StatusFilter = item.EventCode, ResourceText = $"E{item.EventCode}" });
                            }
                        }
                        _cachedStatusFiltersInfo[deviceType] = statusFilters;
                    }
                }
            }
        }

        /// <summary>
        /// Load model support limits from system resources
        /// </summary>
        private void LoadModelSupportLimitsResource()
        {
            string supportLimitsJson = ResourceAccessor.Instance.GetString("ModelSupportLimits");
            var options = new JsonSerializerOptions();
            options.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter(JsonNamingPolicy.CamelCase));
            // Uses the same enum-name converter as the category loader, so PanelModel can be given
            // by name. Property names must match _ModelSupportLimitsDto exactly.
            var modelSupportLimits = JsonSerializer.Deserialize<_ModelSupportLimitsJson>(supportLimitsJson, options);
            foreach (var item in modelSupportLimits.ModelList)
            {
                ModelSupportLimitsDto model = new ModelSupportLimitsDto();
                model.PanelModel = item.PanelModel;
                // Exactly eleven device types get a maximum here. Every model-dependent case in
                // GetDeviceRangeSupport reads one of these keys, so those lookups find a value
                // whenever the model loaded.
                model.Max = new Dictionary<DeviceType, int>();
                model.Max[DeviceType.Timezone] = item.TimezoneMax;
                model.Max[DeviceType.Holiday] = item.HolidayMax;
                model.Max[DeviceType.Area] = item.AreaMax;
                model.Max[DeviceType.Door] = item.DoorMax;
                model.Max[DeviceType.Floor] = item.FloorMax;
                model.Max[DeviceType.Input] = item.InputMax;
                model.Max[DeviceType.Relay] = item.RelayMax;
                model.Max[DeviceType.AreaGroup] = item.AreaGroupMax;
                model.Max[DeviceType.AlarmGroup] = item.AlarmGroupMax;
                model.Max[DeviceType.DoorGroup] = item.DoorGroupMax;
                model.Max[DeviceType.FloorGroup] = item.FloorGroupMax;
                // Keyed by panel model, so a later entry for the same model replaces an earlier
                // one.
                _cachedModelSupportLimitsInfo[item.PanelModel] = model;
            }
        }

        /// <summary>
        /// Load report template from system resources
        /// </summary>
        private void LoadReportTemplateResource()
        {
            // The resource name comes from nameof, so it is the literal type name
            // "ReportTemplate".
            string templateJson = ResourceAccessor.Instance.GetString(nameof(ReportTemplate));
            var options = new JsonSerializerOptions();
            options.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter(JsonNamingPolicy.CamelCase));
            var reportTemplate = JsonSerializer.Deserialize<ReportTemplateJson>(templateJson, options);

            foreach (var item in reportTemplate.ReportTemplateList)
            {
                var name = item.ReportType.DeclaredName();
                var info = new ReportTemplateInfo
                {
                    ReportType = item.ReportType,
                    ReportName = name,
                    Permission = reportTemplate.PermissionRoot + "." + name,
                };
                if (item.Parameters != null)
                {
                    info.Parameters = new List<ActionParameter>();
                    foreach (var parameter in item.Parameters)
                    {
                        // Unlike command parameters, report parameters get no default
                        // MaxInputLength and keep whatever the JSON gave.
                        parameter.ResourceText = parameter.ActionParameterType.DeclaredName();
                        info.Parameters.Add(parameter);
                    }
                }
                // A second template with the same ReportType replaces the first.
                _cachedReportInfo[item.ReportType] = info;
            }
        }

        private void LoadQuadaVanVersion()
        {
            var str = ResourceAccessor.Instance.GetString("QuadaVanVersion");

            // Deserialized without options. Only the QuadaVanVersion property is kept, and it is
            // returned later by GetQuadavanSystemInfo.
            var json = JsonSerializer.Deserialize<QuadaVanVersionJson>(str);
            _quadavanVersion = json.QuadaVanVersion;
        }

        private void LoadCardFormatResource()
        {
            IEnumerable<SupportFormat> supportFormats = CardFormatHelper.LoadCardFormatResource();
            foreach (var item in supportFormats)
            {
                // Technology is cast to CardTechnology for the key, so two formats with the same
                // technology leave only the last one.
                _cachedCardFormatInfo[(CardTechnology)item.Technology] = item;
            }
        }

        /// <summary>
        /// Get all available commands
        /// </summary>
        /// <returns></returns>
        public IList<SupportCommandInfo> GetAllSupportCommands()
        {
            // Returns the cached list itself, not a copy, so any change a caller makes is seen by
            // every later caller.
            return _allSupportCommands;
        }

        public IList<SupportCommandInfo> GetCommandList(DeviceType deviceType)
        {
            // Returns null rather than an empty list for a type that had no resource, no command
            // list, or was skipped by the loader's cutoff.
            if (_cachedCommandInfo.ContainsKey(deviceType))
            {
                return _cachedCommandInfo[deviceType];
            }
            else
            {
                return null;
            }
        }

        public ISet<DeviceType> GetDeviceTypeList(ControlCommand command)
        {
            // The set returned is the live cached instance, not a copy.
            if (_cachedCommandInfoReversed.ContainsKey(command))
            {
                return _cachedCommandInfoReversed[command];
            }
            else if (command == ControlCommand.RemoteAccessControllerUpdate)
            {
                SortedSet<DeviceType> retValue = new SortedSet<DeviceType>();
                retValue.Add(DeviceType.CommServer);
                _cachedCommandInfoReversed[command] = retValue;
                return retValue;
            }
            else
            {
                // Any other unknown command gives null.
                return null;
            }
        }

        /// <summary>
        /// Returns null for a model absent from the ModelSupportLimits resource.
        /// GetDeviceRangeSupport treats that as "use the fixed fallback maximums".
        /// </summary>
        public ModelSupportLimitsDto? GetModelSupportLimitsInfo(PanelModel panelModel)
        {
            if (_cachedModelSupportLimitsInfo.ContainsKey(panelModel))
            {
                return _cachedModelSupportLimitsInfo[panelModel];
            }
            else
            {
                return null;
            }
        }

        public IList<ReportTemplateInfo> GetAllReportTemplates()
        {
            // Builds a new list from the dictionary values on each call. The order follows the
            // dictionary's enumeration, not the JSON order.
            return _cachedReportInfo.Values.ToList();
        }

        public ReportTemplateInfo? GetReportInfo(ReportType reportType)
        {
            if (_cachedReportInfo.ContainsKey(reportType))
            {
                return _cachedReportInfo[reportType];
            }
            else
            {
                return null;
            }
        }

        public IList<SupportFormat> GetSupportCardFormats()
        {
            // Like GetAllReportTemplates, this returns a fresh list whose order is set by the
            // dictionary.
            return _cachedCardFormatInfo.Values.ToList();
        }

        public SystemInfoDto GetQuadavanSystemInfo()
        {
            // Builds a new DTO on every call. Only the version comes from the resources, and
            // IsCompatible is always true.
            return new SystemInfoDto
            {
                QuadavanVersion = this._quadavanVersion,
                AppShortName = "LordaVo",
                AppDisplayName = "LordaVo",
                IsCompatible = true,
            };
        }

        /// <summary>
        /// Returns null for a type with no entry, which includes every type whose category had no
        /// command list.
        /// </summary>
        public IList<StatusFiltersInfo> GetStatusFilters(DeviceType deviceType)
        {
            if (_cachedStatusFiltersInfo.ContainsKey(deviceType))
            {
                return _cachedStatusFiltersInfo[deviceType];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns a list of inclusive Min-to-Max ranges that valid numbers for the device type
        /// must fall in. Some types have two ranges with a gap between them. The first call for a
        /// model and type builds and caches the list, and later calls return that same instance.
        /// </summary>
        public IList<DeviceRange> GetDeviceRangeSupport(DeviceType deviceType, PanelModel panelModel)
        {
            ConcurrentDictionary<DeviceType, IList<DeviceRange>>? panel = null;

            // Check-then-set is not atomic. Two threads racing on a new model may each store a
            // dictionary, and the one stored last wins.
            if (_cachedDeviceRangeInfo.ContainsKey(panelModel) == false)
            {
                _cachedDeviceRangeInfo[panelModel] = new ConcurrentDictionary<DeviceType, IList<DeviceRange>>();
            }

            panel = _cachedDeviceRangeInfo[panelModel];

            if (panel.ContainsKey(deviceType) == false)
            {
                List<DeviceRange> deviceRanges = new List<DeviceRange>();
                // Null when the panel model is not in the limits resource, and each
                // model-dependent case below then uses its fixed fallback maximum.
                ModelSupportLimitsDto modelInfo = GetModelSupportLimitsInfo(panelModel);
                switch (deviceType)
                {
                    // ### Common ###
                    case DeviceType.ACCESSPaneltype:    // 1~16
                    // Gives two ranges, 1 to 16 and 65 to 80, so numbers 17 to 64 fall outside.
                    case DeviceType.CIASEU:             // 1~16
                        deviceRanges.Add(new DeviceRange { Min = 1, Max = 16 });
                        deviceRanges.Add(new DeviceRange { Min = 65, Max = 80 });
                        break;
                    case DeviceType.QUADRIGA:           // 1~32
                    case DeviceType.VM216:              // 1~32
                    case DeviceType.ACCESS_UC:          // 1~32
                    case DeviceType.ACCESS_UCVAULT:     // 1~32
                        // Gives 1 to 15 and 17 to 32, which leaves out 16.
                        deviceRanges.Add(new DeviceRange { Min = 1, Max = 15 });
                        deviceRanges.Add(new DeviceRange { Min = 17, Max = 32 });
                        break;
                    case DeviceType.Milano_16I_32R:     // 1~28
                    case DeviceType.Milano_48I_16R:     // 1~28
                    case DeviceType.Milano_16I_32R_MX:  // 1~28
                        // Gives 1 to 15 and 17 to 28, which leaves out 16.
                        deviceRanges.Add(new DeviceRange { Min = 1, Max = 15 });
                        deviceRanges.Add(new DeviceRange { Min = 17, Max = 28 });
                        break;
                    case DeviceType.Input:
                        // Takes its upper bound from the model's InputMax. For example, a loaded
                        // model with InputMax 256 gives 1 to 256, and an unknown model gives 1 to
                        // 1008.
                        deviceRanges.Add(new DeviceRange { Min = 1, Max = modelInfo == null ? 1008 : modelInfo.Max[deviceType] });
                        break;
                    case DeviceType.Relay:
                        deviceRanges.Add(new DeviceRange { Min = 1, Max = modelInfo == null ? 512 : modelInfo.Max[deviceType] });
                        break;
                    case DeviceType.Area:
                        deviceRanges.Add(new DeviceRange { Min = 1, Max = modelInfo == null ? 99 : modelInfo.Max[deviceType] });
                        break;
                    case DeviceType.Card_Facility_Code:
                        deviceRanges.Add(new DeviceRange { Min = 1, Max = 99 });    // fixed to 99
                        break;
                    case DeviceType.AreaGroup:
                        deviceRanges.Add(new DeviceRange { Min = 1, Max = modelInfo == null ? 255 : modelInfo.Max[deviceType] });
                        break;
                    case DeviceType.AlarmGroup:
                        // Alarm groups start at 11, not 1, so the range is 11 up to the model's
                        // AlarmGroupMax, or 255 if no model info is loaded.
                        deviceRanges.Add(new DeviceRange { Min = 11, Max = modelInfo == null ? 255 : modelInfo.Max[deviceType] });
                        break;
                    case DeviceType.DoorGroup:
                        deviceRanges.Add(new DeviceRange { Min = 1, Max = modelInfo == null ? 255 : modelInfo.Max[deviceType] });
                        break;
                    case DeviceType.FloorGroup:
                        deviceRanges.Add(new DeviceRange { Min = 1, Max = modelInfo == null ? 128 : modelInfo.Max[deviceType] });
                        break;
                    case DeviceType.InstructionGroup:
                        deviceRanges.Add(new DeviceRange { Min = 1, Max = 255 });
                        break;
                    case DeviceType.Door:
                        deviceRanges.Add(new DeviceRange { Min = 1, Max = modelInfo == null ? 128 : modelInfo.Max[deviceType] });
                        break;
                    case DeviceType.Site:
                        deviceRanges.Add(new DeviceRange { Min = 1, Max = 254 });
                        break;
                    case DeviceType.Floor:
                        // 19.2.1 no limits defined
                        deviceRanges.Add(new DeviceRange { Min = 1, Max = modelInfo == null ? 120 : modelInfo.Max[deviceType] });
                        break;
                    case DeviceType.Controller:
                        deviceRanges.Add(new DeviceRange { Min = 1, Max = 100 });
                        break;
                    case DeviceType.Node:
                        deviceRanges.Add(new DeviceRange { Min = 1, Max = 3 });
                        break;
                    case DeviceType.Host:
                        deviceRanges.Add(new DeviceRange { Min = 1, Max = 10 });
                        break;
                    case DeviceType.Instruction:
                        deviceRanges.Add(new DeviceRange { Min = 1, Max = 32 });
                        break;
                    case DeviceType.RJ45_TwistedPair_Bridge:
                        deviceRanges.Add(new DeviceRange { Min = 1, Max = 16 });
                        break;
                    case DeviceType.MODBUS:
                        deviceRanges.Add(new DeviceRange { Min = 1, Max = 32 });
                        break;
                    case DeviceType.RESTfulAPI:
                        deviceRanges.Add(new DeviceRange { Min = 1, Max = 8 });
                        break;
                    // ### CardholderManagement ###
                    case DeviceType.Cardholder:
                        deviceRanges.Add(new DeviceRange { Min = 1, Max = 48 });
                        break;
                    case DeviceType.CardSiteCode:
                        deviceRanges.Add(new DeviceRange { Min = 1, Max = 48 });
                        break;
                    // ### TableSetting ###
                    case DeviceType.Holiday:
                        deviceRanges.Add(new DeviceRange { Min = 1, Max = modelInfo == null ? 24 : modelInfo.Max[deviceType] });
                        break;
                    case DeviceType.SpecialHoliday:
                        // Special holidays use fixed numbers 25 to 41, with no model limit.
                        deviceRanges.Add(new DeviceRange { Min = 25, Max = 41 });
                        break;
                    case DeviceType.Timezone:
                        // Timezones get a fixed first range of 1 to 24 and a second range from 42
                        // up to the model's TimezoneMax. For example, a TimezoneMax of 80 gives 1
                        // to 24 and 42 to 80, and an unknown model gives 1 to 24 and 42 to 63.
                        deviceRanges.Add(new DeviceRange { Min = 1, Max = 24 });
                        deviceRanges.Add(new DeviceRange { Min = 42, Max = modelInfo == null ? 63 : modelInfo.Max[deviceType] });
                        break;
                    default:
                        // Any type not listed gets the widest range, 1 to 65535.
                        deviceRanges.Add(new DeviceRange { Min = 1, Max = ushort.MaxValue });
                        break;
                }
                panel[deviceType] = deviceRanges;
            }
            return panel[deviceType];
        }

        public IList<SupportTimeZoneInfo> GetSupportTimeZoneInfos()
        {
            // Returns the cached list itself. A caller that changes it changes it for everyone.
            return _allSupportTimeZones;
        }

        public ServiceSettings GetServiceSettings()
        {
            // Both settings files are resolved against the application base directory and read
            // from disk on each call, with no caching.
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string mainPath = Path.Combine(baseDir, "appsettings.json");

            ServiceSettings? result = null;

            if (File.Exists(mainPath))
            {
                var json = File.ReadAllText(mainPath);
                var node = JsonSerializer.Deserialize<JsonAppSettings>(json);
                // Settings from appsettings.json form the base that the local file may override.
                result = node.ServiceSettings;
            }


            // AppSettingsHelper supplies the local file's name.
            string localFileName = AppSettingsHelper.GetAppSettingsFileName();
            string localPath = Path.Combine(baseDir, localFileName);

            if (File.Exists(localPath))
            {
                var localJson = File.ReadAllText(localPath);
                var localRoot = JsonSerializer.Deserialize<JsonAppSettings>(localJson);

                // Merges field by field. Only non-default local values override: a non-null
                // string, a non-zero number or a true flag. A local false or zero never clears a
                // value from the main file. For example, main port 13000 with local port 0 stays
                // 13000, and with local port 14000 becomes 14000.
                if (localRoot?.ServiceSettings != null)
                {
                    if (result == null)
                    {
                        // When the main file is absent, the merge starts from a
                        // default-constructed ServiceSettings, so the fallback values below are
                        // not applied.
                        result = new ServiceSettings();
                    }

                    var localSettings = localRoot.ServiceSettings;

                    if (localSettings.TcpBindingHost != null)
                        result.TcpBindingHost = localSettings.TcpBindingHost;

                    if (localSettings.TcpServerPort != 0)
                        result.TcpServerPort = localSettings.TcpServerPort;

                    if (localSettings.AutoSyncOnFirstEnrolment == true)
                        result.AutoSyncOnFirstEnrolment = true;

                    if (localSettings.MaxUploadTasksAllowed != 0)
                        result.MaxUploadTasksAllowed = localSettings.MaxUploadTasksAllowed;

                    if (localSettings.AllowUnecryptedComms == true)
                        result.AllowUnecryptedComms = true;

                    if (localSettings.DisableRandomiseKey == true)
                        result.DisableRandomiseKey = true;

                    if (localSettings.BatchEventProcessingCount != 0)
                        result.BatchEventProcessingCount = localSettings.BatchEventProcessingCount;

                    if (localSettings.BatchProcessedCount != 0)
                        result.BatchProcessedCount = localSettings.BatchProcessedCount;

                    if (localSettings.EventWorkerCount != 0)
                        result.EventWorkerCount = localSettings.EventWorkerCount;

                    if (localSettings.KeepAliveIntervalInSec != 0)
                        result.KeepAliveIntervalInSec = localSettings.KeepAliveIntervalInSec;

                    if (localSettings.CommServAliveCheckMultiplier != 0)
                        result.CommServAliveCheckMultiplier = localSettings.CommServAliveCheckMultiplier;

                    if (localSettings.LogKeepAliveMessages == true)
                        result.LogKeepAliveMessages = true;

                    if (localSettings.LogServerRegistration == true)
                        result.LogServerRegistration = true;

                    if (localSettings.LogMessageQueueDetails == true)
                        result.LogMessageQueueDetails = true;

                    if (localSettings.LogMessageQueueOperations == true)
                        result.LogMessageQueueOperations = true;

                    if (localSettings.LogRawEventStorage == true)
                        result.LogRawEventStorage = true;

                    if (localSettings.DetailedPacketLogging == true)
                        result.DetailedPacketLogging = true;

                    if (localSettings.LogVideoService == true)
                        result.LogVideoService = true;

                    if (localSettings.LogVideoServicePerformance == true)
                        result.LogVideoServicePerformance = true;

                    if (localSettings.VideoSelfTest == true)
                        result.VideoSelfTest = true;

                    // This is the only override that needs a positive value. The numeric ones
                    // around it accept any non-zero value, negatives included.
                    if (localSettings.LogEventPipelineMetrics > 0)
                        result.LogEventPipelineMetrics = localSettings.LogEventPipelineMetrics;

                    if (localSettings.EventPipelineMetricsAvgWindow != 0)
                        result.EventPipelineMetricsAvgWindow = localSettings.EventPipelineMetricsAvgWindow;
                }
            }

            // The hard-coded defaults apply only when neither file produced any settings.
            if (result != null)
            {
                return result;
            }
            else
            {
                var defResult = new ServiceSettings();
                defResult.TcpServerPort = 13000;
                defResult.AutoSyncOnFirstEnrolment = false;
                defResult.MaxUploadTasksAllowed = 5;
                return defResult;
            }
        }

        /// <summary>
        /// Uses the opposite precedence to GetServiceSettings. The local file's whole VideoSettings
        /// object wins, with no field merge. appsettings.json is read only as a fallback, and null
        /// is returned when neither file has the section.
        /// </summary>
        public VideoSettings? GetVideoSettings()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;

            string localFileName = AppSettingsHelper.GetAppSettingsFileName();
            string localPath = Path.Combine(baseDir, localFileName);

            if (File.Exists(localPath))
            {
                var localJson = File.ReadAllText(localPath);
                var localRoot = JsonSerializer.Deserialize<JsonAppSettings>(localJson);

                if (localRoot?.VideoSettings != null)
                {
                    return localRoot.VideoSettings;
                }
            }

            string mainPath = Path.Combine(baseDir, "appsettings.json");
            if (File.Exists(mainPath))
            {
                var json = File.ReadAllText(mainPath);
                var root = JsonSerializer.Deserialize<JsonAppSettings>(json);
                if (root?.VideoSettings != null)
                {
                    return root.VideoSettings;
                }
            }

            return null;
        }

        /// <summary>
        /// This is the root shape of the ModelSupportLimits resource JSON, used only for
        /// deserializing it.
        /// </summary>
        private class _ModelSupportLimitsJson
        {
            public IList<_ModelSupportLimitsDto> ModelList { get; set; }
        }

        /// <summary>
        /// Holds one panel model's maximums as flat properties. LoadModelSupportLimitsResource
        /// copies them into the DeviceType-keyed Max dictionary of ModelSupportLimitsDto.
        /// </summary>
        private class _ModelSupportLimitsDto
        {
            public PanelModel PanelModel { get; set; }
            public int TimezoneMax { get; set; }
            public int HolidayMax { get; set; }
            public int AreaMax { get; set; }
            public int DoorMax { get; set; }
            public int FloorMax { get; set; }
            public int InputMax { get; set; }
            public int RelayMax { get; set; }
            public int AreaGroupMax { get; set; }
            public int AlarmGroupMax { get; set; }
            public int DoorGroupMax { get; set; }
            public int FloorGroupMax { get; set; }
        }
    }
}
