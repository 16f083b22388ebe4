/*
 * Reads door and lift default options from the panel one record at a time, then fetches each
 * stored door's or lift's further option groups and its readers. A type byte in each record
 * decides whether it becomes a door or a lift, and storing it removes any live device of the other
 * type under the same number. DecodePacket writes access options into the shared _doorOptions
 * object, and StoreRecord copies them per UID so each lift can get its own back later. After the
 * base retrieval succeeds, ExecuteCommandAsync walks the stored UIDs in order and hands
 * _doorOptions or _liftOptions to per-subheader handlers, each of which fills in its own part.
 */
using TecomProtocol = quadavan.ServiceCore.Shared.TecomProtocol;
using System.Linq.Expressions;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using quadavan.Entities;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.ServiceCore.Messages;
using ValueType = quadavan.ServiceCommon.Shared.ValueType;

namespace quadavan.Services.RetrieveConfig;

internal class RetrieveNacDoorLiftConfig : RetrieveSubHeaderDeviceConfig
{
    /// <summary>
    /// UIDs stored during the current ExecuteCommandAsync run, in the order their records were
    /// stored.
    /// </summary>
    private List<string> _retrievedDoorsLifts;
    /// <summary>
    /// Grouped door options shared with every door sub-handler; each decoder sets its own part and
    /// serializes the whole object, so the JSON carries whatever parts are currently set on it.
    /// </summary>
    private NacDoorGroupedData _doorOptions;
    /// <summary>
    /// Grouped lift options handed to lift sub-handlers; its access options are reloaded from
    /// _accessOptionsByUid before each lift's handlers run.
    /// </summary>
    private NacLiftGroupedData _liftOptions;
    /// <summary>
    /// Access options for each stored record, keyed by device UID, because
    /// _doorOptions.AccessOptionsData is replaced when the next record is decoded.
    /// </summary>
    private Dictionary<string, NacDoorAccessOptionsData> _accessOptionsByUid;

    public RetrieveNacDoorLiftConfig(ICommsConnection commsConnection) :
        base(commsConnection, true)
    {
        _header = TecomProtocol.Header.Status;
        _subHeader = TecomProtocol.SubHeader.DoorDefaultOptions;
        _retrievedDoorsLifts = new List<string>();
        _doorOptions = new NacDoorGroupedData();
        _liftOptions = new NacLiftGroupedData();
        _accessOptionsByUid = new Dictionary<string, NacDoorAccessOptionsData>();
        RetrieveEventFlagTrigger = true;
    }

    protected override string GetDeviceName(byte[] packet)
    {
        // The name is a 30-byte field at packet offset 31.
        return TcUtility.GetName(packet, 31, 30);
    }

    protected override DeviceType GetDeviceType(byte[] packet)
    {
        var deviceType = base.GetDeviceType(packet);
        var offset = 4;
        var liftDeviceTypeData = TcUtility.GetByte(packet, ref offset);
        // A byte value of 1 at offset 4 marks the record as a lift. Lifts never fetch door event
        // flag triggers, so that retrieval is switched off here and back on for other records.
        if (liftDeviceTypeData == 1)
        {
            deviceType = DeviceType.Lift;
            RetrieveEventFlagTrigger = false;
        }
        else
        {
            RetrieveEventFlagTrigger = true;
        }

        return deviceType;
    }

    /// <summary>
    /// Maps a record number within this DGP to a controller-wide door or lift number. DGP 16 uses
    /// record numbers as they are; any other DGP owns a block of four starting at 17, so DGP 2
    /// record 3 gives (2-1)*4 + 17 + 2 = 23.
    /// </summary>
    protected override string GetDeviceUid(DeviceType deviceType, int recordNo)
    {
        var dgp = UidHelper.GetParentNumber(_msg.StartUid);
        var doorLiftNo = recordNo;
        if (dgp != 16)
        {
            doorLiftNo = ((dgp - 1) * 4) + 17 + (recordNo - 1);
        }

        return UidHelper.BuildDeviceUid(deviceType, _controllerData.Id, doorLiftNo);
    }

    protected override async Task StoreRecord(byte[] packet, int recordNo)
    {
        // GetDeviceType also sets RetrieveEventFlagTrigger for this record before the base store
        // runs.
        var deviceType = GetDeviceType(packet);
        var otherDeviceType = deviceType == DeviceType.Door ? DeviceType.Lift : DeviceType.Door;
        // A number holds a door or a lift, not both: if the panel now reports a door, a
        // non-deleted lift with the same number is removed, and the other way round. Remove only
        // marks the entity in the EF context; nothing is saved here.
        var checkUid = GetDeviceUid(otherDeviceType, recordNo);
        var deviceWithCheckUid = await _dbContext.Devices.FirstOrDefaultAsync(item => item.DeviceUid == checkUid && !item.IsDeleted);
        if (deviceWithCheckUid != null)
        {
            _dbContext.Devices.Remove(deviceWithCheckUid);
        }
        _retrievedDoorsLifts.Add(GetDeviceUid(deviceType, recordNo));
        await base.StoreRecord(packet, recordNo);
        // Copied after the base store; the next record's decode replaces
        // _doorOptions.AccessOptionsData, so this dictionary keeps each UID's own access options
        // for the lift pass in ExecuteCommandAsync.
        _accessOptionsByUid[GetDeviceUid(deviceType, recordNo)] = _doorOptions.AccessOptionsData;
    }

    protected override string DecodePacket(byte[] packet)
    {
        var doorAccessOptionsData = new NacDoorAccessOptionsData();
        // Fields are read in the fixed order below, each read advancing offset.
        var offset = 5;
        doorAccessOptionsData.AccessTime = TcUtility.GetUInt16(packet, ref offset);
        doorAccessOptionsData.ExtendedAccessTime = TcUtility.GetUInt16(packet, ref offset);
        doorAccessOptionsData.AccessOptions = TcUtility.GetUInt16(packet, ref offset);
        doorAccessOptionsData.DualCustodyTime = TcUtility.GetUInt16(packet, ref offset);
        doorAccessOptionsData.CardPinTime = TcUtility.GetUInt16(packet, ref offset);
        doorAccessOptionsData.RollerDoorUpTime = TcUtility.GetUInt16(packet, ref offset);
        doorAccessOptionsData.RollerDoorDownTime = TcUtility.GetUInt16(packet, ref offset);
        doorAccessOptionsData.PreLockTime = TcUtility.GetUInt16(packet, ref offset);
        doorAccessOptionsData.PostLockTime = TcUtility.GetUInt16(packet, ref offset);
        // The byte after the nine 16-bit fields fills bits 16 to 23 of AccessOptions: a value of
        // 0x0012 read earlier and a byte of 0x03 give 0x00030012.
        var accessOptionsData = TcUtility.GetByte(packet, ref offset);
        doorAccessOptionsData.AccessOptions |= (uint)(accessOptionsData << 16);
        var overrideTz = TcUtility.GetUInt16(packet, ref offset);
        // 0xFFFF means no timezone and is stored as null; any other value is kept.
        doorAccessOptionsData.OverrideTimezone =
            overrideTz != ushort.MaxValue ? overrideTz : null;
        doorAccessOptionsData.RandomPercentage = TcUtility.GetByte(packet, ref offset);
        doorAccessOptionsData.RandomLockoutTime = TcUtility.GetUInt16(packet, ref offset);
        var lowSecurityTz = TcUtility.GetUInt16(packet, ref offset);
        doorAccessOptionsData.LowSecurityTimezone =
            lowSecurityTz != ushort.MaxValue ? lowSecurityTz : null;
        // Skips a 30-byte block, the same length as the name GetDeviceName reads.
        offset += 30;
        // Shorter packets end before this byte and leave bits 24 to 31 of AccessOptions zero; when
        // present it fills those bits, so 0x01 adds 0x01000000.
        if (packet.Length > offset)
        {
            var accessOptionsData2 = TcUtility.GetByte(packet, ref offset);
            doorAccessOptionsData.AccessOptions |= (uint)(accessOptionsData2 << 24);
        }

        _doorOptions.AccessOptionsData = doorAccessOptionsData;
        // Serializes the whole grouped object, including any event flag or sub-option parts
        // already set on it.
        return JsonSerializer.Serialize(_doorOptions);
    }

    public override async Task<ErrorCode> ExecuteCommandAsync()
    {
        // Both collections are per run; clearing them first keeps UIDs from a previous run out of
        // the follow-up passes.
        _retrievedDoorsLifts.Clear();
        _accessOptionsByUid.Clear();
        var result = await base.ExecuteCommandAsync();
        if (result == ErrorCode.NoError)
        {
            foreach (var doorLift in _retrievedDoorsLifts)
            {
                var deviceType = UidHelper.GetDeviceType(doorLift);
                // Event flag triggers are fetched only for doors and only while no failure has
                // been recorded; once one fails, later doors skip this step but still get their
                // other options and readers.
                if (deviceType == DeviceType.Door && result == ErrorCode.NoError)
                {
                    result = await RetrieveDoorEventFlagTriggerData();
                }

                if (deviceType == DeviceType.Door)
                {
                    // These handlers share _doorOptions, so event flag data stored through
                    // UpdateDoorEventFlagTriggerData is part of what they serialize. Their own
                    // results are not checked.
                    await RetrieveShuntPassbackEgressData(doorLift);
                    await RetrieveHardwareOptionsData(doorLift);
                    await RetrieveAlarmControlData(doorLift);
                    await RetrieveOverrideTzData(doorLift);
                }
                else
                {
                    // Every UID in _retrievedDoorsLifts got an entry in StoreRecord, so this gives
                    // the lift its own access options rather than the last ones decoded.
                    _liftOptions.AccessOptionsData = _accessOptionsByUid[doorLift];
                    await RetrieveLiftGeneralData(doorLift);
                    await RetrieveLiftHLLOptionsData(doorLift);
                    await RetrieveLiftOverrideData(doorLift);
                    await RetrieveNacLiftFloorInputMappingData(doorLift);
                    await RetrieveNacLiftFloorOutputMappingData(doorLift);
                }

                // The reader result is kept only while no earlier failure has been recorded, so
                // the first failure decides the return value.
                var readerResult = await RetrieveReaders(doorLift);
                if (result == ErrorCode.NoError)
                {
                    result = readerResult;
                }
            }
        }

        return result;
    }

    /// <summary>
    /// For each number in _requestList, deletes the first device with either the door or the lift
    /// UID for that number, along with its readers and door input and output functions, saving
    /// after each one. The collected UIDs then go to DeleteMapReferences in a single call.
    /// </summary>
    protected override void RemoveRequestListNotInPanel()
    {
        if (_requestList.Count > 0)
        {
            var allDeletedDeviceUids = new List<string>();
            foreach (var number in _requestList)
            {
                var doorUid = GetDeviceUid(DeviceType.Door, number);
                var liftUid = GetDeviceUid(DeviceType.Lift, number);
                var existingDoorLift = _dbContext.Devices.FirstOrDefault(x => x.DeviceUid == doorUid || x.DeviceUid == liftUid);
                if (existingDoorLift != null)
                {
                    allDeletedDeviceUids.Add(existingDoorLift.DeviceUid);
                    DeleteSubDevices(existingDoorLift, DeviceType.Reader);
                    DeleteSubDevices(existingDoorLift, DeviceType.DoorInputFunction);
                    DeleteSubDevices(existingDoorLift, DeviceType.DoorOutputFunction);
                    _dbContext.Devices.Remove(existingDoorLift);
                    _dbContext.SaveChanges();
                }
            }

            if (allDeletedDeviceUids.Count > 0)
            {
                DeleteMapReferences(allDeletedDeviceUids);
            }
        }
    }

    private async Task RetrieveShuntPassbackEgressData(string deviceUid)
    {
        var handler = new RetrieveNacDoorShuntPassbackEgressConfig(_commsConnection);
        await RetrieveNacDoorLiftSubTypeOptions(handler, deviceUid);
    }

    private async Task RetrieveHardwareOptionsData(string deviceUid)
    {
        var handler = new RetrieveNacDoorLiftHardwareOptionsConfig(_commsConnection);
        await RetrieveNacDoorLiftSubTypeOptions(handler, deviceUid);
    }

    private async Task RetrieveAlarmControlData(string deviceUid)
    {
        var handler = new RetrieveNacDoorLiftAlarmControlConfig(_commsConnection);
        await RetrieveNacDoorLiftSubTypeOptions(handler, deviceUid);
    }

    /// <summary>
    /// Two passes with the same handler type: the default subheader first, then the low security
    /// timezone subheader.
    /// </summary>
    private async Task RetrieveOverrideTzData(string deviceUid)
    {
        var handler = new RetrieveNacDoorUserDefinedTzConfig(_commsConnection);
        await RetrieveNacDoorLiftSubTypeOptions(handler, deviceUid);
        handler = new RetrieveNacDoorUserDefinedTzConfig(TecomProtocol.SubHeader.DoorLowSecurityTzsOptions,
            _commsConnection);
        await RetrieveNacDoorLiftSubTypeOptions(handler, deviceUid);
    }

    private async Task RetrieveLiftGeneralData(string deviceUid)
    {
        var handler = new RetrieveNacLiftGeneralOptionsConfig(_commsConnection);
        await RetrieveNacDoorLiftSubTypeOptions(handler, deviceUid, DeviceType.Lift);
    }

    private async Task RetrieveLiftHLLOptionsData(string deviceUid)
    {
        var handler = new RetrieveNacLiftHLLOptionsConfig(_commsConnection);
        await RetrieveNacDoorLiftSubTypeOptions(handler, deviceUid, DeviceType.Lift);
    }

    private async Task RetrieveLiftOverrideData(string deviceUid)
    {
        // Floor timezones and override timezones come from separate subheaders, read in turn.
        var handler = new RetrieveNacLiftUserDefinedOverrideConfig(TecomProtocol.SubHeader.LiftOverrideFloorTzsOptions,
            _commsConnection);
        await RetrieveNacDoorLiftSubTypeOptions(handler, deviceUid, DeviceType.Lift);
        handler = new RetrieveNacLiftUserDefinedOverrideConfig(TecomProtocol.SubHeader.LiftOverrideTzsOptions,
            _commsConnection);
        await RetrieveNacDoorLiftSubTypeOptions(handler, deviceUid, DeviceType.Lift);
    }

    /// <summary>
    /// Requests input function slots 1 up to the model's LiftInputFunction limit, built as
    /// DoorInputFunction UIDs with the lift number as parent.
    /// </summary>
    private async Task RetrieveNacLiftFloorInputMappingData(string deviceUid)
    {
        var handler = new RetrieveNacLiftFloorInputMappingConfig(_commsConnection);
        var liftNo = UidHelper.GetDeviceNumber(deviceUid);
        var liftMaximumCount =
            ServiceResourceManager.GetModelSupportLimitsInfo(_controllerData.Model)
                .Max[DeviceType.LiftInputFunction];
        await handler.SetParameterAsync(new RetrieveDeviceMsg()
        {
            StartUid =
                UidHelper.BuildDeviceUid(DeviceType.DoorInputFunction, _controllerData.Id, liftNo, 1),
            EndUid = UidHelper.BuildDeviceUid(DeviceType.DoorInputFunction, _controllerData.Id, liftNo,
                liftMaximumCount)
        });
        handler.DgpNumber = UidHelper.GetParentNumber(_msg.StartUid);
        await handler.ExecuteCommandAsync();
    }

    /// <summary>
    /// Same slot range as the input mapping, upper bound taken from the model's LiftInputFunction
    /// limit, but built as DoorOutputFunction UIDs.
    /// </summary>
    private async Task RetrieveNacLiftFloorOutputMappingData(string deviceUid)
    {
        var handler = new RetrieveNacLiftFloorOutputMappingConfig(_commsConnection);
        var liftNo = UidHelper.GetDeviceNumber(deviceUid);
        var liftMaximumCount =
            ServiceResourceManager.GetModelSupportLimitsInfo(_controllerData.Model)
                .Max[DeviceType.LiftInputFunction];
        await handler.SetParameterAsync(new RetrieveDeviceMsg()
        {
            StartUid =
                UidHelper.BuildDeviceUid(DeviceType.DoorOutputFunction, _controllerData.Id, liftNo, 1),
            EndUid = UidHelper.BuildDeviceUid(DeviceType.DoorOutputFunction, _controllerData.Id, liftNo,
                liftMaximumCount)
        });
        handler.DgpNumber = UidHelper.GetParentNumber(_msg.StartUid);
        await handler.ExecuteCommandAsync();
    }

    /// <summary>
    /// Runs one sub-option handler for a single door or lift. The controller-wide number is turned
    /// back into an index within the DGP, and start and end UIDs are equal so only that record is
    /// requested. Nothing happens when the UID's type differs from deviceType, which defaults to
    /// Door.
    /// </summary>
    private async Task RetrieveNacDoorLiftSubTypeOptions(RetrieveNacDoorLiftOptionsConfig handler, string deviceUid,
        DeviceType deviceType = DeviceType.Door)
    {
        var doorLiftNo = UidHelper.GetDeviceNumber(deviceUid);
        var dgpNo = UidHelper.GetParentNumber(_msg.StartUid);
        var doorNos = GetDoorIndexForNac(doorLiftNo, dgpNo);
        if (UidHelper.GetDeviceType(deviceUid) == deviceType)
        {
            await handler.SetParameterAsync(new RetrieveDeviceMsg()
            {
                StartUid =
                    UidHelper.BuildDeviceUid(deviceType, _controllerData.Id, dgpNo, doorNos),
                EndUid =
                    UidHelper.BuildDeviceUid(deviceType, _controllerData.Id, dgpNo, doorNos)
            });
            handler.DgpNumber = dgpNo;
            // The handler gets the shared grouped object for its type, so its decode adds to the
            // same object the other handlers and the event flag update write.
            if (deviceType == DeviceType.Door)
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
    /// Requests reader slots 1 to 6 under this door or lift and returns the handler's result, which
    /// ExecuteCommandAsync folds into its own.
    /// </summary>
    private async Task<ErrorCode> RetrieveReaders(string deviceUid)
    {
        var handler = new RetrieveNacDoorLiftReadersConfig(_commsConnection);
        var doorNo = UidHelper.GetDeviceNumber(deviceUid);
        await handler.SetParameterAsync(new RetrieveDeviceMsg()
        {
            StartUid = UidHelper.BuildDeviceUid(DeviceType.Reader, _controllerData.Id, doorNo, 1),
            EndUid = UidHelper.BuildDeviceUid(DeviceType.Reader, _controllerData.Id, doorNo, 6)
        });
        handler.DgpNumber = UidHelper.GetParentNumber(_msg.StartUid);
        return await handler.ExecuteCommandAsync();
    }

    /// <summary>
    /// recordNo is not used; the data goes into the shared _doorOptions, which the door
    /// sub-handlers that run next for the same door serialize.
    /// </summary>
    protected override void UpdateDoorEventFlagTriggerData(DoorEventFlagTriggerData doorEventFlagTrigerData, int recordNo)
    {
        _doorOptions.EventFlagTriggerData = doorEventFlagTrigerData;
    }

    /// <summary>
    /// Inverse of GetDeviceUid's numbering: DGP 2 starts at 21, so door 23 becomes index 3. DGP 16,
    /// or a StartUid that is neither door nor lift, returns the number unchanged.
    /// </summary>
    private int GetDoorIndexForNac(int doorNo, int dgpNo)
    {
        if (dgpNo != 16)
        {
            var deviceType = UidHelper.GetDeviceType(_msg.StartUid);
            if (deviceType == DeviceType.Door || deviceType == DeviceType.Lift)
            {
                var firstDoorNumber = ((dgpNo - 1) * 4) + 17;
                return doorNo - firstDoorNumber + 1;
            }
        }

        return doorNo;
    }
}
