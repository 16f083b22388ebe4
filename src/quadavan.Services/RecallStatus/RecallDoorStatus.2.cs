/*
 * Polls a controller for the status of one door or a numbered range of doors and lift readers.
 * Each reply's 16-bit status word and 32-bit flag word become lists of status event codes. These
 * are queued for the door and, for IntelligentReaderLift and Lift2, for six attached digital
 * control points. SetParameterAsync must run first, because it fixes the start record, device
 * type, DGP number and status length that every later step reads. As RunCommand builds each
 * request, AddRecordNumber may switch _dgpNo, and that value then controls the unit shell header
 * and how reply indexes map back to absolute door numbers.
 */
using TecomProtocol = quadavan.ServiceCore.Shared.TecomProtocol;
using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.RecallStatus
{
    /// <summary>
    /// Read single or multiple door status from panel. 
    /// For lift reader, It actually read all doors belonging to the lift.
    /// </summary>
    [Config(DeviceType.Door)]
    [Config(DeviceType.ReaderLift)]
    [Config(DeviceType.IntelligentReaderLift)]
    class RecallDoorStatus : BaseRecallStatus
    {
        /// <summary>
        /// Device type taken from the StartUid; it selects the status length, which records are
        /// requested, the DGP handling and which event codes are decoded.
        /// </summary>
        protected DeviceType _doorLiftType;
        /// <summary>
        /// DGP number for the current request; 16 is the default and means no unit shell header and
        /// no door index remapping.
        /// </summary>
        protected int _dgpNo = 16;
        protected int _startRecordNo = 1;
        /// <summary>
        /// Record being requested; ProcessRecallResponse builds the door UID from it, so it is only
        /// advanced after the reply for that record has been handled.
        /// </summary>
        protected int _currentRecordNo = 1;

        public RecallDoorStatus(ICommsConnection commsConnection) : base(commsConnection)
        {
            _header = TecomProtocol.Header.FunctionCodeDoorStatus;
            // Six bytes of status per record by default; ReaderLift and ReaderTerminal use two,
            // which SetParameterAsync and ExecuteCommandAsync set again.
            _statusLength = 6;
        }

        /// <summary>
        /// Executes the command asynchronously.
        /// </summary>
        public override async Task<ErrorCode> ExecuteCommandAsync()
        {
            if (_header != TecomProtocol.Header.Invalid)
            {
                if (_doorLiftType == DeviceType.ReaderLift || _doorLiftType == DeviceType.ReaderTerminal)
                {
                    _statusLength = 2;
                }

                await RunCommand();

                // Raised once per call, after the whole range has been polled, including when
                // RunCommand stopped early on a -1.
                await RaiseRequestingEventAsync(EventCode.DoorStatusRequest, null);
            }

            return _returnErrorCode;
        }

        /// <summary>
        /// Ignores recordNo and decides by device type alone: only IntelligentReaderLift, Door and
        /// ReaderLift records are requested, and for any other type RunCommand steps through the
        /// range without sending anything.
        /// </summary>
        protected virtual bool IsValidRecordType(int recordNo)
        {
            return _doorLiftType == DeviceType.IntelligentReaderLift ||
                _doorLiftType == DeviceType.Door ||
                _doorLiftType == DeviceType.ReaderLift;
        }

        protected async Task RunCommand()
        {
            _currentRecordNo = _startRecordNo;
            // Without an EndUid the end equals the start, so the loop runs once for a single
            // record.
            var endDoorNo = _msg.EndUid != null ?
                UidHelper.GetDeviceNumber(_msg.EndUid) :
                _currentRecordNo;

            do
            {
                var request = new List<byte>();
                // The same record is written twice. AddRecordNumber may also update _dgpNo here,
                // and this must happen before the request is sent because AddUnitShellHeader and
                // AdjustDoorNumberForNac read it.
                AddRecordNumber(request, _currentRecordNo);
                AddRecordNumber(request, _currentRecordNo);

                if (IsValidRecordType(_currentRecordNo))
                {
                    // A result of -1 ends the loop; otherwise polling resumes after the returned
                    // number, e.g. a return of 5 makes the next request for record 6.
                    var nextNo = await RetrieveStatusDataAsync(request);
                    if (nextNo == -1)
                    {
                        break;
                    }
                    _currentRecordNo = nextNo + 1;
                }
                else
                {
                    _currentRecordNo++;
                }
            } while (_currentRecordNo <= endDoorNo);
        }

        /// <summary>
        /// Adds the unit shell header only when AddRecordNumber chose a DGP other than 16; with 16
        /// the packet goes without it.
        /// </summary>
        protected override void AddUnitShellHeader(List<byte> packet)
        {
            if (_dgpNo != 16)
            {
                TecomProtocol.AddUnitShellHeader(packet, _dgpNo);
            }
        }

        /// <summary>
        /// True for door numbers above 16 on IntelligentReaderLift or Lift2, the only case in which
        /// GetDoorIndexForNac rewrites a door number.
        /// </summary>
        protected virtual bool IsNacDoorLiftClassic(int doorNo)
        {
            return doorNo > 16 &&
                (_doorLiftType == DeviceType.IntelligentReaderLift ||
                _doorLiftType == DeviceType.Lift2);
        }

        /// <summary>
        /// For doors outside the RAS range the DGP is looked up, except for Door and Lift1;
        /// otherwise _dgpNo keeps its previous value, which SetParameterAsync resets to 16. The
        /// byte written is the DGP-relative index.
        /// </summary>
        protected override void AddRecordNumber(List<byte> payload, int doorNo)
        {
            if (!TcUtility.IsRasRange(doorNo) &&
                _doorLiftType != DeviceType.Door &&
                _doorLiftType != DeviceType.Lift1)
            {
                _dgpNo = NacHelper.GetDgpNumberForNac(doorNo, _msg.StartUid);
            }

            var doorIndex = (byte)GetDoorIndexForNac(doorNo, _dgpNo);

            payload.Add(doorIndex);
        }

        /// <summary>
        /// Must be called before ExecuteCommandAsync. Resetting _dgpNo to 16 matters when one
        /// instance is reused for several doors, as RecallPanelDoorStatus does, so a DGP from a
        /// previous door does not carry over.
        /// </summary>
        public override async Task SetParameterAsync(RetrieveDeviceMsg msg)
        {
            await base.SetParameterAsync(msg);

            _startRecordNo = UidHelper.GetDeviceNumber(_msg.StartUid);
            _doorLiftType = UidHelper.GetDeviceType(_msg.StartUid);
            _dgpNo = 16;
            _statusLength = (_doorLiftType == DeviceType.ReaderLift ||
                _doorLiftType == DeviceType.ReaderTerminal) ? 2 : 6;
        }

        protected async override Task ProcessRecallResponse(byte[] response)
        {
            // Only replies whose first byte reads as 105 are decoded; any other reply produces no
            // events.
            if (TcUtility.GetByte(response, 0, 0) == 105)
            {
                // Build Door Uid
                var doorUid = UidHelper.BuildDeviceUid(
                    _doorLiftType,
                    _controllerData.Id,
                    _currentRecordNo);

                // The status word starts at offset 3. GetUInt16 takes index by ref and the flag
                // word is then read from that same variable, so the two reads must stay in this
                // order.
                var index = 3;
                var doorStatus = TcUtility.GetUInt16(response, ref index);

                /* Define event codes for doors */
                var eventCodes = new List<EventCode>();

                #region FormA Events
                // DoorGranted
                eventCodes.Add(TcUtility.IsBitSet(doorStatus, 0) ?
                    EventCode.DoorGrantedNormal :
                    EventCode.DoorGrantedNoAction);

                // DoorClosed
                var doorClosed = TcUtility.IsBitSet(doorStatus, 1) ||
                    TcUtility.IsBitSet(doorStatus, 2);
                // Either bit 1 or bit 2 counts as closed. The six FormA codes are always added,
                // one from each pair.
                eventCodes.Add(doorClosed ?
                    EventCode.DoorClosed :
                    EventCode.DoorOpen);

                // DoorDenied
                var doorDenied = TcUtility.IsBitSet(doorStatus, 3) ||
                    TcUtility.IsBitSet(doorStatus, 4) ||
                    TcUtility.IsBitSet(doorStatus, 15);
                // Bits 3, 4 and 15 each report denied; if none is set the code is DoorGranted.
                eventCodes.Add(doorDenied ?
                    EventCode.DoorDenied :
                    EventCode.DoorGranted);

                // DoorUnlocked
                eventCodes.Add(TcUtility.IsBitSet(doorStatus, 5) ?
                    EventCode.DoorUnlocked :
                    EventCode.DoorLocked);

                // DoorDisabled
                eventCodes.Add(TcUtility.IsBitSet(doorStatus, 6) ?
                    EventCode.DoorDisabled :
                    EventCode.DoorEnabled);

                var eventFlag = (int)TcUtility.GetUInt32(response, index);

                // AccessMode
                eventCodes.Add(TcUtility.IsBitSet(eventFlag, 0) ?
                    EventCode.AccessModeLocked :
                    EventCode.AccessModeUnlocked);

                #endregion

                #region FormB Events
                // ReaderLift and ReaderTerminal take open-too-long and forced from status bits 8
                // and 9, while Door and Lift1 below take open-too-long from bit 8 of the flag word
                // instead.
                if (_doorLiftType == DeviceType.ReaderLift ||
                    _doorLiftType == DeviceType.ReaderTerminal)
                {
                    // DoorOpenTooLong
                    eventCodes.Add(TcUtility.IsBitSet(doorStatus, 8) ?
                        EventCode.OpenTooLongActive :
                        EventCode.OpenTooLongInactive);

                    // DoorForced
                    eventCodes.Add(TcUtility.IsBitSet(doorStatus, 9) ?
                        EventCode.DoorForced :
                        EventCode.DoorNotForced);
                }

                if (_doorLiftType == DeviceType.Door ||
                    _doorLiftType == DeviceType.Lift1)
                {
                    // OfflineUnlock and UnlockButtonPressed are added only when their bits are
                    // set; no opposite code is reported when clear.
                    if (TcUtility.IsBitSet(doorStatus, 11))
                    {
                        eventCodes.Add(EventCode.OfflineUnlock);
                    }

                    if (TcUtility.IsBitSet(doorStatus, 12))
                    {
                        eventCodes.Add(EventCode.UnlockButtonPressed);
                    }

                    eventCodes.Add(TcUtility.IsBitSet(eventFlag, 8) ?
                        EventCode.OpenTooLongActive :
                        EventCode.OpenTooLongInactive);

                    // ReleaseInputActive
                    eventCodes.Add(TcUtility.IsBitSet(eventFlag, 9) ?
                        EventCode.ReleaseInputActive :
                        EventCode.ReleaseInputInactive);

                    eventCodes.Add(TcUtility.IsBitSet(eventFlag, 16) ?
                        EventCode.TemplateStatusActive :
                        EventCode.TemplateStatusInactive);

                    if (_doorLiftType == DeviceType.Lift1)
                    {
                        // LiftCarInside
                        eventCodes.Add(TcUtility.IsBitSet(eventFlag, 17) ?
                            EventCode.LiftCarInside :
                            EventCode.LiftCarOutside);
                    }

                    // DualCustody1Attach
                    eventCodes.Add(TcUtility.IsBitSet(eventFlag, 24) ?
                        EventCode.DualCustodyActive :
                        EventCode.DualCustodyInactive);

                    // AntiPassback
                    eventCodes.Add(TcUtility.IsBitSet(eventFlag, 26) ?
                        EventCode.AntiPassbackApplied :
                        EventCode.AntiPassbackNotApplied);
                }

                // For Lift1, status bit 13 also adds UnlockButtonPressed, so with bits 12 and 13
                // both set the code appears twice in the list.
                if (_doorLiftType == DeviceType.Lift1 &&
                    TcUtility.IsBitSet(doorStatus, 13))
                {
                    eventCodes.Add(EventCode.UnlockButtonPressed);
                }

                #region Alarms
                // alarmFlag also decides below whether the six DCP entries are reported.
                var alarmFlag = _doorLiftType == DeviceType.IntelligentReaderLift ||
                    _doorLiftType == DeviceType.Lift2;
                if (alarmFlag)
                {
                    // InputAlarm
                    eventCodes.Add(TcUtility.IsBitSet(eventFlag, 25) ?
                        EventCode.InputAlarm :
                        EventCode.InputNormal);

                    // Motion Alarm
                    eventCodes.Add(TcUtility.IsBitSet(eventFlag, 27) ?
                        EventCode.MotionAlarmInput :
                        EventCode.MotionNormalInput);

                    // Temperature Alarm
                    eventCodes.Add(TcUtility.IsBitSet(eventFlag, 28) ?
                        EventCode.TemperatureAlarm :
                        EventCode.TemperatureNormal);

                    // Pressure Alarm
                    eventCodes.Add(TcUtility.IsBitSet(eventFlag, 29) ?
                        EventCode.PressureAlarmInput :
                        EventCode.PressureNormalInput);
                }
                #endregion

                #endregion

                // All door codes go out in one call under the UID built from _currentRecordNo.
                await EventServiceClient.AddMultiStatusChangedToQueue(doorUid, eventCodes);

                #region DCP Status
                if (alarmFlag)
                {
                    // 6 DCP alarm
                    for (int alarmNo = 1; alarmNo <= 6; alarmNo++)
                    {
                        // Each DCP UID combines the controller, the current door and alarmNo 1 to
                        // 6.
                        var dcpUid = UidHelper.BuildDeviceUid(
                            DeviceType.DigitalControlPoint,
                            _controllerData.Id,
                            _currentRecordNo,
                            alarmNo);

                        // DCP n uses flag bit 8+n-1 for its input and 16+n-1 for its template
                        // status; for alarmNo 3 that is bits 10 and 18.
                        var dcpEvents = new List<EventCode>();

                        // DCP Input Alarm
                        dcpEvents.Add(TcUtility.IsBitSet(eventFlag, 8 + alarmNo - 1) ?
                            EventCode.DcpInputActive :
                            EventCode.DcpInputSecure);

                        // Template Status
                        dcpEvents.Add(TcUtility.IsBitSet(eventFlag, 16 + alarmNo - 1) ?
                            EventCode.TemplateStatusActive :
                            EventCode.TemplateStatusInactive);

                        await EventServiceClient.AddMultiStatusChangedToQueue(dcpUid, dcpEvents);
                    }
                }
                #endregion
            }
        }

        /// <summary>
        /// Inverse of GetDoorIndexForNac for IntelligentReaderLift and Lift2 when _dgpNo is not 16.
        /// Example: DGP 2 gives offset (2-1)*4+17 = 21, so index 2 becomes 2-1+21 = 22.
        /// </summary>
        protected virtual int AdjustDoorNumberForNac(int doorNo)
        {
            if (_dgpNo != 16)
            {
                if (_doorLiftType == DeviceType.IntelligentReaderLift ||
                    _doorLiftType == DeviceType.Lift2)
                {
                    // Since DGP no is not 16, It must be access point 17 - 120
                    var offset = (_dgpNo - 1) * 4 + 17;
                    return doorNo - 1 + offset;
                }
            }

            return doorNo;
        }

        protected override int GetCurrentRecord(byte[] payload)
        {
            // The door index is read from byte 2 of the payload and mapped through the current
            // _dgpNo.
            var doorNo = TcUtility.GetByte(payload, 2);
            return AdjustDoorNumberForNac(doorNo);
        }

        protected override int GetStartRecordNumber(byte[] response)
        {
            // Here the door index sits at byte 7 of the response.
            var doorNo = TcUtility.GetByte(response, 7);
            return AdjustDoorNumberForNac(doorNo);
        }

        /// <summary>
        /// Maps an absolute door number to its position within the four-door DGP block starting at
        /// (dgpNo-1)*4+17; other doors pass through unchanged. Example: door 22 with DGP 2 gives
        /// 22-21+1 = 2.
        /// </summary>
        protected virtual int GetDoorIndexForNac(int doorNo, int dgpNo)
        {
            if (IsNacDoorLiftClassic(doorNo))
            {
                var offset = (dgpNo - 1) * 4 + 17;
                return doorNo - offset + 1;
            }

            return doorNo;
        }
    }
}
