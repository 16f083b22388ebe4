/*
 * Decodes a NAC output mapping reply into JSON. The reply holds an output-type byte followed by
 * one mapped output, which is a bus address, a sub address and a device number. The header and sub
 * header set in the constructor choose which reply is decoded.
 */
using System.Text.Json;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;

namespace quadavan.Services.RetrieveConfig
{
    internal class RetrieveNacOutputMapping : RetrieveSubHeaderDeviceConfig
    {
        public RetrieveNacOutputMapping(ICommsConnection commsConnection) : base(commsConnection, true)
        {
            _header = GalbevexProtocol.Header.ZonesAssignments;
            _subHeader = GalbevexProtocol.SubHeader.NacOutputMapping;
        }

        protected override string DecodePacket(byte[] packet)
        {
            var data = new NacOutputMappingData();
            // Fields start at offset 4. The bytes before it are not read here.
            var index = 4;

            data.OutputType = TcUtility.GetByte(packet, ref index, 0);

            data.MappedOutput = new NacMappingData
            {
                BusAddress = TcUtility.GetByte(packet, ref index, 0),
                SubAddress = TcUtility.GetByte(packet, ref index, 0),
                DeviceNumber = TcUtility.GetUInt16(packet, ref index),
            };

            //Return to the caller...
            return JsonSerializer.Serialize(data);
        }
    }
}
