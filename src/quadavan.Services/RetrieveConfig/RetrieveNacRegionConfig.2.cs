/*
 * Decodes a NAC region configuration reply into a NacRegionData JSON string. DecodePacket walks
 * the packet from offset 4 in a fixed order. It alternates 24-bit limits with the output mapping
 * each limit drives, then reads the HSU warning and alarm outputs, six alarm levels and a
 * timezone. Every read advances one shared index, so inserting, removing or reordering a field
 * shifts every later offset.
 */
using System.Text.Json;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;

namespace quadavan.Services.RetrieveConfig
{
    internal class RetrieveNacRegionConfig : RetrieveSubHeaderDeviceConfig
    {
        public RetrieveNacRegionConfig(ICommsConnection commsConnection) : base(commsConnection, true)
        {
            _header = GalbevexProtocol.Header.ZonesAssignments;
            _subHeader = GalbevexProtocol.SubHeader.NacRegionConfig;
        }

        protected override string DecodePacket(byte[] packet)
        {
            var data = new NacRegionData();
            var index = 4;

            data.RegionNumber = TcUtility.GetByte(packet, ref index, 0);
            // Reads 32 bits at index without advancing, keeps the low 24 bits, then steps index by
            // 3, so each limit takes three bytes of the packet. HighLimit, MinHsuInRegion and
            // MaxHsuInRegion use the same pattern.
            data.LowLimit = (int)TcUtility.GetUInt32(packet, index) & 0x00FFFFFF;
            index += 3;
            data.BelowLowLimitOutput = new NacMappingData
            {
                BusAddress = TcUtility.GetByte(packet, ref index, 0),
                SubAddress = TcUtility.GetByte(packet, ref index, 0),
                DeviceNumber = TcUtility.GetUInt16(packet, ref index),
            };
            data.HighLimit = (int)TcUtility.GetUInt32(packet, index) & 0x00FFFFFF;
            index += 3;
            data.HighLimitOutput = new NacMappingData
            {
                BusAddress = TcUtility.GetByte(packet, ref index, 0),
                SubAddress = TcUtility.GetByte(packet, ref index, 0),
                DeviceNumber = TcUtility.GetUInt16(packet, ref index),
            };
            data.RegionFlags = TcUtility.GetByte(packet, ref index, 0);
            data.MinHsuInRegion = (int)TcUtility.GetUInt32(packet, index) & 0x00FFFFFF;
            index += 3;
            data.BelowMinHsuOutput = new NacMappingData
            {
                BusAddress = TcUtility.GetByte(packet, ref index, 0),
                SubAddress = TcUtility.GetByte(packet, ref index, 0),
                DeviceNumber = TcUtility.GetUInt16(packet, ref index),
            };
            data.MaxHsuInRegion = (int)TcUtility.GetUInt32(packet, index) & 0x00FFFFFF;
            index += 3;
            data.MaxHsuOutput = new NacMappingData
            {
                BusAddress = TcUtility.GetByte(packet, ref index, 0),
                SubAddress = TcUtility.GetByte(packet, ref index, 0),
                DeviceNumber = TcUtility.GetUInt16(packet, ref index),
            };
            // The 16-bit warning time comes directly before its output mapping. The alarm output
            // that follows has no limit field of its own.
            data.HsuWarningTime = TcUtility.GetUInt16(packet, ref index);
            data.HsuWarningOutput = new NacMappingData
            {
                BusAddress = TcUtility.GetByte(packet, ref index, 0),
                SubAddress = TcUtility.GetByte(packet, ref index, 0),
                DeviceNumber = TcUtility.GetUInt16(packet, ref index),
            };
            data.HsuAlarmOutput = new NacMappingData
            {
                BusAddress = TcUtility.GetByte(packet, ref index, 0),
                SubAddress = TcUtility.GetByte(packet, ref index, 0),
                DeviceNumber = TcUtility.GetUInt16(packet, ref index),
            };

            data.AlarmLevels = new List<byte>();
            // Exactly six level bytes are consumed whatever their values, so the Timezone read
            // below always starts six bytes after the alarm output.
            for (int i = 0; i < 6; i++)
            {
                data.AlarmLevels.Add(TcUtility.GetByte(packet, ref index, 0));
            }

            //Remove all unused zeroed entries from the end of the 
            //Alarm level list until the last entry is non-zero...
            for (var i = data.AlarmLevels.Count - 1; i >= 0; i--)
            {
                if (data.AlarmLevels[i] != 0) break;
                data.AlarmLevels.RemoveAt(i);
            }

            data.Timezone = TcUtility.GetUInt16(packet, ref index);

            //Return to the caller...
            return JsonSerializer.Serialize(data);
        }
    }
}
