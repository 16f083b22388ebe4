using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public partial class WmsDevicesAppService
    {
        private const int NAC_OnboardBase = 0x1000000;
        private const int NAC_AddressBase_DWI1 = 0x2010000;
        private const int NAC_AddressBase_DWI2 = 0x2020000;
        private const int NAC_AddressBase_RAS = 0x3000000;

        /// <summary>
        /// Converts the legacy controller into the NAC (its config, options and assigned DGPs, as
        /// LoadV8ConfigAndPrepareMapAsync does, with the save of the NAC config left to the caller),
        /// then, when createDoors, rewrites its 4DC doors as NAC doors and, when createReaders, adds
        /// each door's readers. Returns null with _error set when a step fails.
        /// </summary>
        private async Task<(ConversionData, Device)?> SetupNacConversionAsync(Device umsDevice, ConvertDeviceType targetType, int userId, bool createReaders, bool createDoors)
        {
            var setup = await LoadV8ConfigAndPrepareMapAsync(umsDevice, false, targetType, userId, deferAssignedSave: true);
            if (setup == null || !createDoors)
                return setup;

            var (data, nacDevice) = setup.Value;
            int nacStartDoorNo = ServiceCoreConsts.NacStartDoorNo(nacDevice.Address.Value);
            foreach (var no in data.doors)
            {
                var umsDoor = await _deviceRepository.FirstOrDefaultAsync(x => x.IsDeleted == false && x.DeviceUid == no._doorUID);
                if (umsDoor == null)
                {
                    _error = $"Device record {no._doorUID} does not exist";
                    return null;
                }

                int doorNo = UidHelper.GetDeviceNumber(no._doorUID);
                umsDoor.Type = DeviceType.NacDoor;
                umsDoor.DeviceUid = UidHelper.BuildDeviceUid(umsDoor.Type, umsDoor.ParentId.Value, umsDoor.Address.Value);
                await UpdateSubDeviceConfigAsync(umsDoor, JsonSerializer.Serialize(V8Door2NacDoor(no)));

                if (createReaders)
                {
                    await CreateReadersForSlotAsync(umsDevice, nacDevice, data, doorNo, no._doorIndex, nacStartDoorNo + no._doorIndex - 1, targetType);
                }
            }

            return setup;
        }

        /// <summary>
        /// Prepares the NAC configuration, doors and readers of a 4DC controller from its options
        /// and its doors' configs. Returns null with _error set when a door config can't be read.
        /// </summary>
        private async Task<ConversionData> PrepareConversionData(Device umsDevice, V8ControllerOptionsGroupedData srcData, ConvertDeviceType targetType, int userId)
        {
            var res = new ConversionData();

            res.deviceConfig.DeviceId = umsDevice.Id;
            res.deviceConfig.TenantId = umsDevice.TenantId;
            res.deviceConfig.SubType = 0;   // NAC_GENERIC

            res.nacConfig.OptionsData = new NacOptionsData();
            if (srcData.V8ControllerOptions != null)
            {
                res.nacConfig.OptionsData.MainFail = (uint)ConvertRelayAddress(srcData.V8ControllerOptions.MainsFailRelay);
                res.nacConfig.OptionsData.TamperRelay = (uint)ConvertRelayAddress(srcData.V8ControllerOptions.TamperRelay);
                res.nacConfig.OptionsData.LowBattery = (uint)ConvertRelayAddress(srcData.V8ControllerOptions.LowBatteryRelay);
                res.nacConfig.OptionsData.ControllerOptions = (byte)((srcData.V8ControllerOptions.Flags & 0x1) != 0 ? 0x1 : 0);
                res.nacConfig.OptionsData.ControllerOptions |= (byte)((srcData.V8ControllerOptions.Flags & 0x4) != 0 ? 0x2 : 0);
                res.nacConfig.OptionsData.RelayController = srcData.V8ControllerOptions.RelayController;

                int pollRas = srcData.V8ControllerOptions.PolledRas;
                int lcdRas = srcData.V8ControllerOptions.LcdRas;
                int egressRas = srcData.V8ControllerOptions.EgressRas;
                int pollDgp = srcData.V8ControllerOptions.PolledDgp;

                // for DWI, assigned DGPs 1 & 2 are always there but not listed in polled array
                if (targetType == ConvertDeviceType.DeviceTypeTs1067)
                {
                    res.assignedDgps.Add(1);
                    res.assignedDgps.Add(2);
                }

                for (int i = 0; i < 16; ++i)
                {
                    if ((pollRas & (1 << i)) != 0)
                    {
                        res.readers.Add(new ReaderInfo() { _address = i + 1, _lcd = (lcdRas & (1 << i)) != 0, _egress = (egressRas & (1 << i)) != 0, _ledOption = 0, _cardFormat = 0 });
                    }
                    else
                    {
                        int rasNo = i + 1;
                        if ((lcdRas & (1 << i)) != 0)
                        {
                            _warnings.Add($"Assigned RAS {rasNo} has LCD enabled but not polled");
                        }

                        if ((egressRas & (1 << i)) != 0)
                        {
                            _warnings.Add($"Assigned RAS {rasNo} has Egress enabled but not polled");
                        }
                    }

                    if ((pollDgp & (1 << i)) != 0)
                    {
                        int dgpNo = i + 1;
                        if (targetType == ConvertDeviceType.DeviceTypeTs1067 && (dgpNo == 1 || dgpNo == 2))  // 1 & 2 are reserved for DWI
                        {
                            _warnings.Add($"Ignored polled DGP {dgpNo}, it is used by DWI");
                            continue;
                        }

                        res.assignedDgps.Add(dgpNo);
                    }
                }
            }

            int devNo = UidHelper.GetDeviceNumber(umsDevice.DeviceUid);
            int startDoorNo = ServiceCoreConsts.NacStartDoorNo(devNo);
            int endDoorNo = startDoorNo + 3;

            if (targetType == ConvertDeviceType.DeviceTypeTs1067 || targetType == ConvertDeviceType.DeviceTypeTs1068)
            {
                // for TC4DC firmware, default reader address when created new is 1-16 and all readers are assigned
                for (int addr = startDoorNo; addr <= endDoorNo; ++addr)
                {
                    if (!res.readers.Exists(x => x._address == addr))
                    {
                        res.readers.Add(new ReaderInfo() { _address = addr });
                    }
                }
            }

            var srcDoors = await Get4dcDoors(umsDevice, startDoorNo, endDoorNo);
            foreach (var door in srcDoors)
            {
                var v8DoorData = await GetV8DoorData(door, umsDevice.DeviceUid, userId);
                if (v8DoorData == null)
                {
                    return null;
                }

                var dstDoor = new DoorInfo();

                dstDoor._doorUID = door.DeviceUid;
                dstDoor._lockRelay = ConvertRelayAddress(v8DoorData.LockRelay);
                dstDoor._dotlRelay = ConvertRelayAddress(v8DoorData.DOTLRelay);
                dstDoor._warningRelay = ConvertRelayAddress(v8DoorData.WarningRelay);
                dstDoor._forcedRelay = ConvertRelayAddress(v8DoorData.ForcedRelay);
                dstDoor._faultRelay = ConvertRelayAddress(v8DoorData.FaultRelay);

                dstDoor._alarmOption = ConvertDoorAlarmOption((byte)((v8DoorData.DoorOptions >> 10) & 0x07), "Door " + door.Address, umsDevice.DeviceUid, userId);
                dstDoor._authorisedRAS = v8DoorData.AuthorisedRAS;
                dstDoor._alarmControlOption = (byte)((v8DoorData.DoorOptions & 0x80) != 0 ? 0x1 : 0);
                dstDoor._alarmControlOption |= (byte)((v8DoorData.DoorOptions & 0x800000) != 0 ? 0x2 : 0);

                dstDoor._lowSecurityTzNo = v8DoorData.LowSecurityTimezone;
                dstDoor._overrideTzNo = v8DoorData.OverrideTimezone;
                dstDoor._randomPercentage = v8DoorData.RandomPercentage;

                await ConvertInterlockInputs(dstDoor, v8DoorData, srcDoors, targetType, umsDevice.DeviceUid, userId, startDoorNo);

                if (srcData.V8ControllerOptions != null)
                {
                    dstDoor._modeTime = srcData.V8ControllerOptions.ModeTime;
                    dstDoor._dualCustodyTime = srcData.V8ControllerOptions.DualCustodyTime;
                    dstDoor._cardAndPinTime = srcData.V8ControllerOptions.CardToPinTime;
                }

                dstDoor._doorInput = ConvertInputAddress(v8DoorData.DoorInput, targetType, "Door input", umsDevice.DeviceUid, userId);
                dstDoor._egressInput = ConvertInputAddress(v8DoorData.EgressInput, targetType, "Egress input", umsDevice.DeviceUid, userId);

                if (((v8DoorData.DoorOptions & 0x04) != 0) && (dstDoor._doorInput > 0))
                {
                    dstDoor._doorInput2 = ConvertInputAddress(v8DoorData.DoorInput + 1, targetType, "Door input 2", umsDevice.DeviceUid, userId);
                }

                dstDoor._accessTime = Convert4DCTime(v8DoorData.AccessTime);
                dstDoor._longAccessTime = Convert4DCTime(v8DoorData.ExtendedAccessTime);
                dstDoor._shuntTime = Convert4DCTime(v8DoorData.ShuntTime);
                dstDoor._extendedShuntTime = Convert4DCTime(v8DoorData.ExtendedShuntTime);
                dstDoor._antiPassBackTime = (ushort)(Convert4DCTime(v8DoorData.AntiPassbackTime) * 2 * 60); // NAC use double time in seconds

                dstDoor._antiPassBack = (byte)(v8DoorData.DoorOptions & 0x03);
                dstDoor._shuntType = (byte)((v8DoorData.DoorOptions >> 8) & 0x03);
                dstDoor._shuntOptions = (byte)((v8DoorData.DoorOptions >> 41) & 0x01);
                dstDoor._shuntOptions |= (byte)(((v8DoorData.DoorOptions >> 43) & 0x01) == 0 ? 0 : 2);
                dstDoor._warningTime = Convert4DCTime(v8DoorData.WarningTime);

                dstDoor._accessOptions = (byte)((v8DoorData.DoorOptions >> 4) & 0x01) != 0 ? (byte)0x01 : (byte)0;
                dstDoor._accessOptions |= (byte)((v8DoorData.DoorOptions >> 20) & 0x01) == 0 ? (byte)0 : (byte)0x02;
                dstDoor._accessOptions |= (byte)((v8DoorData.DoorOptions >> 5) & 0x01) == 0 ? (byte)0 : (byte)0x04;
                dstDoor._accessOptions |= (byte)((v8DoorData.DoorOptions >> 21) & 0x01) == 0 ? (byte)0 : (byte)0x08;
                dstDoor._accessOptions |= (byte)((v8DoorData.DoorOptions >> 36) & 0x01) == 0 ? (byte)0 : (byte)0x10;
                dstDoor._accessOptions |= (byte)((v8DoorData.DoorOptions >> 37) & 0x01) == 0 ? (byte)0 : (byte)0x20;
                dstDoor._accessOptions |= (byte)((v8DoorData.DoorOptions >> 6) & 0x01) == 0 ? (byte)0 : (byte)0x40;
                dstDoor._accessOptions |= (byte)((v8DoorData.DoorOptions >> 22) & 0x01) == 0 ? (byte)0 : (byte)0x80;
                dstDoor._accessOptions |= (byte)((v8DoorData.DoorOptions >> 48) & 0x01) == 0 ? (uint)0 : (uint)0x200;
                dstDoor._accessOptions |= (byte)((v8DoorData.DoorOptions >> 40) & 0x01) == 0 ? (uint)0 : (uint)0x10000;
                dstDoor._accessOptions |= (byte)((v8DoorData.DoorOptions >> 15) & 0x01) == 0 ? (uint)0 : (uint)0x20000;
                dstDoor._accessOptions |= (byte)((v8DoorData.DoorOptions >> 38) & 0x01) == 0 ? (uint)0 : (uint)0x800000;
                dstDoor._accessOptions |= (byte)((v8DoorData.DoorOptions >> 18) & 0x01) == 0 ? (uint)0 : (uint)0x400000;
                dstDoor._accessOptions |= (byte)((v8DoorData.DoorOptions >> 31) & 0x01) == 0 ? (uint)0 : (uint)0x200000;
                dstDoor._accessOptions |= (byte)((v8DoorData.DoorOptions >> 30) & 0x01) == 0 ? (uint)0 : (uint)0x100000;
                dstDoor._accessOptions |= (byte)((v8DoorData.DoorOptions >> 25) & 0x01) == 0 ? (uint)0 : (uint)0x080000;
                dstDoor._accessOptions |= (byte)((v8DoorData.DoorOptions >> 45) & 0x01) == 0 ? (uint)0 : (uint)0x040000;
                dstDoor._accessOptions |= (byte)((v8DoorData.DoorOptions >> 46) & 0x01) == 0 ? (uint)0 : (uint)0x1000000;

                dstDoor._egressTimezone = v8DoorData.EgressTimezone == null ? null : (ushort?)v8DoorData.EgressTimezone;
                dstDoor._egressType = (byte)((v8DoorData.DoorOptions >> 16) & 0x03);
                dstDoor._egressOptions = (byte)((v8DoorData.DoorOptions >> 13) & 0x01);
                dstDoor._egressOptions |= (byte)((v8DoorData.DoorOptions >> 24) & 0x01) == 0 ? (byte)0 : (byte)0x04;

                dstDoor._ledOption = (byte)((v8DoorData.DoorOptions >> 32) & 0x07);

                if (v8DoorData.InRegion != null)
                {
                    res.nacRegions.Add((int)v8DoorData.InRegion);
                }
                dstDoor._nacInRegion = v8DoorData.InRegion;

                if (v8DoorData.OutRegion != null)
                {
                    res.nacRegions.Add((int)v8DoorData.OutRegion);
                }
                dstDoor._nacOutRegion = v8DoorData.OutRegion;

                byte cardFormat = ConvertCardFormat(v8DoorData.CardFormat, "Door " + door.Address, umsDevice.DeviceUid, userId);
                dstDoor._doorIndex = (byte)(UidHelper.GetDeviceNumber(door.DeviceUid) - startDoorNo + 1); // 1..4

                // for DWI, based on 4DC readers with matching or relative address of the door, set LED option and update 4DC reader
                foreach (var rdr in res.readers)
                {
                    if (CheckReaderAddress(rdr._address, dstDoor._doorIndex, UidHelper.GetDeviceNumber(door.DeviceUid)))
                    {
                        rdr._ledOption = dstDoor._ledOption;
                        rdr._cardFormat = cardFormat;
                    }
                }

                int alarmGroup = v8DoorData.AlarmGroup;
                if (alarmGroup > 1)
                {
                    _warnings.Add($"Skipped Door {door.Address} - alarm group {alarmGroup}. Need to reconfig to use alarm control level.");
                }

                dstDoor._preferredCamera = v8DoorData.EventFlagTriggerData?.PreferredCamera;

                // for DWI, based on 4DC readers with matching or relative address of the door, set LED option and update ledmapping in 4DC reader
                int startingArea = srcData.V8ControllerOptions != null ? srcData.V8ControllerOptions.StartingArea : 1;
                for (int x = 0; x < v8DoorData.Areas.Count(); ++x)
                {
                    var areaByte = v8DoorData.Areas[x];
                    for (int idx = 0; idx < 8; ++idx)
                    {
                        if ((areaByte & (1 << idx)) != 0)
                        {
                            byte rdrArea = (byte)(1 + idx + x * 8 - startingArea);
                            if (rdrArea <= 15)
                            {
                                foreach (var rdr in res.readers)
                                {
                                    if (CheckReaderAddress(rdr._address, dstDoor._doorIndex, UidHelper.GetDeviceNumber(door.DeviceUid)))
                                    {
                                        rdr._ledMapping[rdrArea] = (byte)(rdrArea + startingArea);
                                    }
                                }
                            }
                        }
                    }
                }

                res.doors.Add(dstDoor);
            }

            return res;
        }

        /// <summary>
        /// Adds the NAC's assigned RASes (one per reader on addresses 1 to 16, valid bit set) and its
        /// regions (addresses from 1, one per region number the doors use) to the NAC config.
        /// </summary>
        private void BuildNacAssignedRases(ConversionData data)
        {
            foreach (var rdr in data.readers)
            {
                if (rdr._address <= 16)
                {
                    var nacRdr = new NacAssignedRasDto { Address = rdr._address, Name = "RAS " + rdr._address.ToString() };
                    nacRdr.DeviceModel = (ushort)DgpModel.DEVICE_MODEL_UNKNOWN;
                    nacRdr.Options = 1; //valid bit
                    data.nacConfig.NacAssignedRases.Add(nacRdr);
                }
            }

            int regionAddress = 1;
            foreach (var regionNo in data.nacRegions)
            {
                var nacRegion = new NacRegionDto { Address = regionAddress++ };
                nacRegion.RegionNumber = (byte)regionNo;
                data.nacConfig.NacRegions.Add(nacRegion);
            }
        }

        /// <summary>
        /// Adds the door/lift readers of one slot (1..4) of the converted controller: each reader
        /// whose address matches the slot becomes a door-lift reader under the NAC door or lift at
        /// nacChildAddress, numbered from 1.
        /// </summary>
        private async Task CreateReadersForSlotAsync(Device umsDevice, Device nacDevice, ConversionData data, int deviceNumber, byte readerSubDeviceAddress, int nacChildAddress, ConvertDeviceType targetType)
        {
            bool bTS1068 = targetType == ConvertDeviceType.DeviceTypeTs1068;
            int liftReaderNo = 1;   // reader no used by NAC config only
            int startRdrDoorNo = deviceNumber - readerSubDeviceAddress + 1;

            foreach (var rdr in data.readers)
            {
                if (CheckReaderAddress(rdr._address, readerSubDeviceAddress, deviceNumber))
                {
                    Device umsReader = new Device();

                    umsReader.TenantId = umsDevice.TenantId;
                    umsReader.ParentId = nacDevice.ParentId;  // parent device Id for reader
                    umsReader.Type = DeviceType.DoorLiftReader;
                    umsReader.Address = liftReaderNo++;
                    umsReader.DeviceUid = UidHelper.BuildDeviceUid(umsReader.Type, (int)umsReader.ParentId, nacChildAddress, (int)umsReader.Address);
                    umsReader.Name = "reader " + umsReader.Address;
                    umsReader.RegionId = umsDevice.RegionId;
                    umsReader.SiteId = umsDevice.SiteId;
                    umsReader.Enabled = umsDevice.Enabled;

                    var nacRdr = new NacDoorLiftReaderDto();
                    nacRdr.Address = rdr._address; // physical address
                    nacRdr.Name = umsReader.Name;
                    int rdrDevId = GetReaderDevice(nacRdr.Address, deviceNumber, startRdrDoorNo, bTS1068);
                    nacRdr.Bus = (byte)((rdrDevId >> 24) & 0xff);
                    nacRdr.SubAddress = (byte)((rdrDevId >> 16) & 0xff);
                    nacRdr.DeviceNumber = (ushort)(rdrDevId & 0xff);
                    nacRdr.ReaderOptions = (byte)((rdr._egress ? 0x8 : 0) |
                        (rdr._egress ? 0x4 : 0) | 0x2 |
                        ((nacRdr.Address >= 9 && nacRdr.Address <= 16) ? 0 : 1));
                    nacRdr.LcdRasLeds = new List<byte>();
                    for (int i = 0; i < 16; i++)
                    {
                        nacRdr.LcdRasLeds.Add(rdr._ledMapping[i]);
                    }
                    nacRdr.WiegandLedOptions = rdr._ledOption;
                    nacRdr.CardFormat = rdr._cardFormat;

                    await AddSubDeviceConfigAsync(umsReader, JsonSerializer.Serialize(nacRdr));
                }
            }
        }

        /// <summary>
        /// Stores the converted device (its new type and uid) and replaces its config data.
        /// </summary>
        private async Task UpdateSubDeviceConfigAsync(Device umsDevice, string configData)
        {
            await _deviceRepository.UpdateAsync(umsDevice);

            var umsConfig = await _deviceConfigRepository.FirstOrDefaultAsync(e => e.DeviceId == umsDevice.Id);
            if (umsConfig != null)
            {
                umsConfig.ConfigData = configData;
                await _deviceConfigRepository.UpdateAsync(umsConfig);
            }

            await CurrentUnitOfWork.SaveChangesAsync();
        }

        /// <summary>
        /// Saves a converted NAC's config (its regions, assigned RASes and DGPs as sub-devices) as
        /// an edited one is saved; userId is the operator who converts it.
        /// </summary>
        private Task SaveNacConfigDataAsync(Device umsDevice, NacConfigCombinedDto nacCombinedConfig, int userId)
        {
            return SaveNacConfigDataAsync(umsDevice, JsonSerializer.Serialize(nacCombinedConfig));
        }

        private NacDoorGroupedData V8Door2NacDoor(DoorInfo no)
        {
            var config = new NacDoorGroupedData();

            config.AccessOptionsData = new NacDoorAccessOptionsData();
            config.ShuntPassbackEgressData = new NacDoorShuntPassbackEgressData();
            config.HardwareOptionsData = new NacDoorHardwareOptionsData();
            config.AlarmControlData = new NacDoorAlarmControlData();
            config.EventFlagTriggerData = new DoorEventFlagTriggerData();

            config.AccessOptionsData.AccessTime = no._accessTime;
            config.AccessOptionsData.ExtendedAccessTime = no._longAccessTime;
            config.AccessOptionsData.LowSecurityTimezone = no._lowSecurityTzNo == null ? (ushort?)null : (ushort)no._lowSecurityTzNo;
            config.AccessOptionsData.OverrideTimezone = no._overrideTzNo == null ? (ushort?)null : (ushort)no._overrideTzNo;

            config.AccessOptionsData.DualCustodyTime = no._dualCustodyTime;
            config.AccessOptionsData.CardPinTime = no._cardAndPinTime;
            config.AccessOptionsData.AccessOptions = no._accessOptions;
            config.AccessOptionsData.RandomPercentage = no._randomPercentage;

            config.ShuntPassbackEgressData.ShuntType = no._shuntType;
            config.ShuntPassbackEgressData.ShuntTime = no._shuntTime;
            config.ShuntPassbackEgressData.ShuntOptions = no._shuntOptions;
            config.ShuntPassbackEgressData.ExtendedShuntTime = no._extendedShuntTime;
            config.ShuntPassbackEgressData.WarningTime = no._warningTime;
            config.ShuntPassbackEgressData.AntipassbackTime = no._antiPassBackTime;
            config.ShuntPassbackEgressData.Antipassback = no._antiPassBack;

            config.ShuntPassbackEgressData.NacInRegion = no._nacInRegion;
            config.ShuntPassbackEgressData.NacOutRegion = no._nacOutRegion;

            config.ShuntPassbackEgressData.EgressType = no._egressType;
            config.ShuntPassbackEgressData.EgressOptions = no._egressOptions;
            config.ShuntPassbackEgressData.EgressTimezone = no._egressTimezone;

            config.HardwareOptionsData.LockRelay1 = new NacMappingData(no._lockRelay);
            config.HardwareOptionsData.LockRelay2 = new NacMappingData(0);

            config.HardwareOptionsData.DoorInput1 = new NacMappingData(no._doorInput);
            config.HardwareOptionsData.EgressInput = new NacMappingData(no._egressInput);

            config.HardwareOptionsData.DOTLRelay = new NacMappingData(no._dotlRelay);
            config.HardwareOptionsData.WarningRelay = new NacMappingData(no._warningRelay);
            config.HardwareOptionsData.ForceRelay = new NacMappingData(no._forcedRelay);

            config.HardwareOptionsData.DoorInput2 = new NacMappingData(no._doorInput2);
            config.HardwareOptionsData.LocalInterlocks = no._localInterlocks;
            config.HardwareOptionsData.ExternalInterlockInput1 = new NacMappingData(no._extInterlock1);
            config.HardwareOptionsData.ExternalInterlockInput2 = new NacMappingData(no._extInterlock2);
            config.HardwareOptionsData.ExternalInterlockInput3 = new NacMappingData(no._extInterlock3);

            config.AlarmControlData.InReadersAlarmControlMode = no._alarmOption;
            config.AlarmControlData.AuthorisedRAS = no._authorisedRAS;
            config.AlarmControlData.AlarmControlOption = no._alarmControlOption;

            config.EventFlagTriggerData.PreferredCamera = no._preferredCamera;

            return config;
        }

        /// <summary>
        /// Builds a packed NAC device id as bus &lt;&lt; 24 | sub-address &lt;&lt; 16 | number. A
        /// reader whose address equals the door number sits at offset 0..3 of the door group. Any
        /// other reader is a RAS, so reader 5 gives 0x3050001.
        /// </summary>
        private int GetReaderDevice(int rdrAddress, int doorNo, int startDoorNo, bool bTS1067)
        {
            int dev;

            if (rdrAddress == doorNo)
            {
                int ofs = doorNo - startDoorNo; // 0..3
                if (bTS1067)
                {
                    dev = NAC_OnboardBase + ofs + 1;
                }
                else
                {
                    if (ofs < 2)
                    {
                        dev = NAC_AddressBase_DWI1 + ofs + 1;
                    }
                    else
                    {
                        dev = NAC_AddressBase_DWI2 + ofs - 1;
                    }
                }
            }
            else
            {
                dev = NAC_AddressBase_RAS + (rdrAddress << 16) + 1;
            }

            return dev;
        }
    }
}
