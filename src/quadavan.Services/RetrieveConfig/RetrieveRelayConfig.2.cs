using System.Text.Json;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;

namespace quadavan.Services.RetrieveConfig
{
    [ConfigAttribute((byte)DeviceType.Relay)]
    internal class RetrieveRelayConfig : RetrieveDoubleByteConfig
    {
        public RetrieveRelayConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
            _header = GalbevexProtocol.Header.RelayConfig;
        }

        protected override string DecodePacket(byte[] packet)
        {
            var data = new RelayData();
            var index = 4; //Ignore the first 4 bytes...

            data.EventNo = TcUtility.GetByte(packet, ref index, 0);
            //Adjust to account for the fact that the ums+ value 0 is the 1st event...
            data.EventNo = (short)(data.EventNo == 255 ? 0 : data.EventNo + 1);

            var flag = TcUtility.GetByte(packet, ref index, 0);
            // The low 6 bits are the timezone (0 to 63), bit 7 means inactive during the timezone,
            // and bit 6 means inverted. For example, 0xC5 gives timezone 5, inactive, inverted.
            data.TimezoneNo = (short)(flag & 0x3F);
            data.InactiveDuringTZ = ((flag & 0x80) != 0);
            data.Inverted = ((flag & 0x40) != 0);

            //Return to the caller...
            return JsonSerializer.Serialize(data);
        }
    }
}
