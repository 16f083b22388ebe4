using System.Text.Json;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;

namespace quadavan.Services.RetrieveConfig
{
    [Config(DeviceType.Input)]
    class RetrieveInputConfig : RetrieveDoubleByteConfig
    {
        public RetrieveInputConfig(ICommsConnection commsConnection)
            : base(commsConnection)
        {
            _header = GalbevexProtocol.Header.INPUT_CFG;
        }

        protected override string DecodePacket(byte[] packet)
        {
            var inputData = new InputData();

            // Decoding starts at a fixed offset of 4 rather than a named protocol constant.
            int i = 4;

            inputData.InputType = TcUtility.GetByte(packet, ref i);

            ushort word = TcUtility.GetUInt16(packet, ref i);
            // For these input types the low byte holds an alarm control level; for the others it
            // holds an area or area group.
            if (inputData.InputType == 6 || inputData.InputType == 9 || inputData.InputType == 31 || inputData.InputType == 34 || inputData.InputType == 35 || inputData.InputType == 73 || inputData.InputType == 74)//if input type is Alarm common or Common or user extraf1 or mfa alarm or overtime alarm or airlock or hoist alarm
            {
                //control level
                inputData.AlarmGroup = (byte)(word & 0xFF);
                // Stored one higher than the raw byte, so a raw 0 becomes level 1.
                inputData.AlarmGroup += 1;
            }
            else
            {
                // A non-zero low byte is an area number; only when it is zero is the high byte
                // read as an area group.
                if ((word & 0xFF) > 0)//input control level area #
                {
                    inputData.Area = (byte)(word & 0xFF);
                }
                else//input area group
                {
                    inputData.AreaGroup = (byte)((word >> 8) & 0xFF);
                }
            }

            byte testType = TcUtility.GetByte(packet, ref i);//test type
            // The top bit is stripped here and carried instead as bit 24 of InputFlags below.
            inputData.TestType = (byte)(testType & ~0x80);//different to input editor which uses 0x80 to denote extended test
            // Skips bytes that are not decoded; the cursor must land on the camera byte.
            i += 7;
            inputData.PreferredCamera = TcUtility.GetByte(packet, ref i);

            i += 1;

            inputData.InputFlags = TcUtility.GetUInt16(packet, ref i);
            inputData.E_Programmable= TcUtility.GetByte(packet, ref i);
            inputData.CommsMessage = TcUtility.GetByte(packet, ref i);
            inputData.TestWithin = TcUtility.GetByte(packet, ref i);
            inputData.E_SecondProgrammable= TcUtility.GetByte(packet, ref i);
            int byte28 = TcUtility.GetByte(packet, ref i);
            // Byte 28 fills bits 16 to 23 of InputFlags above the 16-bit word read earlier.
            inputData.InputFlags |= (byte28 << 16);
            if ((testType & 0x80) > 0)//extended test mode
            {
                inputData.InputFlags |= 1 << 24;//set extended test bit
            }

            return JsonSerializer.Serialize(inputData, null);
        }
    }
}
