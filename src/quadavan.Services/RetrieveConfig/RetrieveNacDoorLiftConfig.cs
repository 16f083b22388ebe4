/*
 * Retrieves NAC door and lift configuration records from a panel and stores each as a door or lift
 * device. During the base retrieval, StoreRecord removes any device of the opposite type at the
 * same number, keeps the record's UID and saves the access options that decoding left in the
 * shared grouped object. ExecuteCommandAsync then walks those UIDs. It gives each one a fresh
 * grouped object seeded with its access options and runs door or lift sub-handlers that write into
 * that object, then fetches the readers. Record numbers become door numbers through the DGP's
 * first door, except on DGP 16.
 */
using Microsoft.EntityFrameworkCore;
using quadavan.Entities;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;

namespace quadavan.Services.RetrieveConfig
{
    internal class RetrieveNacDoorLiftConfig : RetrieveSubHeaderDeviceConfig
    {
        /// <summary>
        /// Holds the UIDs stored in the current run, in store order; ExecuteCommandAsync clears it
        /// first and walks it after the base retrieval.
        /// </summary>
        List<string> _retrievedDoorsLifts;

        /// <summary>
        /// One grouped object is shared by all sub-section handlers, so each adds its part to the
        /// same JSON. It is replaced for every device before that device's sections are fetched.
        /// </summary>
        NacDoorGroupedData _doorOptions;
        /// <summary>
        /// Replaced for each lift in the after-pass and handed to the lift option handlers, so
        /// their sections collect in one object.
        /// </summary>
        NacLiftGroupedData _liftOptions;
        /// <summary>
        /// Needed because _doorOptions.AccessOptionsData is overwritten by each record's decode;
        /// this keeps each UID's own section for the after-pass.
        /// </summary>
        Dictionary<string, NacDoorAccessOptionsData> _accessOptionsByUid;
        public RetrieveNacDoorLiftConfig(ICommsConnection commsConnection) :
            base(commsConnection, true)
        {
            _header = TecomProtocol.Header.NAC_DOOR_LIFT_CONFIG;
            _subHeader = TecomProtocol.SubHeader.NAC_DOOR_LIFT_CONFIG_ACCESS_OPTIONS;
            _retrievedDoorsLifts = new List<string>();
            _doorOptions = new NacDoorGroupedData();
            _liftOptions = new NacLiftGroupedData();
            _accessOptionsByUid = new Dictionary<string, NacDoorAccessOptionsData>();
            // A lift record sets this to false and any other record back to true.
            RetrieveEventFlagTrigger = true;
        }

        protected override string GetDeviceName(byte[] packet)
        {
            // The name field starts at byte 31, right after the last fixed field that DecodePacket
            // reads.
            return TcUtility.GetName(packet, 31, packet.Length);
        }

        /// <summary>
        /// Byte 4 is the assigned-device byte: 1 makes the record a lift, and any other value keeps
        /// the base type. Each call also sets RetrieveEventFlagTrigger for the record being
        /// handled.
        /// </summary>
        protected override DeviceType GetDeviceType(byte[] packet)
        {
            var deviceType = base.GetDeviceType(packet);
            int offset = 4;
            byte assignedDevice = TcUtility.GetByte(packet, ref offset);
            if (assignedDevice == 1)
            {
                deviceType = DeviceType.LIFT;
                RetrieveEventFlagTrigger = false;
            }
            else
            {
                RetrieveEventFlagTrigger = true;
            }
            return deviceType;
        }

        /// <summary>
        /// For DGP 16 the record number is the door number. Otherwise it is offset from the DGP's
        /// first door: if NacStartDoorNo returns S, record 3 becomes door S + 2.
        /// </summary>
        protected override string GetDeviceUid(DeviceType deviceType, int recordNo)
        {
            var dgpNumber = UidHelper.GetParentNumber(_msg.StartUid);
            int doorNumber = recordNo;
            if (dgpNumber != 16)
            {
                doorNumber = ServiceCoreConsts.NacStartDoorNo(dgpNumber) + (recordNo - 1);
            }
            return UidHelper.BuildDeviceUid(deviceType, _controllerData.Id, doorNumber);
        }


        protected override async Task StoreRecord(byte[] packet, int recordNo)
        {
            // A record whose type changed between door and lift would otherwise leave a device of
            // the old type at the same number, so that device is looked up and removed. Any type
            // other than DOOR is checked against DOOR.
            var deviceType = GetDeviceType(packet);
            var availableDevice = deviceType == DeviceType.DOOR ? DeviceType.LIFT : DeviceType.DOOR;
            var checkUid = GetDeviceUid(availableDevice, recordNo);
            var device = await _dbContext.Devices.FirstOrDefaultAsync(item => item.DeviceUid == checkUid && !item.IsDeleted);
            if (device != null)
            {
                _dbContext.Remove(device);
            }

            _retrievedDoorsLifts.Add(GetDeviceUid(deviceType, recordNo));
            await base.StoreRecord(packet, recordNo);
            // This is read after the base store, when _doorOptions.AccessOptionsData holds this
            // record's decoded section. The after-pass needs the copy because later records
            // overwrite it.
            _accessOptionsByUid[GetDeviceUid(deviceType, recordNo)] = _doorOptions.AccessOptionsData;
        }

        protected override string DecodePacket(byte[] packet)
        {
            var accessOptionsData = new NacDoorAccessOptionsData();
            // Starts at 5 because byte 4 is the assigned-device byte read in GetDeviceType.
            int offset = 5;

            accessOptionsData.AccessTime = TcUtility.GetUInt16(packet, ref offset); //bytes 6-7
            accessOptionsData.ExtendedAccessTime = TcUtility.GetUInt16(packet, ref offset); //bytes 8-9
            accessOptionsData.AccessOptions = TcUtility.GetUInt16(packet, ref offset); // bytes 10-11 bytes1-8
            accessOptionsData.DualCustodyTime = TcUtility.GetUInt16(packet, ref offset); // bytes 12-13
            accessOptionsData.CardPinTime = TcUtility.GetUInt16(packet, ref offset); // bytes 14-15
            accessOptionsData.RollerDoorUpTime = TcUtility.GetUInt16(packet, ref offset); // bytes 16-17
            accessOptionsData.RollerDoorDownTime = TcUtility.GetUInt16(packet, ref offset); // bytes 18-19
            accessOptionsData.PreLockTime = TcUtility.GetUInt16(packet, ref offset); // bytes 20-21
            accessOptionsData.PostLockTime = TcUtility.GetUInt16(packet, ref offset); //bytes 22-23

            // AccessOptions is built from three places: the 16-bit field gives bits 0-15, this
            // byte gives bits 16-23 and the optional trailing byte gives bits 24-31. With 0x0102,
            // 0x05 and 0x01 the result is 0x01050102.
            var accessOptions = (uint)TcUtility.GetByte(packet, ref offset); //byte 24 12 to 19
            accessOptionsData.AccessOptions |= (accessOptions << 16); //bits should be towards the end

            var overrideTimezone = TcUtility.GetUInt16(packet, ref offset);
            // 0xFFFF means no timezone and is stored as null; any other value is kept.
            accessOptionsData.OverrideTimezone = overrideTimezone == UInt16.MaxValue ? null : overrideTimezone;
            accessOptionsData.RandomPercentage = TcUtility.GetByte(packet, ref offset); //bytes 27
            accessOptionsData.RandomLockoutTime = TcUtility.GetUInt16(packet, ref offset); //bytes 28-29
            var lowSecurityTimezone = TcUtility.GetUInt16(packet, ref offset); //bytes 30-31
            accessOptionsData.LowSecurityTimezone = lowSecurityTimezone == UInt16.MaxValue ? null : lowSecurityTimezone;

            // Offset is 31 here, where the name begins. Skipping 30 bytes lands on 61, and the
            // extra options byte is read only when the packet is longer than 61 bytes, so shorter
            // records leave bits 24-31 clear.
            offset = offset + 30;
            if (packet.Length > offset)
            {
                var accessOptions2 = (uint)TcUtility.GetByte(packet, ref offset);
                accessOptionsData.AccessOptions |= (accessOptions2 << 24); //doors have extra options
            }

            _doorOptions.AccessOptionsData = accessOptionsData;
            // The whole shared object is serialized, so this JSON has the same shape that the
            // later section handlers extend.
            return System.Text.Json.JsonSerializer.Serialize(_doorOptions);
        }

        public override async Task<ErrorCode> ExecuteCommandAsync()
        {
            // Cleared first so a reused instance does not carry UIDs or access options from an
            // earlier run.
            _retrievedDoorsLifts.Clear();
            _accessOptionsByUid.Clear();
            var errorCode = await base.ExecuteCommandAsync();
            if (errorCode == ErrorCode.SUCCESS)
            {
                // The after-pass runs only when the base retrieval succeeded.
                foreach (var retrievedDoorUid in _retrievedDoorsLifts)
                {
                    var deviceType = UidHelper.GetDeviceType(retrievedDoorUid);
                    _accessOptionsByUid.TryGetValue(retrievedDoorUid, out var accessOptionsData);
                    // A fresh object per device keeps the previous device's sections out. If no
                    // access options were kept for the UID, the object starts with null there.
                    _doorOptions = new NacDoorGroupedData { AccessOptionsData = accessOptionsData };
                    // Event flag data is fetched only while no step has failed. At this point
                    // errorCode holds the first failure, if any.
                    if (deviceType == DeviceType.DOOR && errorCode == ErrorCode.SUCCESS)
                    {
                        errorCode = await RetrieveDoorEventFlagTriggerData();
                    }

                    // These handlers run in this order on the same _doorOptions, so the JSON of
                    // each includes the sections set before it, event flag data included. They
                    // return no error code, so only the event flag and reader steps affect the
                    // result.
                    if (deviceType == DeviceType.DOOR)
                    {
                        await RetrieveShuntPassbackEgressData(retrievedDoorUid);
                        await RetrieveHardwareOptionsData(retrievedDoorUid);
                        await RetrieveAlarmControlData(retrievedDoorUid);
                        await RetrieveOverrideTzData(retrievedDoorUid);
                    }
                    else
                    {
                        // Lifts take the access options section that decoding stored for this
                        // record.
                        _liftOptions = new NacLiftGroupedData { AccessOptionsData = accessOptionsData };
                        await RetrieveLiftGeneralData(retrievedDoorUid);
                        await RetrieveLiftHLLOptionsData(retrievedDoorUid);
                        await RetrieveLiftOverrideData(retrievedDoorUid);
                        // The floor mapping steps run their own handlers over a range of
                        // sub-devices and are not given _liftOptions.
                        await RetrieveNacLiftFloorInputMappingData(retrievedDoorUid);
                        await RetrieveNacLiftFloorOutputMappingData(retrievedDoorUid);
                    }

                    // Readers are fetched for doors and lifts alike. Their result is kept only while
                    // no earlier step has failed, so the first failure is returned.
                    var readersResult = await RetrieveReaders(retrievedDoorUid);
                    if (errorCode == ErrorCode.SUCCESS)
                    {
                        errorCode = readersResult;
                    }
                }
            }
            return errorCode;
        }

        protected override void RemoveRequestListNotInPanel()
        {
            // _requestList holds record numbers. Each is mapped to both its door UID and its lift
            // UID because the stored device may be either.
            if (_requestList.Count > 0)
            {
                List<string> doorDevices = new List<string>();
                foreach (var item in _requestList)
                {
                    var doorUid = GetDeviceUid(DeviceType.DOOR, item);
                    var liftUid = GetDeviceUid(DeviceType.LIFT, item);
                    // Only the first matching device per record number is removed, together with
                    // its reader and floor mapping sub-devices; changes are saved after each
                    // device.
                    var device = _dbContext.Devices
                        .FirstOrDefault(x => x.DeviceUid == doorUid || x.DeviceUid == liftUid);
                    if (device != null)
                    {
                        doorDevices.Add(device.DeviceUid);
                        DeleteSubDevices(device, DeviceType.NAC_RDR_SUB);
                        DeleteSubDevices(device, DeviceType.NAC_LIFTFLOORINPUTMAPPING);
                        DeleteSubDevices(device, DeviceType.NAC_LIFTFLOOROUTPUTMAPPING);

                        _dbContext.Remove(device);
                        _dbContext.SaveChanges();
                    }
                }

                if (doorDevices.Count > 0)
                {
                    // Map references are cleared in one call for all removed UIDs.
                    DeleteMapReferences(doorDevices);
                }
            }
        }
        private async Task RetrieveShuntPassbackEgressData(string deviceUid)
        {
            var handler = new RetrieveNacDoorShuntPassbackEgressConfig(this._commsConnection);
            await RetrieveNacDoorLiftSubTypeOptions(handler, deviceUid);
        }

        private async Task RetrieveHardwareOptionsData(string deviceUid)
        {
            var handler = new RetrieveNacDoorLiftHardwareOptionsConfig(this._commsConnection);
            await RetrieveNacDoorLiftSubTypeOptions(handler, deviceUid);
        }

        private async Task RetrieveAlarmControlData(string deviceUid)
        {
            var handler = new RetrieveNacDoorLiftAlarmControlConfig(this._commsConnection);
            await RetrieveNacDoorLiftSubTypeOptions(handler, deviceUid);
        }

        /// <summary>
        /// Two user-defined timezone sections are fetched, the second through the TZ2 sub-header,
        /// and both write into the current _doorOptions.
        /// </summary>
        private async Task RetrieveOverrideTzData(string deviceUid)
        {
            var handler = new RetrieveNacDoorUserDefinedTzConfig(this._commsConnection);
            await RetrieveNacDoorLiftSubTypeOptions(handler, deviceUid);

            handler = new RetrieveNacDoorUserDefinedTzConfig(TecomProtocol.SubHeader.NAC_DOOR_LIFT_CONFIG_USER_DEFINED_TZ2, this._commsConnection);
            await RetrieveNacDoorLiftSubTypeOptions(handler, deviceUid);
        }

        private async Task RetrieveLiftGeneralData(string deviceUid)
        {
            var handler = new RetrieveNacLiftGeneralOptionsConfig(this._commsConnection);
            await RetrieveNacDoorLiftSubTypeOptions(handler, deviceUid, DeviceType.LIFT);
        }

        private async Task RetrieveLiftHLLOptionsData(string deviceUid)
        {
            var handler = new RetrieveNacLiftHLLOptionsConfig(this._commsConnection);
            await RetrieveNacDoorLiftSubTypeOptions(handler, deviceUid, DeviceType.LIFT);
        }

        /// <summary>
        /// Two override sections, USERDEFINED1 then USERDEFINED2, are fetched into the current
        /// _liftOptions.
        /// </summary>
        private async Task RetrieveLiftOverrideData(string deviceUid)
        {
            var handler = new RetrieveNacLiftUserDefinedOverrideConfig(SubHeader.NAC_DOOR_LIFT_ASSIGNED_LIFT_USERDEFINED1, this._commsConnection);
            await RetrieveNacDoorLiftSubTypeOptions(handler, deviceUid, DeviceType.LIFT);

            handler = new RetrieveNacLiftUserDefinedOverrideConfig(SubHeader.NAC_DOOR_LIFT_ASSIGNED_LIFT_USERDEFINED2, this._commsConnection);
            await RetrieveNacDoorLiftSubTypeOptions(handler, deviceUid, DeviceType.LIFT);
        }

        /// <summary>
        /// Sub-device numbers run from 1 to the model's maximum floor count under this lift's
        /// device number, so one handler run covers every floor.
        /// </summary>
        private async Task RetrieveNacLiftFloorInputMappingData(string deviceUid)
        {
            var handler = new RetrieveNacLiftFloorInputMappingConfig(this._commsConnection);
            int deviceNumber = UidHelper.GetDeviceNumber(deviceUid);
            var limitInfo = ServiceResourceManager.GetModelSupportLimitsInfo(_controllerData.Model);
            var maxDevices = limitInfo.Max[DeviceType.FLOOR];
            await handler.SetParameterAsync(new RetrieveDeviceMsg
            {
                StartUid = UidHelper.BuildDeviceUid(DeviceType.NAC_LIFTFLOORINPUTMAPPING, _controllerData.Id, deviceNumber, 1),
                EndUid = UidHelper.BuildDeviceUid(DeviceType.NAC_LIFTFLOORINPUTMAPPING, _controllerData.Id, deviceNumber, maxDevices)
            });
            // The DGP number comes from this command's start UID, as it does for the other
            // sub-handlers.
            handler.DgpNumber = UidHelper.GetParentNumber(_msg.StartUid);
            await handler.ExecuteCommandAsync();
        }

        /// <summary>
        /// Works like the input mapping method above, for output mapping sub-devices.
        /// </summary>
        private async Task RetrieveNacLiftFloorOutputMappingData(string deviceUid)
        {
            var handler = new RetrieveNacLiftFloorOutputMappingConfig(this._commsConnection);
            int deviceNumber = UidHelper.GetDeviceNumber(deviceUid);
            var limitInfo = ServiceResourceManager.GetModelSupportLimitsInfo(_controllerData.Model);
            var maxDevices = limitInfo.Max[DeviceType.FLOOR];
            await handler.SetParameterAsync(new RetrieveDeviceMsg
            {
                StartUid = UidHelper.BuildDeviceUid(DeviceType.NAC_LIFTFLOOROUTPUTMAPPING, _controllerData.Id, deviceNumber, 1),
                EndUid = UidHelper.BuildDeviceUid(DeviceType.NAC_LIFTFLOOROUTPUTMAPPING, _controllerData.Id, deviceNumber, maxDevices)
            });
            handler.DgpNumber = UidHelper.GetParentNumber(_msg.StartUid);
            await handler.ExecuteCommandAsync();
        }

        /// <summary>
        /// Converts the device number back to its index within the DGP and asks for a single UID,
        /// with start equal to end, built from the DGP number and that index. The handler runs only
        /// when the UID's type matches deviceType, so a door helper skips lifts. The matching
        /// grouped object is handed over so the handler adds its section to it.
        /// </summary>
        private async Task RetrieveNacDoorLiftSubTypeOptions(RetrieveNacDoorLiftOptionsConfig handler, string deviceUid, DeviceType deviceType = DeviceType.DOOR)
        {
            int deviceNumber = UidHelper.GetDeviceNumber(deviceUid);

            var dgpNumber = UidHelper.GetParentNumber(_msg.StartUid);
            // GetDoorIndexForNac reverses GetDeviceUid: with DGP start S, door S + 2 gives index
            // 3.
            var doorNumber = GetDoorIndexForNac(deviceNumber, dgpNumber);

            if (UidHelper.GetDeviceType(deviceUid) == deviceType)
            {
                await handler.SetParameterAsync(new RetrieveDeviceMsg
                {
                    StartUid = UidHelper.BuildDeviceUid(deviceType, _controllerData.Id, dgpNumber, doorNumber),
                    EndUid = UidHelper.BuildDeviceUid(deviceType, _controllerData.Id, dgpNumber, doorNumber)
                });
                handler.DgpNumber = dgpNumber;
                if (deviceType == DeviceType.DOOR)
                {
                    handler.CombinedDoorOptions = _doorOptions;
                }
                else
                {
                    handler.CombinedLiftOptions = _liftOptions;
                }

                await handler.ExecuteCommandAsync();
            }
        }

        /// <summary>
        /// Asks for reader sub-devices 1 to 6 under the device number and returns the handler's
        /// error code. ExecuteCommandAsync keeps that code only when nothing failed earlier.
        /// </summary>
        private async Task<ErrorCode> RetrieveReaders(string deviceUid)
        {
            RetrieveNacDoorLiftReadersConfig handler = new RetrieveNacDoorLiftReadersConfig(_commsConnection);

            var doorNo = UidHelper.GetDeviceNumber(deviceUid);
            await handler.SetParameterAsync(new RetrieveDeviceMsg
            {
                StartUid = UidHelper.BuildDeviceUid(DeviceType.NAC_RDR_SUB, _controllerData.Id, doorNo, 1),
                EndUid = UidHelper.BuildDeviceUid(DeviceType.NAC_RDR_SUB, _controllerData.Id, doorNo, 6)
            });

            handler.DgpNumber = UidHelper.GetParentNumber(_msg.StartUid);

            return await handler.ExecuteCommandAsync();
        }

        /// <summary>
        /// Puts event flag data into the current _doorOptions, which the after-pass has just
        /// replaced for this door, so it joins that door's grouped JSON.
        /// </summary>
        protected override void UpdateDoorEventFlagTriggerData(DoorEventFlagTriggerData doorEventFlagTrigerData, int d)
        {
            _doorOptions.EventFlagTriggerData = doorEventFlagTrigerData;
        }

        /// <summary>
        /// Returns doorNo unchanged for DGP 16, or when the command's start UID is neither a door
        /// nor a lift. Otherwise it subtracts the DGP's first door and adds 1.
        /// </summary>
        private int GetDoorIndexForNac(int doorNo, int dgpNo)
        {
            if (dgpNo != 16)
            {
                var deviceType = UidHelper.GetDeviceType(_msg.StartUid);
                if (deviceType == DeviceType.DOOR || deviceType == DeviceType.LIFT)
                {
                    var startNacDoor = ServiceCoreConsts.NacStartDoorNo(dgpNo);
                    return doorNo - startNacDoor + 1;
                }
            }

            return doorNo;
        }
    }
}
