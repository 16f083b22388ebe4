/*
 * Encodes one input's JSON configuration into a single packet for the double-byte base class to
 * send: a leading type byte 48, a length byte, then the fields. The field layout always comes to
 * 22 bytes, so every packet is 24 bytes long.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.SendConfig
{
    [Config(ServiceCommon.DeviceType.Input)]
    internal class SendInputConfig : SendDoubleByteConfig
    {
        public SendInputConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
        }

        protected override Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
        {
            List<byte> sendData = new List<byte>();

            InputData inputData = JsonSerializer.Deserialize<InputData>(configData);

            // The device number goes out as two bytes, low byte first.
            int deviceNumber = UidHelper.GetDeviceNumber(_msg.DeviceUid);

            sendData.Add((byte)deviceNumber);
            sendData.Add((byte)(deviceNumber >> 8));
            sendData.Add(inputData.InputType);

            // For these input types, the two area bytes carry the alarm group made zero-based, so
            // an alarm group of 1 becomes 0; an alarm group of 0 also gives 0.
            if (inputData.InputType == 6 || inputData.InputType == 9 ||
                inputData.InputType == 31 || inputData.InputType == 34 ||
                inputData.InputType == 35 || inputData.InputType == 73 ||
                inputData.InputType == 74
                )
            {
                sendData.Add((byte)(inputData.AlarmGroup > 0 ? inputData.AlarmGroup - 1 : 0));
                sendData.Add(0x00);
            }
            else
            {
                // For other input types, an area above 0 fills the first byte; with no area, the
                // area group fills the second byte instead.
                if (inputData.Area > 0)
                {
                    sendData.Add(inputData.Area);
                    sendData.Add(0x00);
                }
                else
                {
                    sendData.Add(0x00);
                    sendData.Add(inputData.AreaGroup);
                }
            }

            byte testType = inputData.TestType;
            // Bit 24 of InputFlags sets the top bit of the test type. For example, flags
            // 0x01000005 turn test type 3 into 0x83.
            if(0 != (inputData.InputFlags >> 24 & 1))
            {
                testType |= 0x80;
            }

            sendData.Add(testType);
            sendData.AddRange(new byte[] { 0, 0, 0, 0, 0, 0, 0 });

            // A missing preferred camera is sent as 0.
            if (!inputData.PreferredCamera.HasValue)
            {
                inputData.PreferredCamera = 0;
            }

            sendData.Add(inputData.PreferredCamera.Value);
            sendData.Add(0);
            // InputFlags is split across the packet: bits 0 to 15 go here, bits 16 to 23 go in the
            // last byte, and bit 24 travels in the test type.
            sendData.Add((byte)inputData.InputFlags);
            sendData.Add((byte)(inputData.InputFlags >> 8));
            sendData.Add(inputData.E_Programmable);
            sendData.Add(inputData.CommsMessage);
            sendData.Add(inputData.TestWithin);
            sendData.Add(inputData.E_SecondProgrammable);
            sendData.Add((byte)(inputData.InputFlags >> 16));

            List<byte> packet = new List<byte>();
            packet.Add(48);
            packet.Add((byte)sendData.Count);
            packet.AddRange(sendData);

            return Task.FromResult<IList<byte[]>>(new List<byte[]>
            {
                packet.ToArray()
            });
        }
    }
}
