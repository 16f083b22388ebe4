/*
 * Base class for device configurations that are requested by a header and sub-header pair over a
 * range of record numbers. ExecuteCommandAsync asks for records from the device number in StartUid
 * to the one in EndUid, and starts each new request just after the last record returned. Standard
 * doors then also fetch event-flag trigger data. On success it removes stale devices and raises a
 * scheduler refresh event. Subclasses must set _header and _subHeader in their constructors. The
 * parent unit number in StartUid decides the UID format, whether a unit shell header is added, and
 * how far the clean-up reaches.
 */
using System.Text.Json;
using quadavan.Application.Shared;
using quadavan.Domain.Devices;
using quadavan.EntityFrameworkCore;
using quadavan.Entities;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;
using quadavan.ServiceCommon.Shared;

namespace quadavan.Services.RetrieveConfig
{
    using DeviceRetrieval = RetrieveSubHeaderDeviceConfig;

    internal class RetrieveSubHeaderDeviceConfig : RetrieveDoorEventFlagTriggerConfig, IRetrieveCommand
    {
        protected SubHeader _subHeader;
        /// <summary>
        /// When false, RemoveRequestListNotInPanel deletes nothing.
        /// </summary>
        protected readonly bool _cleanUp;
        public RetrieveSubHeaderDeviceConfig(ICommsConnection commsConnection, bool cleanUp = true)
            : base(commsConnection)
        {
            _cleanUp = cleanUp;
        }

        /// <summary>
        /// A response holds the header at byte 0, the sub-header at byte 2 and the record number at
        /// byte 3.
        /// </summary>
        protected override int GetCurrentRecord(byte[] packet)
        {
            var location = 3;
            return TcUtility.GetByte(packet, ref location);
        }

        /// <summary>
        /// Adds the unit number taken from StartUid, so records with the same number on different
        /// units get different UIDs.
        /// </summary>
        protected override string GetDeviceUid(DeviceType deviceType, int recordNo)
        {
            var parentNo = UidHelper.GetParentNumber(_msg.StartUid);
            return UidHelper.BuildDeviceUid(deviceType, _controllerData.Id, parentNo, recordNo);
        }

        /// <summary>
        /// Unit number 16 is sent with no unit shell header; any other unit number wraps the packet
        /// with that unit's number.
        /// </summary>
        protected override void AddUnitShellHeader(List<byte> packet) 
        {
            var unitNumber = UidHelper.GetParentNumber(_msg.StartUid);

            if (unitNumber != 16)
            {
                GalbevexProtocol.AddUnitShellHeader(packet, unitNumber);
            }
        }

        /// <summary>
        /// For any unit other than 16, each unit gets a block of four door numbers starting at 17.
        /// For example, unit 1 door 1 gives 17, and unit 2 door 3 gives (2-1)*4+17 = 21, then
        /// 3-1+21 = 23.
        /// </summary>
        protected int AdjustDoorNumberForNac(int dgpNo, int doorNo)
        {
            if (dgpNo != 16)
            {
                int dgpStart = (dgpNo - 1) * 4 + 17;
                return doorNo - 1 + dgpStart;
            }
            return doorNo;
        }

        public virtual async Task<ErrorCode> ExecuteCommandAsync()
        {
            var errorCode = ErrorCode.Processed;
            try
            {
                if (_header == Header.Undefined)
                {
                    return ErrorCode.NoPayLoadForMessageRequest;
                }
                var lastDoor = UidHelper.GetDeviceNumber(_msg.EndUid);
                var firstDoor = UidHelper.GetDeviceNumber(_msg.StartUid);

                // Each request names the first and last record as single bytes, so numbers above
                // 255 are truncated. A reply that stops at record 12 of 1..32 leads to a new
                // request for 13..32. A result of -1 sets 1000, which is above any byte range end,
                // so the loop ends.
                do
                {
                    var packet = new List<byte>
                    {
                        (byte) _header,
                        (byte) _subHeader,
                        (byte) firstDoor,
                        (byte) lastDoor,
                    };
                    var nextRecord = await RetrieveConfigDataAsync(packet);
                    firstDoor = (nextRecord == -1) ? 1000 : nextRecord + 1;
                }
                while (firstDoor <= lastDoor);

                // Only standard doors fetch event-flag trigger data; any other type keeps the
                // Processed code from the range loop.
                if (UidHelper.GetDeviceType(_msg.StartUid) == DeviceType.StandardDoor)
                {
                    errorCode = await RetrieveDoorEventFlagTriggerData();
                }
                // Clean-up and the refresh event run only after full success, so a failed trigger
                // read leaves the database as it was.
                if (errorCode == ErrorCode.Processed)
                {
                    RemoveRequestListNotInPanel();
                    await RaiseRetrievingEventAsync(EventCode.InitialConfigSchedulerRefreshRequest);
                }
            }
            catch (Exception)
            {
                // Any exception, from the loop or from the clean-up, becomes Undefined; steps
                // after the throw do not run.
                errorCode = ErrorCode.Undefined;
            }

            return errorCode;
        }

        protected override void RemoveRequestListNotInPanel()
        {
            if (_cleanUp && _requestList.Count > 0)
            {
                var unitNumber = UidHelper.GetParentNumber(_msg.StartUid);
                // Units 0 and 16 use the base removal. Any other unit limits the deletion to UIDs
                // that begin with type, controller and unit. For example, type value 5, controller
                // 12 and unit 3 give "5.12.3.", so the same addresses on other units are left
                // alone.
                if (unitNumber == 0 || unitNumber == 16)
                {
                    base.RemoveRequestListNotInPanel();
                    return;
                }

                var deviceType = UidHelper.GetDeviceType(_msg.StartUid);
                var uidPrefix = $"{(int)deviceType}.{_controllerData.Id}.{unitNumber}.";

                // Picks devices of the requested type under this controller whose Address is in
                // _requestList; a device with no address is never removed.
                var records = _dbContext.Devices
                    .Where(x =>
                            x.Type == deviceType
                            && x.ParentId == _controllerData.Id
                            && x.DeviceUid.StartsWith(uidPrefix)
                            && x.Address.HasValue
                            && _requestList.Contains(x.Address.Value)
                            ).ToArray();

                if (records.Length > 0)
                {
                    _dbContext.RemoveRange(records);
                    _dbContext.SaveChanges();
                }
            }
        }

        protected override bool IsValidResponse(IList<byte> payload, IList<byte> response)
        {
            // Needs more than two bytes, with the header at byte 0 and the sub-header at byte 2;
            // byte 1 and the request payload are not checked.
            return (response.Count > 2
               && response.ElementAt(0) == (byte)_header
               && response.ElementAt(2) == (byte)_subHeader);
        }
    }
}
