/*
 * Recalls the live status of doors, NAC doors and lifts from a controller and turns each returned
 * status record into queued status-change event codes. RecallPanelDoorStatus loads the matching
 * door, NAC door and lift devices under the controller from the database and runs the
 * RecallDoorStatus recall once per device. RecallDoorStatus walks record numbers from the start
 * uid's device number, sends a two-byte payload for each record through RetrieveStatusDataAsync,
 * and decodes responses in ProcessRecallResponse. SetParameterAsync must run before
 * ExecuteCommandAsync, because it sets the start record, device type, DGP number and status length
 * that every later step reads.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.RecallStatus;

[Config(DeviceType.PanelDoor)]
class RecallPanelDoorStatus : RecallDoorStatus
{
    public RecallPanelDoorStatus(ICommsConnection commsConnection) : base(commsConnection)
    {
    }

    /// <summary>
    /// Only the error code from the last device is returned, because each pass overwrites it; when
    /// no device matches, the result stays NoError.
    /// </summary>
    public override async Task<ErrorCode> ExecuteCommandAsync()
    {
        var errorCode = ErrorCode.NoError;

        using (var dbContext = quadavanServiceDbContext.CreateDbContext())
        {
            var startNo = UidHelper.GetDeviceNumber(_msg.StartUid);
            // Without an EndUid, the address range covers only the start device, for example
            // addresses 5 to 5.
            var endNo = _msg.EndUid != null ? UidHelper.GetDeviceNumber(_msg.EndUid) : startNo;

            // Only non-deleted NacDoor, Lift and Door devices whose parent is the current
            // controller and whose address lies within the range are selected.
            var devices = await dbContext.Devices
                .Where(x =>
                    (x.Type == DeviceType.NacDoor ||
                    x.Type == DeviceType.Lift ||
                    x.Type == DeviceType.Door) &&
                    x.ParentId == _controllerData.Id &&
                    x.Address >= startNo && x.Address <= endNo &&
                    x.IsDeleted == false)
                .Select(x => new { x.DeviceUid })
                .ToListAsync();

            foreach (var device in devices)
            {
                // The new message sets only StartUid, so each pass re-seeds the type, start
                // record, DGP number and status length for that single device.
                await SetParameterAsync(new RetrieveDeviceMsg { StartUid = device.DeviceUid });
                errorCode = await base.ExecuteCommandAsync();
            }
        }

        return errorCode;
    }
}

[Config(DeviceType.NacDoor)]
[Config(DeviceType.Door)]
[Config(DeviceType.Lift)]
class RecallDoorStatus : BaseRecallStatus
{
    protected DeviceType _doorLiftType;
    /// <summary>
    /// Sixteen means no unit shell header is added; AddRecordNumber can change it for NAC records.
    /// </summary>
    protected int _dgpNo = 16;
    protected int _startRecordNo = 1;
    /// <summary>
    /// ProcessRecallResponse reads this record number to build the uid of the device whose status
    /// it decodes.
    /// </summary>
    protected int _currentRecordNo = 1;

    public RecallDoorStatus(ICommsConnection commsConnection) : base(commsConnection)
    {
        _header = GalbevexProtocol.Header.RecallDoorStatus;
        // A status record is six bytes by default; lifts use two, as ExecuteCommandAsync and
        // SetParameterAsync enforce.
        _statusLength = 6;
    }

    public override async Task<ErrorCode> ExecuteCommandAsync()
    {
        if (_header != 0)
        {
            // Content length in bytes to be retrieved/verified from the response packet.
            if (_doorLiftType == DeviceType.Lift || _doorLiftType == DeviceType.IntegratedLift)
                _statusLength = 2;

            await RunCommand();
            // The completion event is raised after the loop, even when a retrieval ended it early
            // with -1.
            await RaiseRequestingEventAsync(EventCode.CommandSendCompleted);
        }

        return _returnErrorCode;
    }

    /// <summary>
    /// The record number is not consulted; integrated types return false, so RunCommand steps past
    /// their records without sending anything.
    /// </summary>
    protected virtual bool IsValidRecordType(int recordNo)
    {
        return _doorLiftType == DeviceType.NacDoor
            || _doorLiftType == DeviceType.Door
            || _doorLiftType == DeviceType.Lift;
    }

    protected async Task RunCommand()
    {
        _currentRecordNo = _startRecordNo;
        // With no EndUid, the end equals the start record, so the do-while loop sends a single
        // request.
        int? endDoorNo = _msg.EndUid != null ? UidHelper.GetDeviceNumber(_msg.EndUid) : _currentRecordNo;

        do
        {
            var payload = new List<byte>();
            // Both payload bytes carry the same door index, so each request names one record.
            AddRecordNumber(payload, _currentRecordNo);
            AddRecordNumber(payload, _currentRecordNo);

            if (IsValidRecordType(_currentRecordNo))
            {
                // Send command to retrieve record.
                int lastRecordNumber = await RetrieveStatusDataAsync(payload);

                // A result of -1 stops the whole walk, and any later records in the range are not
                // requested.
                if (lastRecordNumber == -1)
                    break;

                // Resumes after the last record returned; for example, a request at record 3
                // returning 3 moves on to 4.
                _currentRecordNo = lastRecordNumber + 1;
            }
            else
            {
                _currentRecordNo++;
            }

        } while (_currentRecordNo <= endDoorNo);
    }

    protected override void AddUnitShellHeader(List<byte> packet)
    {
        // Packets for DGP 16 go out with no unit shell header.
        if (_dgpNo != 16)
            GalbevexProtocol.AddUnitShellHeader(packet, _dgpNo);
    }

    /// <summary>
    /// For example, door 17 of a NacDoor counts as classic, while door 16 does not.
    /// </summary>
    protected virtual bool IsNacDoorLiftClassic(int doorNo)
    {
        return doorNo > 16 &&
            (_doorLiftType == DeviceType.NacDoor
            || _doorLiftType == DeviceType.IntegratedNacDoor);
    }

    /// <summary>
    /// Outside the RAS range, non-door types take their DGP number from the door number and start
    /// uid before the door index is computed, so the index matches that DGP.
    /// </summary>
    protected override void AddRecordNumber(List<byte> payload, int doorNo)
    {
        // Door types keep _dgpNo at 16, as SetParameterAsync sets it for each message.
        if (!TcUtility.IsRasRange(doorNo) && _doorLiftType != DeviceType.Door
            && _doorLiftType != DeviceType.IntegratedDoor)
            _dgpNo = NacHelper.GetDgpNumberForNac(doorNo, _msg.StartUid);

        var doorIndex = (byte)GetDoorIndexForNac(doorNo, _dgpNo);
        payload.Add(doorIndex);
    }

    public override async Task SetParameterAsync(RetrieveDeviceMsg msg)
    {
        await base.SetParameterAsync(msg);
        _startRecordNo = UidHelper.GetDeviceNumber(_msg.StartUid);
        _doorLiftType = UidHelper.GetDeviceType(_msg.StartUid);
        _dgpNo = 16;
        // A lift or integrated lift record is two bytes long, and every other type is six.
        _statusLength = _doorLiftType == DeviceType.Lift || _doorLiftType == DeviceType.IntegratedLift ? 2 : 6;
    }

    protected override async Task ProcessRecallResponse(byte[] response)
    {
        // Recall response.
        if (TcUtility.GetByte(response, 0) == (byte)GalbevexProtocol.Response.SendingEvents)
        {
            // The uid is built from _currentRecordNo, so it must still hold the record being
            // answered.
            var deviceUid = UidHelper.BuildDeviceUid(_doorLiftType, _controllerData.Id, _currentRecordNo);
            int index = 3; //Input status data at 3-4
            int statusData = TcUtility.GetUInt16(response, ref index);

            // Each condition yields one of a pair of codes, so a status is reported whether its
            // bit is set or clear; bits 1 or 2 mean short circuit, and bits 3, 4 or 15 mean open
            // circuit.
            var eventCodes = new List<EventCode>()
            {
                TcUtility.IsBitSet(statusData, 0) ? EventCode.IntegratedDoorLiftClosed : EventCode.IntegratedDoorLiftOpen,
                TcUtility.IsBitSet(statusData, 1) || TcUtility.IsBitSet(statusData, 2) ? EventCode.PanelDoorShortCircuit : EventCode.PanelDoorNotShortCircuit,
                TcUtility.IsBitSet(statusData, 3) || TcUtility.IsBitSet(statusData, 4) || TcUtility.IsBitSet(statusData, 15) ? EventCode.PanelDoorOpenCircuit : EventCode.PanelDoorNotOpenCircuit,
                TcUtility.IsBitSet(statusData, 5) ? EventCode.PanelDoorTampered : EventCode.PanelDoorNotTampered,
                TcUtility.IsBitSet(statusData, 6) ? EventCode.PanelDoorNoisy : EventCode.PanelDoorNotNoisy
            };

            bool isLiftStatus = _doorLiftType == DeviceType.Lift || _doorLiftType == DeviceType.IntegratedLift;
            // Lift records carry no flags word after the status word, so the flags stay zero and
            // the door-only checks below are skipped.
            Int32 doorFlags = isLiftStatus ? 0 : (int)TcUtility.GetUInt32(response, index);
            if (!isLiftStatus)
                eventCodes.Add(TcUtility.IsBitSet(doorFlags, 0) ? EventCode.InputDisabled : EventCode.InputNotDisabled);

            if (_doorLiftType == DeviceType.Lift || _doorLiftType == DeviceType.IntegratedLift)
            {
                eventCodes.Add(TcUtility.IsBitSet(statusData, 8) ? EventCode.DoorLiftDisarmed : EventCode.DoorLiftArmed);
                eventCodes.Add(TcUtility.IsBitSet(statusData, 9) ? EventCode.DoorLiftAuthorized : EventCode.DoorLiftNotAuthorized);
            }
            else if (_doorLiftType == DeviceType.Door || _doorLiftType == DeviceType.IntegratedDoor)
            {
                if (TcUtility.IsBitSet(statusData, 11))
                {
                    eventCodes.Add(EventCode.OnlyAReqToExitSet);
                }
                if (TcUtility.IsBitSet(statusData, 12))
                {
                    eventCodes.Add(EventCode.OnlyAReqToExitClr);
                }

                // Door arming, open-deny, privileged-open, unlock-schedule and punch-in states
                // come from the flags word rather than the status word.
                eventCodes.Add(TcUtility.IsBitSet(doorFlags, 8) ? EventCode.DoorLiftDisarmed : EventCode.DoorLiftArmed);
                eventCodes.Add(TcUtility.IsBitSet(doorFlags, 9) ? EventCode.OpenDenySet : EventCode.OpenDenyClr);
                eventCodes.Add(TcUtility.IsBitSet(doorFlags, 16) ? EventCode.privilegedOpenClear : EventCode.PrivilegedOpen);
                if (_doorLiftType == DeviceType.IntegratedDoor)
                {
                    eventCodes.Add(TcUtility.IsBitSet(doorFlags, 17) ? EventCode.OnlyAReqToEnterClr : EventCode.OnlyAReqToEnterSet);
                }

                eventCodes.Add(TcUtility.IsBitSet(doorFlags, 24) ? EventCode.UnlockSchEnabled : EventCode.UnlockSchDisabled);
                eventCodes.Add(TcUtility.IsBitSet(doorFlags, 26) ? EventCode.PunchInEnable : EventCode.PunchInDisable);
            }

            // For integrated doors, status bit 13 also adds an exit-clear code, in addition to
            // bits 11 and 12 handled above.
            if (_doorLiftType == DeviceType.IntegratedDoor && TcUtility.IsBitSet(statusData, 13) )
            {
                eventCodes.Add(EventCode.OnlyAReqToExitClr);
            }

            bool isClassic = _doorLiftType == DeviceType.NacDoor || _doorLiftType == DeviceType.IntegratedNacDoor;

            if (isClassic)
            {
                // Classic NAC doors report secure, lock, secured and emergency states from flags
                // bits 25, 27, 28 and 29.
                eventCodes.Add(TcUtility.IsBitSet(doorFlags, 25) ? EventCode.OpenWhileSecureSet : EventCode.OpenWhileSecureClear);
                eventCodes.Add(TcUtility.IsBitSet(doorFlags, 27) ? EventCode.DoorLocked : EventCode.DoorUnlocked);
                eventCodes.Add(TcUtility.IsBitSet(doorFlags, 28) ? EventCode.DoorSecured : EventCode.DoorUnsecured);
                eventCodes.Add(TcUtility.IsBitSet(doorFlags, 29) ? EventCode.EmergencyOpenSet : EventCode.EmergencyOpenClr);
            }

            await EventServiceClient.AddMultiStatusChangedToQueue(deviceUid, eventCodes, _commsConnection.WorkerId);

            // NAC classic doors have trailer records for the 6 NACD door lifts on the DGP.
            if (isClassic)
            {
                // Door n takes its arming bit from 8+n-1 and its privileged-open bit from 16+n-1;
                // door 3, for example, reads bits 10 and 18.
                foreach (int nacDoorNo in new[] { 1, 2, 3, 4, 5, 6 })
                {
                    string nacDoorUid = UidHelper.BuildDeviceUid(DeviceType.DGPNACClassicDoor, _controllerData.Id, _currentRecordNo, nacDoorNo);

                    var nacEventCodes = new List<EventCode>
                    {
                        TcUtility.IsBitSet(doorFlags, 8 + nacDoorNo - 1) ? EventCode.DeviceArmed : EventCode.DeviceDisarmed,
                        TcUtility.IsBitSet(doorFlags, 16 + nacDoorNo - 1) ? EventCode.privilegedOpenClear : EventCode.PrivilegedOpen,
                    };

                    await EventServiceClient.AddMultiStatusChangedToQueue(nacDoorUid, nacEventCodes, _commsConnection.WorkerId);
                }
            }
        }
    }

    protected virtual int AdjustDoorNumberForNac(int doorNo)
    {
        // Turns a DGP-relative index into an absolute door number: index 1 becomes
        // NacStartDoorNo(_dgpNo), and index 3 becomes two above it.
        if (_dgpNo != 16 && (_doorLiftType == DeviceType.NacDoor || _doorLiftType == DeviceType.IntegratedNacDoor))
            return doorNo - 1 + ServiceCoreConsts.NacStartDoorNo(_dgpNo);

        return doorNo;
    }

    protected override int GetCurrentRecord(byte[] payload)
    {
        // The record number is read from byte 2 and mapped back to an absolute door number.
        var currentRecord = TcUtility.GetByte(payload, 2);
        return AdjustDoorNumberForNac(currentRecord);
    }

    protected override int GetStartRecordNumber(byte[] response)
    {
        // The starting record is read from byte 7 of the response and mapped the same way as the
        // current record.
        var startingRecord = TcUtility.GetByte(response, 7);
        return AdjustDoorNumberForNac(startingRecord);
    }

    protected virtual int GetDoorIndexForNac(int doorNo, int dgpNo)
    {
        // This is the inverse of AdjustDoorNumberForNac: a door two above NacStartDoorNo(dgpNo)
        // gives index 3.
        if (IsNacDoorLiftClassic(doorNo))
            return doorNo - ServiceCoreConsts.NacStartDoorNo(dgpNo) + 1;

        return doorNo;
    }
}
