/*
 * Reads a NAC output mapping record with the DEVICE_CONFIG_READ_ALL_2 header and NAC_OUTPUT_MAP
 * sub-header, and turns the reply into JSON: one output-type byte, then one mapped output made of
 * bus address, sub address and a 16-bit device number.
 */
using System.Text.Json;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;

namespace quadavan.Services.RetrieveConfig;

internal class RetrieveNacOutputMapping : RetrieveSubHeaderDeviceConfig
{
    public RetrieveNacOutputMapping(ICommsConnection commsConnection)
        : base(commsConnection, true)
    {
        _header = Header.DEVICE_CONFIG_READ_ALL_2;
        _subHeader = SubHeader.NAC_OUTPUT_MAP;
    }

    protected override string DecodePacket(byte[] packet)
    {
        NacOutputMappingData nacOutputMapping = new NacOutputMappingData();

        // Decoding starts at offset 4 and skips the bytes before it. Each GetByte or GetUInt16
        // call with ref i moves the offset past the bytes it read.
        int i = 4;

        // 4   NAC Inputs Output No
        nacOutputMapping.OutputType = TcUtility.GetByte(packet, ref i);

        // 10  Output
        //     Bus Address  0=No Output
        //     Sub Address
        //     Device Number
        nacOutputMapping.MappedOutput = new NacMappingData
        {
            BusAddress = TcUtility.GetByte(packet, ref i),
            SubAddress = TcUtility.GetByte(packet, ref i),
            DeviceNumber = (ushort?)TcUtility.GetUInt16(packet, ref i)
        };

        return JsonSerializer.Serialize(nacOutputMapping, (JsonSerializerOptions?)null);
    }
}
