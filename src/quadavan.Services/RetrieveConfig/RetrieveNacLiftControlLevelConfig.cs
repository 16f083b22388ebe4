/*
 * Decodes one lift control level reply into JSON. The reply holds a name, 16 assigned-floor bytes
 * and eight 6-byte timezone segments. Segments that have neither days nor holiday types are left
 * out.
 */
using System.Text.Json;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.RetrieveConfig
{
    internal class RetrieveNacLiftControlLevelConfig : RetrieveSubHeaderDeviceConfig
    {
        public RetrieveNacLiftControlLevelConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
            _header = GalbevexProtocol.Header.ControllerOutputs;
            _subHeader = GalbevexProtocol.SubHeader.OutputsConfigurationLiftControlLevel;
        }

        protected override string GetDeviceName(byte[] packet)
        {
            // The name read starts at offset 4, with width 30, and the data fields start straight
            // after it at 34.
            return TcUtility.GetName(packet, 4, 30);
        }

        protected override string DecodePacket(byte[] packet)
        {
            NacLiftControlLevelData data = new NacLiftControlLevelData();

            // read assigned floors
            int startIndex = 34;
            data.AssignedFloors = new List<byte>();
            for (int i = 0; i < 16; i++)
            {
                data.AssignedFloors.Add(TcUtility.GetByte(packet, ref startIndex));
            }

            // read timezone segments
            data.TimezoneSegments = new List<TimezoneSegmentPacket>();
            for (int i = 0; i < 8; i++)
            {
                TimezoneSegmentPacket seg = new TimezoneSegmentPacket();
                seg.StartHour = TcUtility.GetByte(packet, ref startIndex);
                seg.StartMinute = TcUtility.GetByte(packet, ref startIndex);
                seg.EndHour = TcUtility.GetByte(packet, ref startIndex);
                seg.EndMinute = TcUtility.GetByte(packet, ref startIndex);
                seg.SegmentDays = TcUtility.GetByte(packet, ref startIndex);
                seg.HolidayTypes = TcUtility.GetByte(packet, ref startIndex);
                // Skipping a segment happens after its six bytes are read, so the following
                // segments stay aligned.
                if (seg.SegmentDays == 0 && seg.HolidayTypes == 0)
                {
                    continue;
                }
                data.TimezoneSegments.Add(seg);
            }

            return JsonSerializer.Serialize(data);
        }
    }
}
