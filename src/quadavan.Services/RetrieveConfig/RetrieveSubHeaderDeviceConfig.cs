/*
 * Fetches a range of numbered records from a panel with requests that carry both a header and a
 * sub-header byte, for subclasses that set `_header` and `_subHeader`. `ExecuteCommandAsync` sends
 * batches of requests until the end record number is passed. For door records it then fetches door
 * event flag trigger data. On success it deletes stored devices the panel did not report and
 * raises a retrieving event. The start UID's parent number selects between the unit shell header,
 * the device UIDs and the cleanup scope, with 0 and 16 handled separately.
 */
using System.Linq.Expressions;
using quadavan.EntityFrameworkCore;
using quadavan.Entities;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.RetrieveConfig
{
    internal class RetrieveSubHeaderDeviceConfig : RetrieveDoorEventFlagTriggerConfig, IRetrieveCommand
    {
        /// <summary>
        /// Second request byte, also expected at response index 2 by `IsValidResponse`; subclasses
        /// must set it.
        /// </summary>
        protected GalbevexProtocol.SubHeader _subHeader;
        /// <summary>
        /// When false, `RemoveRequestListNotInPanel` leaves the database untouched.
        /// </summary>
        protected readonly bool _cleanUp;

        public RetrieveSubHeaderDeviceConfig(ICommsConnection commsConnection, bool cleanUp = true) : base(commsConnection)
        {
            _cleanUp = cleanUp;
        }

        protected override int GetCurrentRecord(byte[] packet)
        {
            // Index 3 of the response holds the record number, one byte after the sub-header at
            // index 2.
            int offset = 3;
            return TcUtility.GetByte(packet, ref offset);
        }

        protected override string GetDeviceUid(DeviceType deviceType, int recordNo)
        {
            // The parent number comes from the requested start UID, so every record in one run is
            // built under that same parent.
            int dgpNo = UidHelper.GetParentNumber(_msg.StartUid);
            return UidHelper.BuildDeviceUid(deviceType, _controllerData.Id, dgpNo, recordNo);
        }

        protected override void AddUnitShellHeader(List<byte> packet)
        {
            int dgpNo = UidHelper.GetParentNumber(_msg.StartUid);
            // Parent number 16 gets no unit shell header; every other value gets one before the
            // request bytes.
            if (dgpNo != 16)
                GalbevexProtocol.AddUnitShellHeader(packet, dgpNo);
        }

        /// <summary>
        /// For parent 16 the door number is kept; otherwise door 1 maps to
        /// `ServiceCoreConsts.NacStartDoorNo(dgpNo)`, door 2 to that value plus 1, and so on.
        /// </summary>
        protected int AdjustDoorNumberForNac(int dgpNo, int doorNo) => (dgpNo != 16) ? doorNo - 1 + ServiceCoreConsts.NacStartDoorNo(dgpNo) : doorNo;

        public virtual async Task<ErrorCode> ExecuteCommandAsync()
        {
            // A zero header means no subclass set one, so nothing is sent.
            if (_header == 0)
                return ErrorCode.InvalidValue;

            var code = ErrorCode.Success;
            try
            {
                // Both bounds are device numbers taken from the message's start and end UIDs.
                int maxRecordNo = UidHelper.GetDeviceNumber(_msg.EndUid), recordNo = UidHelper.GetDeviceNumber(_msg.StartUid);
                do
                {
                    var packet = new List<byte>
                    {
                        (byte)_header,
                        (byte)_subHeader,
                        (byte)recordNo,
                        (byte)maxRecordNo
                    };

                    // Returns the last record number the panel answered for; -1 ends the loop
                    // early.
                    int lastRecordNo = await RetrieveConfigDataAsync(packet);
                    if (lastRecordNo == -1)
                        break;
                    // Continues after the last record received, e.g. start 1, end 10, reply ending
                    // at 4 means the next request starts at 5.
                    recordNo = lastRecordNo + 1;
                } while (recordNo <= maxRecordNo);

                if (UidHelper.GetDeviceType(_msg.StartUid) == DeviceType.Door)
                    code = await RetrieveDoorEventFlagTriggerData();

                if (code == ErrorCode.Success)
                {
                    // Runs only when every step succeeded, so a failed door flag fetch leaves
                    // stored devices in place.
                    RemoveRequestListNotInPanel();
                    await RaiseRetrievingEventAsync(EventCode.RetrievingConfiguration);
                }
            }
            catch (Exception)
            {
                // Any exception, including from the database, is reported as `UnExpectedError`
                // rather than thrown.
                code = ErrorCode.UnExpectedError;
            }
            return code;
        }

        protected override void RemoveRequestListNotInPanel()
        {
            if (_cleanUp && _requestList.Count > 0)
            {
                int dgpNo = UidHelper.GetParentNumber(_msg.StartUid);
                // Parent 0 or 16 falls back to the base cleanup; other parents are limited to UIDs
                // of the form "type.controllerId.parent.".
                if (dgpNo == 0 || dgpNo == 16)
                {
                    base.RemoveRequestListNotInPanel();
                    return;
                }

                DeviceType deviceType = UidHelper.GetDeviceType(_msg.StartUid);
                var uidPrefix = $"{(int)deviceType}.{_controllerData.Id}.{dgpNo}.";
                // Deletes devices of this type under this controller and parent whose address is
                // still in `_requestList`; devices with no address are never removed.
                var devicesNotInPanel = _dbContext.Devices.Where(x => x.Type == deviceType && x.ParentId == _controllerData.Id && x.DeviceUid.StartsWith(uidPrefix) &&
                    x.Address != null && _requestList.Contains(x.Address.Value)).ToArray();

                if (devicesNotInPanel.Length > 0)
                {
                    _dbContext.RemoveRange(devicesNotInPanel);
                    _dbContext.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Needs at least three bytes, then checks the header at index 0 and the sub-header at
        /// index 2.
        /// </summary>
        protected override bool IsValidResponse(IList<byte> payload, IList<byte> response) => response.Count > 2 && response.ElementAt(0) == (int)_header && response.ElementAt(2) == (int)_subHeader;
    }
}
