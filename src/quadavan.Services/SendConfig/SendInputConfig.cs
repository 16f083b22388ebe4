/*
 * Encodes an input point's JSON configuration into one input command frame. The sub-frame is a
 * fixed 22 bytes: device number (low byte first), input type, two bytes holding an alarm group or
 * an area depending on the type, then the test type. Seven zero bytes, the preferred camera, a
 * zero byte, the input flags and further option bytes follow. The sub-frame is wrapped with the
 * input command header and its length, and returned as the only frame in the list.
 */
using quadavan.ServiceCore.Shared;
using quadavan.Services.RetrieveConfig;
using System.Text.Json;

namespace quadavan.Services.SendConfig;

[Config(DeviceType.Input)]
class SendInputConfig : SendDoubleByteConfig
{
    public SendInputConfig(ICommsConnection commsConnection)
        : base(commsConnection)
    {
    }

    protected override Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
    {
        var subFrame = new List<byte>();
        var inputData = JsonSerializer.Deserialize<InputData>(configData)!;
        var deviceNo = UidHelper.GetDeviceNumber(_msg.DeviceUid);
        subFrame.Add((byte)deviceNo);
        subFrame.Add((byte)(deviceNo >> 8));
        subFrame.Add(inputData.InputType);
        if (inputData.InputType == GalbevexProtocol.InputType_Alarm ||
            inputData.InputType == GalbevexProtocol.InputType_AccessDelay ||
            inputData.InputType == GalbevexProtocol.InputType_Custom1 ||
            inputData.InputType == GalbevexProtocol.InputType_Custom2 ||
            inputData.InputType == GalbevexProtocol.InputType_Custom3 ||
            inputData.InputType == GalbevexProtocol.InputType_Zone_StartUp_Delay ||
            inputData.InputType == GalbevexProtocol.InputType_Zone_Intruder_Delay)
        {
            subFrame.Add((byte)(inputData.AlarmGroup > 0 ? inputData.AlarmGroup - 1 : 0)); // -1 for the reason that device alarm group is ranging from 1 to 256, but the device config data is ranging from 0 to 255
            subFrame.Add(0); // To keep byte size consistent
        }
        else
        {
            // For non-alarm types, a nonzero area goes in the first byte; otherwise the area group
            // goes in the second byte, so the two are never both set.
            if (inputData.Area > 0)
            {
                subFrame.Add(inputData.Area);
                subFrame.Add(0); // To keep byte size consistent
            }
            else
            {
                subFrame.Add(0); // To keep byte size consistent
                subFrame.Add(inputData.AreaGroup);
            }
        }

        var testType = inputData.TestType;
        // Bit 24 of InputFlags is carried as bit 7 of the test type byte. For example, flags
        // 0x01000000 with test type 3 give 0x83.
        if (((inputData.InputFlags >> 24) & 0x1) > 0)
            testType |= 0x80;
        subFrame.Add(testType);
        subFrame.AddRange(new byte[7]); // Passcode List is removed in System 30
        
        // A missing camera is stored back into inputData as 0 and sent as 0.
        if (!inputData.PreferredCamera.HasValue)
            inputData.PreferredCamera = (byte)0;
        subFrame.Add(inputData.PreferredCamera.Value);

        subFrame.Add((byte)0);
        // InputFlags is split across three bytes: bits 0–7 and 8–15 here, and bits 16–23 as the
        // last byte of the sub-frame.
        subFrame.Add((byte)inputData.InputFlags);
        subFrame.Add((byte)(inputData.InputFlags >> 8));
        subFrame.Add(inputData.E_Programmable);

        //Bit0-Bit1 =>TCP and UDP
        //Bit2 =>SMS
        //Bit3 =>Signal
        subFrame.Add(inputData.CommsMessage);

        subFrame.Add(inputData.TestWithin);

        subFrame.Add(inputData.E_SecondProgrammable);

        subFrame.Add((byte)(inputData.InputFlags >> 16));


        var payload = new List<byte>();
        payload.Add((byte)GalbevexProtocol.Header.CmdInput);
        payload.Add((byte)subFrame.Count);
        payload.AddRange(subFrame);

        return Task.FromResult<IList<byte[]>>([payload.ToArray()]);
    }

}
