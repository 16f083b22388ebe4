/*
 * Fetches timezone records for three requested types: Timezone, NacTimezone and SoftLoadTimezone.
 * Results are always stored under the Timezone device type. NAC models use two-byte record numbers
 * and a single request pass. Other models may run a second pass with the soft-load header for
 * records clamped to 25–41, starting no lower than 26. `SetParameterAsync` rewrites soft-load UIDs
 * into Timezone UIDs before the base sets up the request, and it flags the run so
 * `ExecuteCommandAsync` skips that second pass.
 */
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.RetrieveConfig
{
    [Config(DeviceType.Timezone)]
    [Config(DeviceType.NacTimezone)]
    [Config(DeviceType.SoftLoadTimezone)]
    internal class RetrieveTimezoneConfig : RetrieveHolidayConfig
    {
        /// <summary>
        /// Set only by `SetParameterAsync` for a SoftLoadTimezone request; when true, the soft-load
        /// pass is skipped.
        /// </summary>
        private bool realTimezoneOnly;
        public RetrieveTimezoneConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
            _header = GalbevexProtocol.Header.RetrieveTimezone;
            _nacSubHeader = GalbevexProtocol.SubHeader.RetrieveNACTimezone;
            _inProgressKey = "Timezone";
        }

        protected override void AddRecordNumber(List<byte> payload, int number)
        {
            // NAC record numbers go out as two calls: the value, then the value shifted right by
            // 8, e.g. 300 sends 300 then 1.
            if (TcUtility.IsNACModel(_controllerData.Model))
            {
                base.AddRecordNumber(payload, number);
                base.AddRecordNumber(payload, number >> 8);
            }
            else
                base.AddRecordNumber(payload, number);
        }

        protected override int GetCurrentRecord(byte[] packet)
        {
            // NAC replies carry a 16-bit record number at index 3; others carry one byte at index
            // 2.
            int offset = TcUtility.IsNACModel(_controllerData.Model) ? 3 : 2;
            if (!TcUtility.IsNACModel(_controllerData.Model))
                return TcUtility.GetByte(packet, ref offset);

            return TcUtility.GetUInt16(packet, ref offset);
        }

        public override async Task SetParameterAsync(RetrieveDeviceMsg msg)
        {
            if (UidHelper.GetDeviceType(msg.StartUid) == DeviceType.SoftLoadTimezone)
            {
                int panelId = UidHelper.GetControllerId(msg.StartUid);
                // Keeps the panel id and device numbers but changes the type to Timezone, so the
                // rest of the run stores ordinary timezones.
                msg.StartUid = UidHelper.BuildDeviceUid(DeviceType.Timezone, panelId, UidHelper.GetDeviceNumber(msg.StartUid));
                if (!string.IsNullOrEmpty(msg.EndUid))
                    msg.EndUid = UidHelper.BuildDeviceUid(DeviceType.Timezone, panelId, UidHelper.GetDeviceNumber(msg.EndUid));

                realTimezoneOnly = true;
            }
            await base.SetParameterAsync(msg);
        }

        protected override async Task UpdateEntityName(byte[] packet, int recordNo)
        {
            // Record 25 never has its name updated.
            if (recordNo == 25)
                return;
            await base.UpdateEntityName(packet, recordNo);
        }

        protected override DeviceType GetDeviceType(byte[] packet) => DeviceType.Timezone;

        public override async Task<ErrorCode> ExecuteCommandAsync()
        {
            int start = UidHelper.GetDeviceNumber(_msg.StartUid), end = UidHelper.GetDeviceNumber(_msg.EndUid);
            ErrorCode code = ErrorCode.Success;

            // The plain timezone pass runs for every NAC model, and for other models when either
            // bound passes `IsTimezoneRange`.
            if (TcUtility.IsNACModel(_controllerData.Model) || TcUtility.IsTimezoneRange(start) || TcUtility.IsTimezoneRange(end))
                code = await base.ExecuteCommandAsync();

            if (!realTimezoneOnly && !TcUtility.IsNACModel(_controllerData.Model))
            {
                // The soft-load pass is limited to 25–41, and the start is then raised to 26 when
                // below it, e.g. a request for 1–50 becomes 26–41.
                start = Math.Max(25, start);
                end = Math.Min(41, end);

                if (TcUtility.IsSoftTimezoneRange(start) || TcUtility.IsSoftTimezoneRange(end))
                {
                    if (start < 26)
                        _msg.StartUid = UidHelper.BuildDeviceUid(DeviceType.Timezone, _controllerData.Id, 26);

                    if (end == 41)
                        _msg.EndUid = UidHelper.BuildDeviceUid(DeviceType.Timezone, _controllerData.Id, 41);

                    // Changes the header for this instance, so later requests and `DecodePacket`
                    // see the soft-load header. The second pass's result replaces the first pass's
                    // code.
                    _header = GalbevexProtocol.Header.RetrieveSoftLoadTimezone;
                    code = await base.ExecuteCommandAsync();
                }
            }
            return code;
        }

        protected override string DecodePacket(byte[] packet)
        {
            string json = string.Empty;

            // Plain timezone replies are decoded into segments. Any other reply, namely soft-load,
            // yields empty JSON and an identity that is a Timezone UID.
            if (TcUtility.IsNACModel(_controllerData.Model) ||
                TcUtility.GetByte(packet, 0) == (byte)GalbevexProtocol.Header.RetrieveTimezone)
            {
                var timezoneSegments = new TimezoneData();
                // Byte 1 divided by 6 gives the segment count, since each segment is six bytes,
                // e.g. 24 gives 4 segments.
                int noOfSegments = TcUtility.GetByte(packet, 1) / 6;
                // Segment data starts at index 5 on NAC models, after the two-byte record number,
                // and at index 3 otherwise.
                int timePeriodOffset = TcUtility.IsNACModel(_controllerData.Model) ? 5 : 3;

                timezoneSegments.Segments = [];
                for (int i = 0; i < noOfSegments; i++)
                {
                    var segment = new TimezoneSegment
                    {
                        StartHour = TcUtility.GetByte(packet, ref timePeriodOffset),
                        StartMinute = TcUtility.GetByte(packet, ref timePeriodOffset),
                        EndHour = TcUtility.GetByte(packet, ref timePeriodOffset),
                        EndMinute = TcUtility.GetByte(packet, ref timePeriodOffset),
                        SegmentDays = TcUtility.GetByte(packet, ref timePeriodOffset),
                        HolidayTypes = TcUtility.GetByte(packet, ref timePeriodOffset)
                    };

                    // Empty segments are dropped, so the JSON list may be shorter than the segment
                    // count.
                    if (!TcUtility.IsTimezoneSegmentEmpty(segment))
                        timezoneSegments.Segments.Add(segment);
                }

                json = JsonSerializer.Serialize(timezoneSegments);

                // The identity is a checksum of every byte from index 3 to the end, so identical
                // timezone data gives the same identity.
                var dataOnly = new byte[packet.Length - 3];
                Array.Copy(packet, 3, dataOnly, 0, dataOnly.Length);
                _identity = TcUtility.GenerateChecksum(dataOnly);
            }
            else
            {
                byte recordNo = TcUtility.GetByte(packet, 2);
                _identity = UidHelper.BuildDeviceUid(DeviceType.Timezone, _controllerData.Id, recordNo);
            }
            return json;
        }

        protected override void RemoveRequestListNotInPanel()
        {
            // Record 0 is never treated as missing, and record 25 is also kept on non-NAC models,
            // before the cleanup deletes stored Timezone devices.
            _requestList.Remove(0);
            if (!TcUtility.IsNACModel(_controllerData.Model))
                _requestList.Remove(25);
            RemoveRequestListNotInPanel(DeviceType.Timezone);
        }
    }
}
