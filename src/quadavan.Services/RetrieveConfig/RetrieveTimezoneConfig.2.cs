/*
 * Retrieves timezone records for three device types. Requests for mobile-credential eligibility
 * time frames are remapped to timezone UIDs, and every decoded record is reported as a Timezone.
 * NAC models use 16-bit record numbers and take a single inherited retrieve pass. Other models may
 * take a second pass over the soft range 26–41 under a different header. ExecuteCommandAsync
 * rewrites _msg's UIDs and _header between passes. It reads realTimezoneOnly, which
 * SetParameterAsync sets, so SetParameterAsync must run first.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCommon;
using quadavan.ServiceCommon.Shared;
using System.Text.Json;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;
using Microsoft.Extensions.Configuration;

namespace quadavan.Services.RetrieveConfig
{
    [Config(DeviceType.Timezone)]
    [Config(DeviceType.UltraSyncHolidayDate)]
    [Config(DeviceType.MobileCredentialEligibilityTimeFrame)]
    class RetrieveTimezoneConfig : RetrieveHolidayConfig
    {
        /// <summary>
        /// Set to true when the request arrived as a mobile-credential eligibility time frame,
        /// which suppresses the soft-range pass. Nothing in this class resets it to false.
        /// </summary>
        private bool realTimezoneOnly = false;
        public RetrieveTimezoneConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
            _header = Header.V2IndexToRecordInquire;
            _nacSubHeader = SubHeader.RetrieveTimeZone;
            _inProgressKey = "Timezone";
        }

        protected override void AddRecordNumber(List<byte> payload, int number)
        {
            // NAC models take the number and then number >> 8. For example, 300 is passed as 300
            // and then 1, giving a low part followed by a high part.
            if (TcUtility.IsNACModel(_controllerData.Model))
            {
                base.AddRecordNumber(payload, number);
                base.AddRecordNumber(payload, number >> 8);
            }
            else
            {
                base.AddRecordNumber(payload, number);
            }
        }

        protected override int GetCurrentRecord(byte[] packet)
        {
            // The reply's record number is a UInt16 at offset 3 on NAC models and a single byte at
            // offset 2 otherwise.
            int ptr = TcUtility.IsNACModel(_controllerData.Model) ? 3 : 2;
            if (TcUtility.IsNACModel(_controllerData.Model))
                return TcUtility.GetUInt16(packet, ref ptr);
            else
                return TcUtility.GetByte(packet, ref ptr);
        }

        public override async Task SetParameterAsync(RetrieveDeviceMsg msg)
        {
            if (UidHelper.GetDeviceType(msg.StartUid) == DeviceType.MobileCredentialEligibilityTimeFrame)
            {
                // The controller id and device number are kept and only the device type becomes
                // Timezone. EndUid is rebuilt only when one was given.
                int cid = UidHelper.GetControllerId(msg.StartUid);

                msg.StartUid = UidHelper.BuildDeviceUid(DeviceType.Timezone, cid, UidHelper.GetDeviceNumber(msg.StartUid));
                if (!string.IsNullOrEmpty(msg.EndUid))
                {
                    msg.EndUid = UidHelper.BuildDeviceUid(DeviceType.Timezone, cid, UidHelper.GetDeviceNumber(msg.EndUid));
                }
                realTimezoneOnly = true;
            }
            await base.SetParameterAsync(msg);
        }

        protected override async Task UpdateEntityName(byte[] packet, int recordNo)
        {
            if (recordNo != 25) // do not change Mobile credential Eligibilty time frame name
            {
                await base.UpdateEntityName(packet, recordNo);
            }
        }

        protected override DeviceType GetDeviceType(byte[] packet)
        {
            // Every packet is attributed to Timezone, including replies fetched under the
            // holiday-date header.
            return DeviceType.Timezone;
        }

        public override async Task<ErrorCode> ExecuteCommandAsync()
        {
            int start = UidHelper.GetDeviceNumber(_msg.StartUid);
            int end = UidHelper.GetDeviceNumber(_msg.EndUid);
            var errorCode = ErrorCode.NoError;
            // The inherited pass runs for NAC models, or when either end of the request falls in
            // the timezone range.
            if (TcUtility.IsNACModel(_controllerData.Model) || TcUtility.IsTimezoneRange(start) || TcUtility.IsTimezoneRange(end))
                errorCode = await base.ExecuteCommandAsync();

            if (!realTimezoneOnly && !TcUtility.IsNACModel(_controllerData.Model))
            {
                // The range is clamped to 25–41 before the soft-range test. For example, start 1
                // and end 50 become 25 and 41.
                start = Math.Max(25, start);
                end = Math.Min(41, end);
                
                if (TcUtility.IsSoftTimezoneRange(start) || TcUtility.IsSoftTimezoneRange(end))
                {
                    // A clamped start of 25 is moved to 26, so record 25 is not requested in this
                    // pass.
                    if (start < 26)
                    {
                        _msg.StartUid = UidHelper.BuildDeviceUid(DeviceType.Timezone, _controllerData.Id, 26);
                    }
                    // Rebuilding at 41 replaces an original end beyond 41. A smaller end keeps its
                    // original EndUid.
                    if (end == 41)
                    {
                        _msg.EndUid = UidHelper.BuildDeviceUid(DeviceType.Timezone, _controllerData.Id, 41);
                    }
                    // The header stays switched after this call, and this pass's error code
                    // replaces the first pass's result.
                    _header = Header.RetrieveUltraSyncHolidayDateData;
                    errorCode = await base.ExecuteCommandAsync();
                }
            }
            return errorCode;
        }

        protected override string DecodePacket(byte[] packet)
        {
            string json = string.Empty;
            // Timezone replies carry six-byte segments, and byte 1 divided by 6 gives their count.
            // For example, 18 gives 3 segments. Segment data starts at offset 5 on NAC models and
            // at offset 3 otherwise.
            if (TcUtility.IsNACModel(_controllerData.Model) || TcUtility.GetByte(packet, 0) == (byte)Header.V2RetrieveTimeZoneByIndex)
            {
                TimezoneData timezoneData = new TimezoneData();
                int segment_count = TcUtility.GetByte(packet, 1) / 6;
                int idx = TcUtility.IsNACModel(_controllerData.Model) ? 5 : 3;
                timezoneData.Segments = new List<TimezoneSegment>();
                for (int i = 0; i < segment_count; i++)
                {
                    var segment = new TimezoneSegment
                    {
                        StartHour = TcUtility.GetByte(packet, ref idx),
                        StartMinute = TcUtility.GetByte(packet, ref idx),
                        EndHour = TcUtility.GetByte(packet, ref idx),
                        EndMinute = TcUtility.GetByte(packet, ref idx),
                        SegmentDays = TcUtility.GetByte(packet, ref idx),
                        HolidayTypes = TcUtility.GetByte(packet, ref idx),
                    };
                    // Empty segments are dropped, so the JSON can hold fewer segments than the
                    // packet does.
                    if (!TcUtility.IsTimezoneSegmentEmpty(segment))
                        timezoneData.Segments.Add(segment);
                }

                json = JsonSerializer.Serialize(timezoneData);
                // The identity is a checksum over everything from offset 3 onward, so records with
                // identical contents get identical identities.
                byte[] timezonePacket = new byte[packet.Length - 3];
                Array.Copy(packet, 3, timezonePacket, 0, timezonePacket.Length);
                _identity = TcUtility.GenerateChecksum(timezonePacket);
            }
            else
            {
                // Other replies return an empty string. Their identity is a timezone UID built
                // from the record number in byte 2.
                byte recordNo = TcUtility.GetByte(packet, 2);
                _identity = UidHelper.BuildDeviceUid(DeviceType.Timezone, _controllerData.Id, recordNo);
            }
            return json;
        }

        protected override void RemoveRequestListNotInPanel()
        {
            // Record 0 is always removed, and record 25 is removed only on non-NAC models, before
            // the inherited removal for Timezone.
            _requestList.Remove(0);
            if (!TcUtility.IsNACModel(_controllerData.Model))
                _requestList.Remove(25);
            RemoveRequestListNotInPanel(DeviceType.Timezone);
        }
    }
}
