/*
 * Decodes a NAC region configuration reply (DEVICE_CONFIG_READ_ALL_2, REGION_CONFIGURATION) into
 * NacRegionData and returns it as JSON. The packet is read strictly in sequence from offset 4:
 * region number, then the low and high limits, each followed by an output mapping. Next come the
 * flags, the minimum and maximum HSU counts with their outputs, a warning time, the warning and
 * alarm outputs, six alarm-level bytes and a timezone. Each field starts where the one before it
 * ended, so changing the width of one field shifts every later field.
 */
using System.Text.Json;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;

namespace quadavan.Services.RetrieveConfig;

internal class RetrieveNacRegionConfig : RetrieveSubHeaderDeviceConfig
{
    public RetrieveNacRegionConfig(ICommsConnection commsConnection)
        : base(commsConnection, true)
    {
        _header = Header.DEVICE_CONFIG_READ_ALL_2;
        _subHeader = SubHeader.REGION_CONFIGURATION;
    }

    protected override string DecodePacket(byte[] packet)
    {
        NacRegionData nacRegionData = new NacRegionData();

        int i = 4;

        // 4   Region Number
        nacRegionData.RegionNumber = TcUtility.GetByte(packet, ref i);

        // 14  Region Limits and Outputs: <Must Follow Exactly This Sequence>
        //     Below Low Limit Ascii -> Int 
        nacRegionData.LowLimit = (int)TcUtility.GetUInt32(packet, i) & 0x00FFFFFF; i += 3;

        //     Outputs: Bus Address  0=No Output
        //              Sub Address
        //              Device Number
        nacRegionData.BelowLowLimitOutput = new NacMappingData
        {
            BusAddress = TcUtility.GetByte(packet, ref i),
            SubAddress = TcUtility.GetByte(packet, ref i),
            DeviceNumber = (ushort?)TcUtility.GetUInt16(packet, ref i)
        };

        //     Above High Limit Ascii -> Int 
        nacRegionData.HighLimit = (int)TcUtility.GetUInt32(packet, i) & 0x00FFFFFF; i += 3;

        //     Outputs: Bus Address  0=No Output
        //              Sub Address 
        //              Device Number 
        nacRegionData.HighLimitOutput = new NacMappingData
        {
            BusAddress = TcUtility.GetByte(packet, ref i),
            SubAddress = TcUtility.GetByte(packet, ref i),
            DeviceNumber = (ushort?)TcUtility.GetUInt16(packet, ref i)
        };

        // 2 + 3 + (12 * 6) = 77  Region Flags byte  
        nacRegionData.RegionFlags = TcUtility.GetByte(packet, ref i);
        //  Outputs: Bus Address  0=No Output
        //           Sub Address 
        //           Device Number
        //     Min Hsu In Ascii -> Int 
        nacRegionData.MinHsuInRegion = (int)TcUtility.GetUInt32(packet, i) & 0x00FFFFFF; i += 3;

        nacRegionData.BelowMinHsuOutput = new NacMappingData
        {
            BusAddress = TcUtility.GetByte(packet, ref i),
            SubAddress = TcUtility.GetByte(packet, ref i),
            DeviceNumber = (ushort?)TcUtility.GetUInt16(packet, ref i)
        };

        nacRegionData.MaxHsuInRegion = (int)TcUtility.GetUInt32(packet, i) & 0x00FFFFFF; i += 3;

        nacRegionData.MaxHsuOutput = new NacMappingData
        {
            BusAddress = TcUtility.GetByte(packet, ref i),
            SubAddress = TcUtility.GetByte(packet, ref i),
            DeviceNumber = (ushort?)TcUtility.GetUInt16(packet, ref i)
        };

        nacRegionData.HsuWarningTime = TcUtility.GetUInt16(packet, ref i);

        nacRegionData.HsuWarningOutput = new NacMappingData()
        {
            BusAddress = TcUtility.GetByte(packet, ref i),
            SubAddress = TcUtility.GetByte(packet, ref i),
            DeviceNumber = (ushort?)TcUtility.GetUInt16(packet, ref i)
        };

        nacRegionData.HsuAlarmOutput = new NacMappingData()
        {
            BusAddress = TcUtility.GetByte(packet, ref i),
            SubAddress = TcUtility.GetByte(packet, ref i),
            DeviceNumber = (ushort?)TcUtility.GetUInt16(packet, ref i)
        };

        nacRegionData.AlarmLevels = new List<byte>();
        // Exactly six alarm-level bytes are consumed whatever their values, so the offset of the
        // timezone stays fixed.
        for (int j = 0; j < 6; j++)
        {
            nacRegionData.AlarmLevels.Add(TcUtility.GetByte(packet, ref i));
        }

        // Trailing zero levels are removed from the end only. For example, 3,5,0,0,0,0 becomes 3,5
        // and 0,2,0,0,0,0 becomes 0,2, while all zeros leaves an empty list.
        for (int j = nacRegionData.AlarmLevels.Count - 1; j >= 0; j--)
        {
            if (nacRegionData.AlarmLevels[j] != 0)
                break;

            nacRegionData.AlarmLevels.RemoveAt(j);
        }

        // The timezone is read at the offset reached after all six level bytes, whatever the
        // length of the trimmed list.
        nacRegionData.Timezone = TcUtility.GetUInt16(packet, ref i);

        return JsonSerializer.Serialize(nacRegionData, (JsonSerializerOptions?)null);
    }
}
