/*
 * Reads the assigned-RAS record (DATA_OR_CARD, READ_ASN_RAS) into JSON, taking the name from
 * offset 9 and setting _deviceEnabled from the decoded options.
 */
using System.Text.Json;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;
using quadavan.ServiceCommon.Shared;

namespace quadavan.Services.RetrieveConfig
{
    internal class RetrieveNacAssignedRasConfig : RetrieveSubHeaderDeviceConfig
    {
        public RetrieveNacAssignedRasConfig(ICommsConnection commsConnection)
            : base(commsConnection, true)
        {
            _header = Header.DATA_OR_CARD;

            _subHeader = SubHeader.READ_ASN_RAS;
        }

        protected override string GetDeviceName(byte[] packet)
        {
            string rasName = TcUtility.GetName(packet, 9, 30);

            return rasName;
        }
        
        protected override string DecodePacket(byte[] packet)
        {
            NacAssignedRasData nacAssignedRasData = new NacAssignedRasData();

            // Fields begin at byte 4: BusFormat (1 byte), DeviceModel (2 bytes), Options, then
            // AperioEAC. Bit 0 of Options is the enabled flag, so 0x01 enables and 0x00 disables.
            int index = 4;
            nacAssignedRasData.BusFormat = TcUtility.GetByte(packet, ref index);
            nacAssignedRasData.DeviceModel = TcUtility.GetUInt16(packet, ref index);
            nacAssignedRasData.Options = TcUtility.GetByte(packet, ref index);
            nacAssignedRasData.AperioEAC = TcUtility.GetByte(packet, ref index);

            bool isEnabled = (nacAssignedRasData.Options & 1) > 0;

            _deviceEnabled = isEnabled;

            return JsonSerializer.Serialize(nacAssignedRasData);
        }
    }
}
