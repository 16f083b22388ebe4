/*
 * Decodes a lift control level reply into JSON. The reply holds a 30-byte name at offset 4,
 * sixteen floor assignment bytes from offset 34, and eight 6-byte timezone segments from offset
 * 50. Only segments with days or holiday types set are kept.
 */
using System.Collections.Generic;
using System.Text.Json;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.ServiceCore.Shared;


namespace quadavan.Services.RetrieveConfig
{
    internal class RetrieveNacLiftControlLevelConfig : RetrieveSubHeaderDeviceConfig
    {
        public RetrieveNacLiftControlLevelConfig(ICommsConnection commsConnection)
            : base(commsConnection, true)
        {
            _header = GalbevexProtocol.Header.NAC_LIFT_PARAM;
            _subHeader = GalbevexProtocol.SubHeader.LIFT_CTRL_LEVEL_CFG;
        }

        protected override string GetDeviceName(byte[] packet)
        {
            // The name takes offsets 4 to 33, which is why the data reading starts at 34.
            return TcUtility.GetName(packet, 4, 30);
        }

        protected override string DecodePacket(byte[] packet)
        {
            // Decode the packet
            NacLiftControlLevelData data = new NacLiftControlLevelData();
            // Floor Assignment
            int index = 34;
            data.AssignedFloors = new List<byte>();
            for (int i = 0; i < 16; ++i)
            {
                data.AssignedFloors.Add(TcUtility.GetByte(packet, ref index, 0x00));
            }
            // TC Control Level Segments
            data.TimezoneSegments = new List<TimezoneSegmentPacket>();
            // The eight segments run from offset 50 up to offset 97.
            for (int i = 0; i < 8; ++i)
            {
                TimezoneSegmentPacket tzseg = new TimezoneSegmentPacket();
                tzseg.StartHour = TcUtility.GetByte(packet, ref index, 0x00);
                tzseg.StartMinute = TcUtility.GetByte(packet, ref index, 0x00);
                tzseg.EndHour = TcUtility.GetByte(packet, ref index, 0x00);
                tzseg.EndMinute = TcUtility.GetByte(packet, ref index, 0x00);
                tzseg.SegmentDays = TcUtility.GetByte(packet, ref index, 0x00);
                tzseg.HolidayTypes = TcUtility.GetByte(packet, ref index, 0x00);

                // A segment with no days and no holiday types is treated as unused.
                if (tzseg.SegmentDays != 0 || tzseg.HolidayTypes != 0)
                    data.TimezoneSegments.Add(tzseg);
            }

            return JsonSerializer.Serialize(data);
        }
    }
}
