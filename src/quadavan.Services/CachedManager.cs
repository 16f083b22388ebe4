/*
 * Keeps one process-wide cache of device details, event categories loaded from resources, door,
 * lift and DGP subtypes, card formats and alarm incident numbers. The private constructor fills
 * the event-category, card-format and subtype maps up front, and it can also write default
 * event-category rows to the database. Lookup methods read the concurrent dictionaries first; on a
 * miss, most of them query the database and store the result. The clear methods remove entries by
 * device uids built with UidHelper, so the next lookup loads fresh data.
 */
using Abp.Linq.Extensions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using Microsoft.EntityFrameworkCore;
using quadavan.Entities.Dtos;
using quadavan.Entities;
using System.Resources;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon;
using Microsoft.Extensions.Logging;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCore;
using quadavan.EntityFrameworkCore;
using System.Threading;
using Abp.Dependency;
using Abp.Extensions;
using Abp.Collections.Extensions;
using System.Text.Json;

namespace quadavan.Services
{
    public partial class CachedManager : ICachedManager
    {
        /// <summary>
        /// Device details keyed by device uid. GetDeviceInfo fills it on demand, and the clear
        /// methods remove entries by controller, device number or type.
        /// </summary>
        private ConcurrentDictionary<string, CachedInfo> _cachedMapper;
        /// <summary>
        /// Holds two kinds of keys. DoorLiftInfo uids map to door, lift or reader-module types, and
        /// DgpInfo uids map to DGP types. The info type inside the uid keeps the two kinds apart.
        /// </summary>
        private ConcurrentDictionary<string, DeviceType> _cachedDoorLiftTypeMapper;
        /// <summary>
        /// Event details keyed by the "DeviceType.EventCode" string from GetCCatKey, filled only by
        /// LoadComputerCategory.
        /// </summary>
        private ConcurrentDictionary<string, CCatEventInfo> _cachedEventInfo;
        /// <summary>
        /// The same event objects as the per-key map, grouped by device type in the order the
        /// resource lists them.
        /// </summary>
        private ConcurrentDictionary<DeviceType, List<CCatEventInfo>> _cachedEventCatInfo;
        /// <summary>
        /// Card formats keyed by technology number. Built-in formats come from resources, and
        /// custom formats come from CustomCardFormat device rows whose Address is the technology
        /// number.
        /// </summary>
        private ConcurrentDictionary<int, SupportFormat> _cachedCardFormatInfo;
        private SemaphoreSlim _semaphore;
        private readonly ILogger _logger = ServiceLogger.Instance.GetLogger();

        /// <summary>
        /// Every dictionary is created before the loaders run because the loaders write into them.
        /// _cachedAlarmIncidents is declared further down but must still be set here. A database
        /// error in any loader leaves the constructor, and Lazy then rethrows that same exception
        /// on every later access to Instance.
        /// </summary>
        private CachedManager() {
            _cachedMapper = new ConcurrentDictionary<string, CachedInfo>();
            _cachedEventInfo = new ConcurrentDictionary<string, CCatEventInfo>();
            _cachedEventCatInfo = new ConcurrentDictionary<DeviceType, List<CCatEventInfo>>();
            _cachedDoorLiftTypeMapper = new ConcurrentDictionary<string, DeviceType>();
            _cachedCardFormatInfo = new ConcurrentDictionary<int, SupportFormat>();
            _cachedAlarmIncidents = new ConcurrentDictionary<string, int>();
            _semaphore = new SemaphoreSlim(1, 1);
            LoadComputerCategory();
            LoadCardFormatResource();
            LoadResourceTimezones();
            LoadDeviceTypes();
        }

        /// <summary>
        /// Lazy uses its default thread-safe mode, so the constructor runs once even if several
        /// threads read Instance at the same moment.
        /// </summary>
        private static readonly Lazy<ICachedManager> _lazy = new Lazy<ICachedManager>(() => new CachedManager());

        public static ICachedManager Instance => _lazy.Value;

        /// <summary>
        /// Returns the cached entry for the uid. On a miss it stores whatever GetDbDeviceInfo
        /// returns, so later calls skip the database until a clear method removes the key.
        /// </summary>
        public CachedInfo GetDeviceInfo(string guid)
        {
            UidHelper.GetDeviceType(guid);
            if (!_cachedMapper.ContainsKey(guid))
            {
                _cachedMapper[guid] = GetDbDeviceInfo(guid);
            }
            return _cachedMapper[guid];
        }

        /// <summary>
        /// Removes cached data tied to a door-family or DGP uid so that the next lookup of its type
        /// reloads it. Any other device type changes nothing.
        /// </summary>
        private void ClearCachedDeviceType(string guid)
        {

            var deviceType = UidHelper.GetDeviceType(guid);
            string deviceUid = null;
            // && binds tighter than ||, so this matches the Door..DoorLiftPro range or a
            // ReaderAccessModule.
            if (deviceType >= DeviceType.Door && deviceType <= DeviceType.DoorLiftPro || deviceType == DeviceType.ReaderAccessModule)
            {
                var controllerId = UidHelper.GetControllerId(guid);
                var deviceNo = UidHelper.GetDeviceNumber(guid);
                deviceUid = UidHelper.BuildDeviceUid(DeviceType.DoorLiftInfo, controllerId, deviceNo);
                //Clear the aux & rex
                if (deviceType == DeviceType.LiftPro || deviceType == DeviceType.DoorLiftPro)
                {
                    // LiftPro and DoorLiftPro have aux/rex entries indexed 1 through 6 under the
                    // same controller and device number.
                    for (int i = 1; i <= 6; i++)
                    {
                        var auxuid = UidHelper.BuildDeviceUid(DeviceType.DgpAuxRexInfo, controllerId, deviceNo, i);
                        _cachedMapper.TryRemove(auxuid, out var removedCachedInfo2);
                    }
                }
                // ConcurrentDictionary.Keys returns a snapshot, so the TryRemove calls below can
                // run while this query is being enumerated.
                var keys = _cachedMapper.Keys.Where(key =>
                   UidHelper.GetControllerId(key) == controllerId
                   && UidHelper.GetDeviceNumber(key) == deviceNo
                   && UidHelper.GetDeviceType(key) >= DeviceType.Door
                   && UidHelper.GetDeviceType(key) <= DeviceType.DoorLiftPro);

                foreach (var itemkey in keys)
                {
                    _cachedMapper.TryRemove(itemkey, out var removedCachedInfo2);
                }
            }
            else if (deviceType >= DeviceType.DgpDoor && deviceType <= DeviceType.DgpLift)
            {
                var controllerId = UidHelper.GetControllerId(guid);
                var deviceNo = UidHelper.GetDeviceNumber(guid);
                deviceUid = UidHelper.BuildDeviceUid(DeviceType.DgpInfo, controllerId, deviceNo);
            }
            // Dropping the type entry makes the next GetDoorLiftType, GetRasType or GetDgpType
            // call resolve the subtype again.
            if (deviceUid != null)
                _cachedDoorLiftTypeMapper.TryRemove(deviceUid, out var removedType);
        }

        /// <summary>
        /// Turns a device type and id into a device uid and clears it through the string overload.
        /// The Panel and CardFormat branches leave guid null and clear the entries directly
        /// instead.
        /// </summary>
        public void ClearDeviceInfo(DeviceType deviceType, int id)
        {
            string guid = null;
            // A DisplayUnit is cleared under the DataServer uid for the same id.
            if (deviceType == DeviceType.DisplayUnit)
            {
                deviceType = DeviceType.DataServer;
            }
            if (deviceType == DeviceType.DataServer || deviceType == DeviceType.Network)
            {
                // DataServer and Network uids use controller 0 with the id as device number.
                guid = UidHelper.BuildDeviceUid(deviceType, 0, id);
            }
            else if (deviceType == DeviceType.Panel)
            {
                // Removes every cached entry on the controller whose id matches. ToList takes the
                // keys first, before any removal.
                _cachedMapper.Keys.Where(key =>
                   UidHelper.GetControllerId(key) == id).ToList().ForEach(key => {
                       _cachedMapper.TryRemove(key, out var cachedInfo);
                   });
            }
            else if (deviceType == DeviceType.CardFormat)
            {
                // Empties the whole device-details cache. The card-format cache is left as it is.
                _cachedMapper.Clear();
            }
            else
            {
                using (var context = quadavanServiceDbContext.CreateDbContext())
                {
                    // No IsDeleted filter is applied, so a soft-deleted device still resolves to
                    // its uid and gets cleared.
                    var foundDevice = context.Devices.FirstOrDefault(x => (int)x.Type == (int)deviceType && x.Id == id);
                    if (foundDevice != null)
                    {
                        guid = foundDevice.DeviceUid;
                    }
                }
            }
            if (guid != null)
                ClearDeviceInfo(guid);
        }

        /// <summary>
        /// Builds a fresh entry with no cache or database access. For example, userId 42 gives Uid
        /// "42" and Name "User 42".
        /// </summary>
        public CachedInfo GetUserInfo(int userId)
        {
            var entry = new CachedInfo()
            {
                Uid = userId.ToString(),
                Name = $"User {userId}",
            };
            return entry;
        }

        /// <summary>
        /// Both enums are formatted with their default string form and joined by a dot. This key is
        /// used for _cachedEventInfo and GetCompCatInfo.
        /// </summary>
        public static string GetCCatKey(DeviceType deviceType, EventCode eventCode)
        {
            return string.Format("{0}.{1}", deviceType, eventCode);
        }

        private void LoadResourceTimezones()
        {
        }

        /// <summary>
        /// For each qualifying device type, reads a JSON resource named after the type and indexes
        /// its events in both event maps. It then syncs the database default-category rows for that
        /// type.
        /// </summary>
        private void LoadComputerCategory()
        {
            // Create custom JsonSerializerOptions with the converter
            var options = new JsonSerializerOptions();
            // Enum fields in the resource JSON may be written as camelCase names. The converter
            // also accepts numbers.
            options.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter(JsonNamingPolicy.CamelCase));
            var specialTypes = new List<DeviceType> { DeviceType.SystemEventCat, DeviceType.MonitorApplication, DeviceType.GuardTourApplication, DeviceType.MobileApplication };
            foreach (DeviceType deviceType in Enum.GetValues(typeof(DeviceType)))
            {
                // Includes every type whose numeric value is at or below AlarmArea, plus the four
                // listed application types.
                if (deviceType <= DeviceType.AlarmArea || specialTypes.Contains(deviceType))
                {
                    var result = ((ResourceManager)ResourceAccessor.Instance).GetString(deviceType.DeclaredName());
                    if (result != null) {
                        var cat = JsonSerializer.Deserialize<ComputerCategoryJson>(result, options);
                        if (cat.EventList != null) {
                            foreach (var item in cat.EventList) {
                                var key = GetCCatKey(deviceType, item.EventCode);
                                // A status update is needed when the event resets other events or
                                // is kept in status.
                                item.UpdateStatusRequired = item.ResetList.Count > 0 || item.RetainInStatus;
                                // A repeated key replaces the earlier event here, but both copies
                                // are still appended to the per-type list below.
                                _cachedEventInfo[key] = item;
                                if (_cachedEventCatInfo.ContainsKey(deviceType))
                                {
                                    _cachedEventCatInfo[deviceType].Add(item);
                                }
                                else
                                {
                                    var lstEvents = new List<CCatEventInfo>()
                                    {
                                        item
                                    };
                                    _cachedEventCatInfo[deviceType] = lstEvents;
                                }
                            }
                            // The checksum covers the raw UTF-8 resource text.
                            // CheckAndUpdateDefaultEventCat compares it with the value stored on
                            // the default device to decide whether to reseed.
                            var cksum = TcUtility.GenerateChecksum(System.Text.Encoding.UTF8.GetBytes(result));
                            // This runs only when EventList is non-null, and the reseed loop
                            // relies on that.
                            CheckAndUpdateDefaultEventCat(cksum, deviceType, cat);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Keeps one default-category device per type and stores the resource checksum in its
        /// Identity. When the device is missing or the checksum differs, it rewrites the category
        /// rows. When the checksum matches, the database is left untouched. All writes share one
        /// transaction.
        /// </summary>
        private void CheckAndUpdateDefaultEventCat(string cksum, DeviceType deviceType, ComputerCategoryJson ccat)
        {
            using (var context = quadavanServiceDbContext.CreateDbContext())
            {
                // The default device type is the source type's numeric value plus 500. For
                // example, a value of 3 gives 503.
                var defDevType = (DeviceType)(deviceType + 500);
                var deviceUid = UidHelper.BuildDeviceUid(defDevType, 0, 0);
                // Soft-deleted rows are ignored, so a deleted default device leads to a new one
                // being inserted.
                var device = context.Devices.FirstOrDefault(item => item.DeviceUid == deviceUid && item.IsDeleted == false);
                var eccUpdated = false;
                using (var transaction = context.Database.BeginTransaction())
                {
                    if (device != null)
                    {
                        if (device.Identity != cksum)
                        {
                            device.Identity = cksum;
                            context.Devices.Update(device);
                            context.SaveChanges();
                            // ExecuteSql sends the interpolated values as parameters. Only this
                            // device's category rows are deleted.
                            context.Database.ExecuteSql($"delete from UmsEventCategory where DeviceId = {device.Id}");
                            // All default-action custom maps are deleted, whatever device type
                            // they came from.
                            context.Database.ExecuteSql($"delete from UmsCustomMap where MapType = {(int)CustomMapType.AutomationUmsDefaultAction}");
                            context.SaveChanges();
                            eccUpdated = true;
                        }
                    }
                    else
                    {
                        device = new Device
                        {
                            CreationTime = DateTime.Now,
                            DeviceUid = deviceUid,
                            ParentId = 0,
                            Type = defDevType,
                            Name = $"Default EC {deviceType}",
                            Identity = cksum,
                            Address = 0,
                            Enabled = true,
                            TenantId = 1
                        };
                        context.Devices.Add(device);
                        // Saving here gives device.Id its value before it is used as DeviceId for
                        // the new category rows.
                        context.SaveChanges();
                        eccUpdated = true;
                    }
                    // Runs after either a new device or a changed checksum, and adds one
                    // EventCategory row for each resource event.
                    if (eccUpdated) {
                        foreach (var item in ccat.EventList)
                        {
                            context.EventCategories.Add(new EventCategory()
                            {
                                CreationTime = DateTime.Now,
                                TenantId = device.TenantId,
                                DeviceId = device.Id,
                                EventCode = item.EventCode,
                                Icon = item.Icon,
                                Priority = item.Priority,
                                AlarmMonitor = item.AlarmEvent,
                                RespondeRequired = item.RespondeRequired,
                                AckRequired = item.AckRequired,
                                RestoralRequired = item.RestoralRequired,
                                FollowUpAckRequired = item.FollowUpAckRequired,
                                RetainInStatus = item.RetainInStatus,
                                PushNotification = item.PushNotification,
                                RestoredType = item.RestoredType,
                                LogToHistory = item.LogToHistory,
                                OutputToApi = item.OutputToApi,
                                EmailOnEvent = item.EmailOnEvent,
                                PriorityAlarmOverlay = item.PriorityAlarmOverlay,
                                Color = item.Color,
                                Flashing = item.Flashing,
                                ResetList = string.Join(",", item.ResetList.Select(n => ((int)n).ToString()).ToArray()),
                            });
                        }
                        context.SaveChanges();
                    } 
                    // If anything above throws, the transaction is disposed without this commit,
                    // which rolls back the device and category changes together.
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Returns null for an unknown key instead of throwing.
        /// </summary>
        public CCatEventInfo GetCompCatInfo(string key)
        {
            return _cachedEventInfo.ContainsKey(key) ? _cachedEventInfo[key] : null;
        }

        /// <summary>
        /// Returns the cached list itself, not a copy, so a caller that changes it changes the
        /// cache. Returns null for a type with no events.
        /// </summary>
        public List<CCatEventInfo> GetEventCatInfo(DeviceType devType)
        {
            return _cachedEventCatInfo.ContainsKey(devType) ? _cachedEventCatInfo[devType] : null;
        }

        /// <summary>
        /// Flattens every cached event into one DTO per device type and event code, all unselected.
        /// When CustomText is null, the text is "E" followed by the event code's string form.
        /// </summary>
        public List<AutomationEventDto> GetAllDefaultEvents()
        {
            List<AutomationEventDto> result = new List<AutomationEventDto>();
            var items = _cachedEventCatInfo.ToList();
            foreach (var item in items)
            {
                var devType = item.Key;
                var evList = item.Value;
                foreach (var ccat in evList)
                {
                    result.Add(new AutomationEventDto()
                    {
                        DeviceType = devType,
                        EventCode = ccat.EventCode,
                        Selected = false,
                        EventText = ccat.CustomText ?? $"E{ccat.EventCode}"
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// A zero result from the database is not cached, so a controller and address with no DGP
        /// keep hitting the database on each call.
        /// </summary>
        public DeviceType GetDgpType(int controllerId, int address)
        {
            DeviceType dgpType = 0;
            var key = UidHelper.BuildDeviceUid(DeviceType.DgpInfo, controllerId, address);
            if (!_cachedDoorLiftTypeMapper.ContainsKey(key))
            {
                dgpType = GetDbDgpType(controllerId, address);
                if (dgpType != 0)
                    _cachedDoorLiftTypeMapper[key] = dgpType;
            }
            return !_cachedDoorLiftTypeMapper.ContainsKey(key) ? dgpType : _cachedDoorLiftTypeMapper[key];
        }


        /// <summary>
        /// Looks only at Door and DoorPro rows. When none match, it caches ReaderAccessModule, so a
        /// miss is cached too. It shares the DoorLiftInfo key with GetDoorLiftType, so whichever
        /// method fills the key first decides the answer for both.
        /// </summary>
        public DeviceType GetRasType(int controllerId, int address)
        {
            DeviceType doorLiftType = DeviceType.ReaderAccessModule;
            var key = UidHelper.BuildDeviceUid(DeviceType.DoorLiftInfo, controllerId, address);
            if (!_cachedDoorLiftTypeMapper.ContainsKey(key))
            {
                using (var context = quadavanServiceDbContext.CreateDbContext())
                {
                    var doorLiftData = context.Devices.Where(x => (x.Type == DeviceType.Door || x.Type == DeviceType.DoorPro) && x.ParentId == controllerId && x.Address == address && x.IsDeleted == false)
                                                       .Select(x => x.Type);
                    if (doorLiftData.Any())
                        _cachedDoorLiftTypeMapper[key] = doorLiftData.FirstOrDefault();
                    else
                        _cachedDoorLiftTypeMapper[key] = doorLiftType;
                }
            }
            return !_cachedDoorLiftTypeMapper.ContainsKey(key) ? doorLiftType : _cachedDoorLiftTypeMapper[key];
        }

        /// <summary>
        /// Checks the subtype cache first, then the device-details cache, then the database. A zero
        /// result is not cached.
        /// </summary>
        public DeviceType GetDoorLiftType(int controllerId, int address)
        {
            DeviceType doorLiftType = 0;
            var key = UidHelper.BuildDeviceUid(DeviceType.DoorLiftInfo, controllerId, address);
            if (!_cachedDoorLiftTypeMapper.ContainsKey(key))
            {
                // Inside this lambda, key is each cached device-details key and not the
                // DoorLiftInfo key above. The first door-family uid on the same controller and
                // address supplies the type.
                var fundCachedKey = _cachedMapper.Keys.Where(key => 
                        UidHelper.GetControllerId(key) == controllerId
                        && UidHelper.GetDeviceNumber(key) == address
                        && (int)UidHelper.GetDeviceType(key) >= (int)DeviceType.Door
                        && (int)UidHelper.GetDeviceType(key) <= (int)DeviceType.DoorLiftPro
                    ).FirstOrDefault();
                if (fundCachedKey != null)
                {
                    doorLiftType = UidHelper.GetDeviceType(fundCachedKey);
                    _cachedDoorLiftTypeMapper[key] = doorLiftType;
                    // Returns straight away because the type has just been stored under the key.
                    return doorLiftType;
                }
                doorLiftType = GetDbDoorLiftType(controllerId, address);
                if (doorLiftType != 0)
                    _cachedDoorLiftTypeMapper[key] = doorLiftType;
            }
            return !_cachedDoorLiftTypeMapper.ContainsKey(key) ? doorLiftType : _cachedDoorLiftTypeMapper[key];
        }

        /// <summary>
        /// Preloads the subtype map from every non-deleted door, lift, DGP or reader-module row
        /// that has a parent controller.
        /// </summary>
        void LoadDeviceTypes()
        {
            using (var context = quadavanServiceDbContext.CreateDbContext())
            {
                var getData = context.Devices.Where(x =>
                    (x.Type >= DeviceType.DgpDoor && x.Type <= DeviceType.DgpLift || x.Type >= DeviceType.Door && x.Type <= DeviceType.DoorLiftPro || x.Type == DeviceType.ReaderAccessModule)
                    && x.IsDeleted == false && x.ParentId != null && x.ParentId > 0)
                    .OrderBy(x => x.Type).Select(x => new { ControllerId = (int)x.ParentId, x.Address, x.Type }); 
                var results = getData.ToList();
                foreach (var result in results)
                {
                    // DGP types go under a DgpInfo uid, and the others go under a DoorLiftInfo
                    // uid, matching the keys used by the lookup methods.
                    var deviceUid = UidHelper.BuildDeviceUid((result.Type >= DeviceType.DgpDoor && result.Type <= DeviceType.DgpLift) ? DeviceType.DgpInfo : DeviceType.DoorLiftInfo,
                    result.ControllerId, (int)result.Address);
                    _cachedDoorLiftTypeMapper[deviceUid] = result.Type;
                }
            }
        }

        /// <summary>
        /// Builds a SupportFormat from the JSON in the device's Identity and describes each bit
        /// with two comma-joined arrays. BitPattern holds F for site code, C for card and P for
        /// parity. BitPosition holds the bit's weight or the parity index. The result replaces any
        /// cached format with the same technology.
        /// </summary>
        SupportFormat AddCustomFormatToCache(Device dev)
        {
            var setting = JsonSerializer.Deserialize<CustomFormatDto>(dev.Identity);
            var val = CardFormatHelper.ConvertToSuportFormat(setting);
            val.Technology = dev.Address.Value;
            val.ResourceText = dev.Name;
            var x = new string[setting.BitLength];
            var y = new string[setting.BitLength];
            for (int j = 0; j < setting.SiteCodeLength; j++)
            {
                // Start bits are 1-based. For example, SiteCodeStartBit 2 with SiteCodeLength 8
                // marks indexes 1..8 as F, with positions 7 down to 0, so the first bit is the
                // most significant.
                int bitIndex = (setting.SiteCodeStartBit - 1) + j;
                x[bitIndex] = "F";
                y[bitIndex] = $"{setting.SiteCodeLength - j - 1}";
            }
            for (int j = 0; j < setting.CardLength; j++)
            {
                int bitIndex = (setting.CardStartBit - 1) + j;
                x[bitIndex] = "C";
                y[bitIndex] = $"{setting.CardLength - j - 1}";
            }
            // Counts only the parities that are kept, so the P entries are numbered 0, 1 and so on
            // in list order.
            int paritieIndex = 0;
            foreach (var item in setting.Parities)
            {
                // A parity of type None or with BitPosition 0 is skipped and gets no index.
                if (item.ParityType != ParityType.None && item.BitPosition > 0)
                {
                    var bits = new string[setting.BitLength];
                    for (int j = 0; j < setting.BitLength; j++)
                    {
                        // Marks the 1-based range StartBit..StartBit+Length-1. For example,
                        // StartBit 2 and Length 12 set indexes 1..12 to "1".
                        if (j >= (item.StartBit - 1) && j < (item.StartBit + item.Length - 1))
                        {
                            bits[j] = "1";
                        }
                        else
                        {
                            bits[j] = "0";
                        }
                    }
                    var index = item.BitPosition - 1;
                    // A parity bit overwrites any F or C already written at the same index.
                    x[index] = "P";
                    y[index] = $"{paritieIndex}";
                    val.ParityBitMask.Add(new ParityBitMask()
                    {
                        Type = item.ParityType,
                        Mask = bits.JoinAsString(",")
                    });
                    paritieIndex++;
                }
            }
            // Bits that no field covers stay null and join as empty items, for example "F,,C".
            val.BitPattern = x.JoinAsString(",");
            val.BitPosition = y.JoinAsString(",");
            CardFormatHelper.TranslateBitOrder(val);
            _cachedCardFormatInfo[val.Technology] = val;
            return val;
        }

        /// <summary>
        /// Built-in formats go in first, so a custom format with the same technology number
        /// replaces the built-in one.
        /// </summary>
        void LoadCardFormatResource()
        {
            foreach (var item in CardFormatHelper.LoadCardFormatResource())
            {
                _cachedCardFormatInfo[item.Technology] = item;
            }
            using (var context = quadavanServiceDbContext.CreateDbContext())
            {
                var customFormats = context.Devices.Where(x => x.Type == DeviceType.CustomCardFormat && x.IsDeleted == false).ToList();
                foreach (var item in customFormats)
                {
                    AddCustomFormatToCache(item);
                }
            }
        }

        public IList<SupportFormat> GetAllCardFormats()
        {
            return _cachedCardFormatInfo.Values.ToList();
        }

        /// <summary>
        /// Only numbers 1000 and above fall back to the database for custom formats. A lower number
        /// that is not cached returns null.
        /// </summary>
        public SupportFormat GetCardFormatInfo(int cardTechnology) {
            if (cardTechnology >= 1000) {
                if (!_cachedCardFormatInfo.ContainsKey(cardTechnology)) {
                    using (var context = quadavanServiceDbContext.CreateDbContext()) {
                        var cardCustomFormat = context.Devices.FirstOrDefault(x => x.Type == DeviceType.CustomCardFormat && x.Address == cardTechnology && x.IsDeleted == false);
                        if (cardCustomFormat != null) {
                            AddCustomFormatToCache(cardCustomFormat);
                        }
                    }
                }
            }
            return _cachedCardFormatInfo.ContainsKey(cardTechnology) ? _cachedCardFormatInfo[cardTechnology] : null;
        }

        /// <summary>
        /// Expects dot-separated raw data with at least seven fields, where the first field is the
        /// bit count. For example, "26.a.b.c.d.e.f" looks for 26-bit formats. It returns the first
        /// cached format with that bit count and a nonzero technology, in dictionary order. A
        /// non-numeric first field throws FormatException.
        /// </summary>
        public SupportFormat GetCardFormatInfo(string rawCardData)
        {
            if (rawCardData != null)
            {
                var info = rawCardData.Split('.');
                if (info.Length > 6)
                {
                    var bit = Convert.ToInt32(info[0]);
                    foreach (var item in _cachedCardFormatInfo)
                    {
                        if (item.Value.Bits == bit && item.Value.Technology != 0)
                        {
                            return item.Value;
                        }
                    }
                }
            }
            return null;
        }


        /// <summary>
        /// Uses the same bit-count filter but returns every match. Null or short input gives an
        /// empty list.
        /// </summary>
        public IList<SupportFormat> GetAllMatchedCardFormats(string rawCardData)
        {
            var result = new List<SupportFormat>();
            if (rawCardData != null)
            {
                var info = rawCardData.Split('.');
                if (info.Length > 6)
                {
                    var bit = Convert.ToInt32(info[0]);
                    foreach (var item in _cachedCardFormatInfo)
                    {
                        if (item.Value.Bits == bit && item.Value.Technology != 0)
                        {
                            result.Add(item.Value);
                        }
                    }
                }
            }
            return result;
        }


        /// <summary>
        /// For example, "Smith" and "Ann" give "Smith, Ann". A blank first name gives "Smith"
        /// alone.
        /// </summary>
        private string BuildUserName(string lastName, string firstName)
        {
            if (!string.IsNullOrWhiteSpace(firstName))
            {
                return lastName + ", " + firstName;
            }
            return lastName;
        }

        /// <summary>
        /// Returns the stored site name. When there is no row, it returns "Site 5" for id 5, or an
        /// empty string when siteId is null.
        /// </summary>
        public string GetSiteName(int? siteId)
        {
            using (var context = quadavanServiceDbContext.CreateDbContext())
            {
                var site = context.Sites.Where(x => x.Id == siteId).Select(x => new { x.Name });
                if (site.Any())
                {
                    return site.FirstOrDefault().Name;
                }
                return siteId.HasValue ? $"Site {siteId}" : string.Empty;
            }
        }

        public int GetSystemDefaultRegionId()
        {
            return 2;
        }

        /// <summary>
        /// Incident number per device uid. Zero means none, both when read and when set.
        /// </summary>
        private ConcurrentDictionary<string, int> _cachedAlarmIncidents;
        public int GetAlarmIncident(string guid)
        {
            if (_cachedAlarmIncidents.ContainsKey(guid))
            {
                return _cachedAlarmIncidents[guid];
            }
            return 0;
        }
        public void SetAlarmIncident(string guid, int incident)
        {
            // There is no cache id for mediaimage
            if (UidHelper.GetDeviceType(guid) == DeviceType.MediaImageProcessor)
            {
                // Any uid of this type empties the incident cache for every device.
                _cachedAlarmIncidents.Clear();
                return;
            }
            // Setting zero removes the entry, so GetAlarmIncident also returns 0 for it.
            if (incident == 0)
            {
                _cachedAlarmIncidents.TryRemove(guid, out var previous);
            }
            else
            {
                _cachedAlarmIncidents[guid] = incident;
            }
        }

        /// <summary>
        /// After removal, GetCardFormatInfo reloads a technology of 1000 or above from the database
        /// on its next call.
        /// </summary>
        private void ClearCustomFormatInfo(int cardTechnology) {
            _cachedCardFormatInfo.TryRemove(cardTechnology, out var val);
        }

        /// <summary>
        /// Reads the DGP type straight from the database without caching. Returns 0 when no
        /// non-deleted DGP row matches.
        /// </summary>
        public DeviceType GetDbDgpType(int controllerId, int address)
        {
            DeviceType dgpType = 0;
            var key = UidHelper.BuildDeviceUid(DeviceType.DgpInfo, controllerId, address);
            using (var context = quadavanServiceDbContext.CreateDbContext())
            {
                var doorLiftData = context.Devices.Where(x => (x.Type >= DeviceType.DgpDoor && x.Type <= DeviceType.DgpLift) && x.ParentId == controllerId && x.Address == address && x.IsDeleted == false)
                                                   .Select(x => x.Type);
                if (doorLiftData.Any())
                    dgpType = doorLiftData.FirstOrDefault();
            }
            return dgpType;
        }

        /// <summary>
        /// Reads the door, lift or reader-module type straight from the database. When no row
        /// matches and the address is in the reader-module range, it infers the type from the
        /// controller's panel model.
        /// </summary>
        public DeviceType GetDbDoorLiftType(int controllerId, int address)
        {
            DeviceType doorLiftType = 0;
            var key = UidHelper.BuildDeviceUid(DeviceType.DoorLiftInfo, controllerId, address);
            using (var context = quadavanServiceDbContext.CreateDbContext())
            {
                var doorLiftData = context.Devices.Where(x => ((x.Type >= DeviceType.Door && x.Type <= DeviceType.DoorLiftPro) 
                                                              || x.Type == DeviceType.ReaderAccessModule)
                                                              && x.ParentId == controllerId && x.Address == address && x.IsDeleted == false)
                                                   .Select(x => x.Type);
                if (doorLiftData.Any())
                {
                    var result = doorLiftData.ToList();
                    if (result.Count > 1)
                    {
                        // With several rows, a leading ReaderAccessModule gives way to the second
                        // row. Rows come back in whatever order the database returns them.
                        doorLiftType = result.ElementAt(0) == DeviceType.ReaderAccessModule ? result.ElementAt(1) : result.ElementAt(0);
                    }
                    else
                    {
                        doorLiftType = result.ElementAt(0);
                    }
                    return doorLiftType;
                }
            }

            // Reached only when no row matched. It uses GetDeviceInfo for the panel, so the panel
            // details are cached as a side effect.
            if (doorLiftType == DeviceType.None && TcUtility.IsRasRange(address))
            {
                var camInfo = GetDeviceInfo(UidHelper.BuildDeviceUid(DeviceType.Panel, 0, controllerId));
                // A panel model that IsNACModel accepts gives LiftPro. Any other model, or no
                // model at all, gives ReaderAccessModule.
                doorLiftType = camInfo.Model.HasValue && TcUtility.IsNACModel((PanelModel)camInfo.Model.Value) ? DeviceType.LiftPro : DeviceType.ReaderAccessModule;
            }
            return doorLiftType;
        }

        /// <summary>
        /// Removes the cached details stored under the CardKeypadInfo uid for this user number's
        /// controller and user number.
        /// </summary>
        void ClearCardKeypadInfo(UserNumber userNumber) {
            var key = UidHelper.BuildDeviceUid(DeviceType.CardKeypadInfo, userNumber.ControllerId, userNumber.UserNo);
            _cachedMapper.TryRemove(key, out var removedRelay);
        }
    }
}
