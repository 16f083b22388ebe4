/*
 * Decodes a NAC assigned RAS record into a JSON object and reads the device name from byte 9
 * onward. Bit 0 of the options byte decides whether the device counts as enabled.
 */
using quadavan.ServiceCore.Shared;
using System.Text.Json;

namespace quadavan.Services.RetrieveConfig
{
    internal class RetrieveNacAssignedRasConfig : RetrieveSubHeaderDeviceConfig
    {
        public RetrieveNacAssignedRasConfig(ICommsConnection commsConnection)
            : base(commsConnection, true)
        {
            _header = TecomProtocol.Header.NAC_DOOR_LIFT_NAME;
            _subHeader = TecomProtocol.SubHeader.NAC_DOOR_LIFT_ASSIGNED_RAS;
        }

        protected override string GetDeviceName(byte[] packet)
        {
            return TcUtility.GetName(packet, 9, packet.Length);
        }

        protected override string DecodePacket(byte[] packet)
        {
            var data = new NacAssignedRasData();
            int offset = 4;

            // The reads take offset by ref and each steps past the field it read, so the order of
            // these lines is the packet layout.
            data.BusFormat = TcUtility.GetByte(packet, ref offset);
            data.DeviceModel = TcUtility.GetUInt16(packet, ref offset); //bytes 5-6
            data.Options = TcUtility.GetByte(packet, ref offset);
            data.AperioEAC = TcUtility.GetByte(packet, ref offset);

            // Only bit 0 is tested: options 0x05 gives enabled, 0x04 gives disabled.
            var val = (data.Options & 0x01) > 0;
            _deviceEnabled = val;

            return JsonSerializer.Serialize(data);
        }
    }
}
