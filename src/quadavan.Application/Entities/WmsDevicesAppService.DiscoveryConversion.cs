using Abp.Application.Services.Dto;
using Abp.Domain.Repositories;
using Abp.Extensions;
using Abp.Linq.Extensions;
using Abp.Runtime.Session;
using Abp.UI;
using AutoMapper.QueryableExtensions;
using Microsoft.EntityFrameworkCore;
using Task = System.Threading.Tasks.Task;
using System;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Tasks;
using System.Collections.Generic;
using Abp.Domain.Uow;
using System.Collections;
using System.Linq;
using quadavan.ServiceCore.Shared;
using quadavan.Services.ConfigDataParser;
using quadavan.Entities.Dtos;
using quadavan.DeviceControls;

namespace quadavan.Entities
{
    public partial class WmsDevicesAppService: quadavanOperationListAppServiceBase<DeviceDto>, IWmsDevicesAppService
    {
#if false // repeat of CreateBusConfiguration in WmsDevicesAppService.ControllerConfigAndAssets.cs (the copy built)
        private async Task CreateBusConfiguration(Device bus, BusConfigData busConfig, int addr)
        {
            // The caller passes the same Device instance for every bus, and the insert fills in
            // its Id. The Id is cleared first so each call inserts a new row instead of reusing
            // the previous one.
            bus.Id = 0;

            bus.Address = addr;
            // The uid is built from the parent and the new address, so ParentId must already be
            // set.
            bus.DeviceUid = UidHelper.BuildDeviceUid(DeviceType.Bus, (int)bus.ParentId, (int)bus.Address);
            bus.Name = $"{DeviceType.Bus}-{bus.DeviceUid}";
            var busId = await _deviceRepository.InsertAndGetIdAsync(bus);

            var busConfigEntry = new DeviceConfig();
            busConfigEntry.DeviceId = busId;
            busConfigEntry.TenantId = bus.TenantId;
            // busConfig is also shared between calls. It is serialized right after BusId is set,
            // so each stored record keeps its own address.
            busConfig.BusId = (byte)addr;
            busConfigEntry.ConfigData = JsonSerializer.Serialize(busConfig);
            await _deviceConfigRepository.InsertAsync(busConfigEntry);
        }
#endif

#if false // repeat of SetToNone in WmsDevicesAppService.ControllerConfigAndAssets.cs (the copy built)
        private void SetToNone(Device path, CommsPathGroupData commsPathData)
        {
            commsPathData.CommonData.Location = (int)PathType.Bus;
            commsPathData.CommonData.ReportFormat = (int)ReportFormat.IDConnect;
            commsPathData.CommonData.AccountNumber = 1;
            commsPathData.CommonData.Slot = (byte)BusSlot.Null;

            path.Enabled = false;
            path.Name = "NONE";
        }
#endif

        private async Task<bool> ConvertDiscoveryHelper(Device umsDevice, ConvertDeviceType targetType)
        {
            var userId = (int) GetCurrentUser().Id;
            umsDevice.Enabled = false;

            umsDevice.Model = 22;
            var config = await _deviceConfigRepository.FirstOrDefaultAsync(x => x.IsDeleted == false && x.DeviceId == umsDevice.Id);
            // A missing panel config stops the conversion with _error set and false returned.
            if(config == null)
            {
                _error = "Config record " + umsDevice.Name + " does not exist";
                return false;
            }
            var panelData = JsonSerializer.Deserialize<PanelData>(config.ConfigData);
            panelData.VersionNumber = 200;
            config.ConfigData = JsonSerializer.Serialize(panelData);
            await _deviceConfigRepository.UpdateAsync(config);

            var busConfig = new BusConfigData
            {
                ProtocolId = BusProtocolId.V8POWER,
                BaudRate = 0,
                EncryptionKey = "",
            };

            var bus = new Device
            {
                ParentId = umsDevice.Id,
                Type = DeviceType.Bus,
                RegionId = umsDevice.RegionId,
                SiteId = umsDevice.SiteId,
                TenantId = umsDevice.TenantId,
                CreatorUserId = userId,
                CreationTime = DateTime.Now,
            };
            // Two buses are created under the panel at addresses 1 and 2, both with the V8POWER
            // protocol settings.
            await CreateBusConfiguration(bus, busConfig, 1);
            await CreateBusConfiguration(bus, busConfig, 2);

            var expList = await _deviceRepository.GetAll()
                .Where(x => x.IsDeleted == false && x.Address >= 2 && x.Address <= 3 && x.ParentId == umsDevice.Id && x.Type == DeviceType.CommsHardware)
                .ToListAsync();
            // Only the first HalfDuplex or Mx490 expansion found starts a merge, and the break
            // below ends the scan after it. The query has no ordering, so which record survives
            // depends on the order the database returns.
            for (var i = 0; i < expList.Count; ++i)
            {
                var expConfig = await _deviceConfigRepository.FirstOrDefaultAsync(x => x.IsDeleted == false && x.DeviceId == expList[i].Id);
                if(expConfig == null)
                {
                    _error = "Config record " + expList[i].Name + " does not exist";
                    return false;
                }
                var expConfigData = JsonSerializer.Deserialize<CommsHardwareGroupData>(expConfig.ConfigData);
                if (expConfigData.InterfaceType == (byte)InterfaceType.HalfDuplex || expConfigData.InterfaceType == (byte)InterfaceType.Mx490)
                {
                    // At this point, we know that at least two physical devices are split to half duplex.
                    // Thus, we merge both into one physical device, as V10 panels shouldn't have two devices sharing the same RS232/COM port.
                    // The other will create a bus appropriately to match the expansion device configuration.
                    // Both devices have the same configuration (same ParentId, Type, InterfaceType, DebugEnabled, etc).
                    // So, simply retain the first of the two with address 3, remove the other, and adjust flags (sim all three physical devices).
                    // If for some reason third one is not HalfDuplex / Mx490, then it won't be merged.
                    for (var j = i+1; j < expList.Count; ++j)
                    {
                        var iterExpConfig = await _deviceConfigRepository.FirstOrDefaultAsync(x => x.IsDeleted == false && x.DeviceId == expList[j].Id);
                        if (iterExpConfig == null)
                        {
                            _error = "Config record " + expList[j].Name + " does not exist";
                            return false;
                        }
                        var iterExpConfigData = JsonSerializer.Deserialize<CommsHardwareGroupData>(iterExpConfig.ConfigData);
                        if (iterExpConfigData.InterfaceType == (byte)InterfaceType.HalfDuplex || iterExpConfigData.InterfaceType == (byte)InterfaceType.Mx490)
                        {
                            // A later matching expansion is deleted together with its config. A
                            // non-matching one keeps its address.
                            await _deviceConfigRepository.DeleteAsync(iterExpConfig);
                            await _deviceRepository.DeleteAsync(expList[j]);
                        }
                    }
                    expList[i].Address = 3;
                    expConfigData.InterfaceType = (byte)InterfaceType.Rs232;
                    // The |= keeps any sim flags that are already set.
                    expConfigData.SimFlags |= (byte)SimDiscoveryFlags.Device;

                    expConfig.ConfigData = JsonSerializer.Serialize(expConfigData);
                    await _deviceConfigRepository.UpdateAsync(expConfig);
                    await _deviceRepository.UpdateAsync(expList[i]);
                    break;
                }
            }

            // Paths
            var pathList = await _deviceRepository.GetAll().Where(x => x.Type == DeviceType.PathGroup && x.IsDeleted == false && x.ParentId == umsDevice.Id && x.Address <= 10).ToListAsync();
            foreach(var path in pathList)
            {
                IQueryable<DeviceConfig> cfgs;
                DeviceConfig expConfig;
 
                cfgs = _deviceConfigRepository.GetAll().Where(cfg => cfg.DeviceId == path.Id && !cfg.IsDeleted);
                expConfig = cfgs.FirstOrDefault();
                // Paths with no config record or with null ConfigData are skipped without setting
                // an error.
                if (expConfig?.ConfigData is string configJson)
                {
                    var dirty = false;
                    var commsPathData = JsonSerializer.Deserialize<CommsPathGroupData>(configJson);
                    if (commsPathData is not null)
                    {
                        // A path reported as used by UltraSync is set to none whatever its
                        // location. The slot remapping below applies only to the other paths.
                        if (await UsedByUltrasync(path.Address, umsDevice.Id))
                        {
                            dirty = true;
                            SetToNone(path, commsPathData);
                            await _deviceRepository.UpdateAsync(path);
                        }
                        else
                        {
                            switch (commsPathData.CommonData.Location)
                            {
                                case (int)PathType.Bus: // Bus
                                    // V10 remaps the bus serial slots: Serial1 to V10Serial3,
                                    // Serial2 to V10Serial4 and Serial3 to V10Serial1. Serial4 has
                                    // no target and is set to none. Other slots are left as they
                                    // are.
                                    switch ((BusSlot)commsPathData.CommonData.Slot)
                                    {
                                        case BusSlot.Serial1:
                                            dirty = true;
                                            commsPathData.CommonData.Slot = (int)BusSlot.V10Serial3;
                                            break;
                                        case BusSlot.Serial2:
                                            dirty = true;
                                            commsPathData.CommonData.Slot = (int)BusSlot.V10Serial4;
                                            break;
                                        case BusSlot.Serial3:
                                            dirty = true;
                                            commsPathData.CommonData.Slot = (int)BusSlot.V10Serial1;
                                            break;

                                        case BusSlot.Serial4:
                                            dirty = true;
                                            // SetToNone changes both the path device and its
                                            // config. The device is saved here, and the config is
                                            // saved below through dirty.
                                            SetToNone(path, commsPathData);
                                            await _deviceRepository.UpdateAsync(path);
                                            break;

                                        default:
                                            break;
                                    }
                                    break;
                                case (int)PathType.ExpansionDevice1: // expansion 1
                                case (int)PathType.ExpansionDevice2: // expansion 2
                                    switch ((BusSlot)commsPathData.CommonData.Slot)
                                    {
                                        // Serial4 on either expansion moves to expansion 2, slot
                                        // V10Serial1. Other slots stay.
                                        case BusSlot.Serial4:
                                            dirty = true;
                                            commsPathData.CommonData.Location = (int)PathType.ExpansionDevice2;
                                            commsPathData.CommonData.Slot = (int)BusSlot.V10Serial1;
                                            break;

                                        default:
                                            break;
                                    }
                                    break;
                                case (int)PathType.UltraSyncV8:
                                    dirty = true;
                                    commsPathData.CommonData.Location = (int)PathType.ExpansionDevice3;
                                    commsPathData.CommonData.Slot = (int)BusSlot.V10Serial4;
                                    break;
                                default:
                                    break;
                            }
                        }
                        // Config is written back only when a case changed it. Paths with other
                        // locations or slots keep their stored JSON.
                        if (dirty)
                        {
                            expConfig.ConfigData = JsonSerializer.Serialize(commsPathData);
                            await _deviceConfigRepository.UpdateAsync(expConfig);
                        }
                    }
                }
            }

            // UltraSync Options deprecated
            var usOptions = await _deviceConfigRepository.FirstOrDefaultAsync(x => x.DeviceId == umsDevice.Id && x.SubType == (byte)UltraSyncV8.UltraSyncOptionV8);
            if (usOptions != null)
            {
                var parser = ConfigDataFactory.Instance.GetHandler(DeviceType.UltraSyncOptionsV8, (int)(FirmwareType.V10));
                if (parser != null)
                {
                    var conf = (UltraSyncOptionsData)parser.Parse(usOptions.ConfigData);
                    if (conf != null)
                    {
                        // The alternate slot is Serial3 only when the radio path is enabled and
                        // has an expander location. Otherwise it is cleared to Null.
                        if (conf.InterfaceSettingsData.RadioPathEnabled == true && conf.InterfaceSettingsData.RadioExpanderLocation != 0)
                        {
                            conf.InterfaceSettingsData.AlternateSlot = (int)BusSlot.Serial3;
                        }
                        else
                        {
                            conf.InterfaceSettingsData.AlternateSlot = (int)BusSlot.Null;
                        }
                        usOptions.ConfigData = JsonSerializer.Serialize(conf);
                        await _deviceConfigRepository.UpdateAsync(usOptions);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Any positive relay number gets 16777216 (2^24) added, so 3 becomes 16777219. Zero and
        /// negative values pass through. An already converted value would get the offset again, so
        /// apply this once per value.
        /// </summary>
        private int ConvertRelayAddress(int relay)
        {
            // If it looks like a V8 relay address, convert to V10 address
            if (relay > 0)
                relay += 16777216;

            return relay;
        }

        /// <summary>
        /// Doors are siblings of umsDevice, found under its ParentId, with addresses in the
        /// inclusive range startDoorNo to endDoorNo.
        /// </summary>
        private async Task<IList<Device>> Get4dcDoors(Device umsDevice, int startDoorNo, int endDoorNo)
        {
            // For 4DCv3 door locks need to come from 4DCv3
            var doors = await _deviceRepository.GetAll()
                .Where(x => x.Type == DeviceType.DirectControl4
                       && x.IsDeleted == false
                       && x.ParentId == umsDevice.ParentId
                       && x.Address >= startDoorNo && x.Address <= endDoorNo)
                .ToListAsync();
            return doors;
        }

        /// <summary>
        /// Returns null and sets _error when the config is missing or cannot be deserialized. A
        /// null ConfigData throws ArgumentNullException, which the generic catch handles.
        /// </summary>
        private async Task<V8DoorData> GetV8DoorData(Device door, string dgpUID, int userId)
        {
            var config = await _deviceConfigRepository.FirstOrDefaultAsync(x => x.IsDeleted == false && x.DeviceId == door.Id);
            if(config == null)
            {
                _error = $"Config record {door.Id} does not exist";
                return null;
            }
            try
            {
                return JsonSerializer.Deserialize<V8DoorData>(config.ConfigData);
            } catch(JsonException e)
            {
                _error = e.Message;
                return null;
            }
            catch
            {
                _error = "Failed to retrieve door config " + door.Name;
                return null;
            }
        }

        /// <summary>
        /// The button option is unsupported and falls back to NoAlarmControl with a warning.
        /// No-latch maps to AlarmControlNoLatch2. Every other value passes through unchanged.
        /// </summary>
        private byte ConvertDoorAlarmOption(byte v8Option, string deviceName, string dgpUID, int userId)
        {
            switch(v8Option)
            {
                case (byte)DoorAlarmControlOption.AlarmControlWithButton:
                    _warnings.Add("Failed to convert " + deviceName + " alarm control with button option. Default to No alarm control.");
                    return (byte)DoorAlarmControlOption.NoAlarmControl;

                case (byte)DoorAlarmControlOption.AlarmControlNoLatch:
                    return (byte)DoorAlarmControlOption.AlarmControlNoLatch2;

                default:
                    return v8Option;
            }
        }

        private async Task ConvertInterlockInputs(DoorInfo dr, V8DoorData v8DoorData, IList<Device> v8Doors, ConvertDeviceType targetType, string dgpUID, int userId, int startDoorNo)
        {
            // All four outputs are reset first, so nothing from an earlier value survives when
            // InterlockInputs is 0.
            dr._localInterlocks = 0;
            dr._extInterlock1 = 0;
            dr._extInterlock2 = 0;
            dr._extInterlock3 = 0;
            if (v8DoorData.InterlockInputs != 0)
            {
                for (var i = 0; i < 16; ++i)
                {
                    // Bit i stands for input i+1, so bits 0-15 cover inputs 1-16. For example,
                    // 0x0005 means inputs 1 and 3.
                    if ((v8DoorData.InterlockInputs & 1 << i) != 0)
                    {
                        var inputNo = i + 1;
                        var externalDoor = true;
                        foreach (var door in v8Doors)
                        {
                            // Every door is checked, so one input can set several local bits. A
                            // door whose config cannot be read counts as not matching, and its
                            // error overwrites _error.
                            var doorDataV8 = await GetV8DoorData(door, dgpUID, userId);
                            if (doorDataV8 is not null && doorDataV8.DoorInput == inputNo) // Can't be local interlock input if the door input is something else
                            {
                                // The bit position is the door's offset from startDoorNo. For
                                // example, start 1 and address 3 give bit 2 (value 4). Offsets of
                                // 8 or more shift past the byte and leave no bit set.
                                var doorNo = (int)door.Address - startDoorNo;
                                dr._localInterlocks |= (byte)(1 << doorNo);
                                externalDoor = false;
                            }
                        }
                        if (externalDoor)
                        {
                            // Slots fill in order. If a conversion returns 0, its slot stays
                            // empty, so the next external input takes the same slot. A fourth
                            // external input only adds a warning.
                            if (dr._extInterlock1 == 0) dr._extInterlock1 = ConvertInputAddress(inputNo, targetType, "External interlock 1", dgpUID, userId);
                            else if (dr._extInterlock2 == 0) dr._extInterlock2 = ConvertInputAddress(inputNo, targetType, "External interlock 2", dgpUID, userId);
                            else if (dr._extInterlock3 == 0) dr._extInterlock3 = ConvertInputAddress(inputNo, targetType, "External interlock 3", dgpUID, userId);
                            else _warnings.Add($"Interlock input {inputNo} cannot be converted due to too many extenal interlock inputs");
                        }
                    }
                }
            }
        }

        // Handle converting V8, V9, or V10 input addresses.
        private int ConvertInputAddress(int inp, ConvertDeviceType targetType, string exceptionText, string dgpUID, int userId)
        {
            // Zero and negative inputs are returned unchanged.
            if (inp > 0)
            {
                // The input must be a plain input number, not an already converted address. Such
                // an address exceeds every range below and becomes 0.
                if (targetType == ConvertDeviceType.V8)
                {
                    // Convert relevant V9 or V10 to V8 format
                    if (inp <= 16)
                    {
                        // For example, 5 becomes 16777221. V10 targets, and V9 targets with inputs
                        // 1-8, use the same offset.
                        inp += 16777216;
                    }
                    else // out of range for V8, default to 0
                    {
                        _warnings.Add($"Failed to convert {exceptionText} input number {inp} (out of range). Default to 0.");
                        inp = 0;
                    }
                }
                else if (inp > 8 && targetType == ConvertDeviceType.V9)
                {
                    // Convert V10 center loop to V9 in/out loop
                    if (inp >= 9 && inp <= 12) // 9-12 are valid input numbers for x2 (V10) center loop
                    {
                        // For example, 10 becomes 33619970.
                        inp = 33619968 + (inp - 8); // Convert to in/out loop 2
                    } 
                    else if (inp >= 13 && inp <= 16) // 13-16 are valid input numbers for X1 (V10) center loop.
                    {
                        // For example, 14 becomes 33685506.
                        inp = 33685504 + (inp - 12); // Convert to in/out loop 3
                    } 
                    else // out of range for V9 in/out loop, default to 0
                    {
                        _warnings.Add($"Failed to convert {exceptionText} input number {inp}. Default to 0.");
                        inp = 0;
                    }
                }
                else if (inp <= 8)
                {
                    // Convert relevant V8 or V9 to V10 format
                    inp += 16777216;
                }
                else if(targetType != ConvertDeviceType.V9) // out of range for V10
                {
                    // Reached only for non-V9 targets with inputs above 8.
                    _warnings.Add($"Failed to convert {exceptionText} input number {inp} (out of range). Default to 0.");
                    inp = 0;
                }
            }

            return inp;
        }

        /// <summary>
        /// When the ExitButtonMsb bit is set, the masked value is multiplied by 60, so 5 becomes
        /// 300. Otherwise t is returned as is. A product above 65535 wraps in the ushort cast.
        /// </summary>
        private ushort Convert4DCTime(ushort t)
        {
            if ((t & (ushort)UltraSyncV8.ExitButtonMsb) != 0)
            {
                t = (ushort)((t & (ushort)UltraSyncV8.ExitButtonTimerMask) * 60);
            }
            return t;
        }

        /// <summary>
        /// Only Automatic, Wiegand and Facility4 map across. Any other format becomes Automatic and
        /// adds a warning.
        /// </summary>
        private byte ConvertCardFormat(int cardFormat, string exceptionText, string dgpUID, int userId)
        {
            if (cardFormat == (byte)HidCardFormat.Automatic)
            {
                return (byte)DoorCardFormat.Automatic;
            }
            if (cardFormat == (byte)HidCardFormat.Wiegand)
            {
                return (byte)DoorCardFormat.Wiegand;
            }
            if (cardFormat == (byte)HidCardFormat.Facility4)
            {
                return (byte)DoorCardFormat.Facility4;
            }
            _warnings.Add(exceptionText + " card format is not supported. Default to automatic.");
            return (byte)DoorCardFormat.Automatic;
        }

        // Check if reader address is valid according to the door index
        private bool CheckReaderAddress(int rdrAddress, int doorIndex, int DoorNo)
        {
            // For example, door index 2 accepts reader addresses 2, 6, 10 and 14, or the door
            // number itself.
            return rdrAddress == doorIndex || rdrAddress == doorIndex + 4 || rdrAddress == doorIndex + 8 || rdrAddress == doorIndex + 12 || rdrAddress == DoorNo;
        }
    }
}
