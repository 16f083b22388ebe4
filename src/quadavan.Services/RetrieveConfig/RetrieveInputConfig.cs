/*
 * Decodes an input descriptor response into InputData and returns it as JSON. Fields are read in a
 * fixed order through a cursor passed by ref, and a few spans are skipped. The input type decides
 * how the area word is interpreted. Bits from two separate bytes are packed into InputFlags above
 * its first 16 bits.
 */
using System.Text.Json;
using static quadavan.ServiceCore.Shared.TecomProtocol;
using Abp.Domain.Repositories;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.RetrieveConfig;

[Config(DeviceType.Input)]
internal class RetrieveInputConfig : RetrieveDoubleByteConfig
{
    public RetrieveInputConfig(ICommsConnection commsConnection): base(commsConnection)
	{
		_header = GalbevexProtocol.Header.DESCRIPTOR_16B;
	}

    protected override string DecodePacket(byte[] packet)
    {
        var inputData = new InputData();

        // Fields start at index 4. The order and widths below must match the response layout, or
        // every later field shifts.
        int index = 4;
        inputData.InputType = TcUtility.GetByte(packet, ref index);
        var areaOrGroup = TcUtility.GetUInt16(packet, ref index);
        // For these alarm-style types, the low byte is an alarm group stored one higher, so raw 0
        // becomes 1. For other types, a non-zero low byte is an area. If the low byte is zero, the
        // high byte is an area group, so 0x0300 gives AreaGroup 3.
        if((inputData.InputType == (byte)InputType.Alarm) || 
           (inputData.InputType == (byte)InputType.UnsetDelay) ||
           (inputData.InputType == (byte)InputType.SetFinal) ||
           (inputData.InputType == (byte)InputType.Manual) ||
           (inputData.InputType == (byte)InputType.Seismic) ||
           (inputData.InputType == (byte)InputType.ManualBypass) ||
           (inputData.InputType == (byte)InputType.ManualBypassSC))
        {
            inputData.AlarmGroup = (byte)(areaOrGroup & 0x00FF);
            inputData.AlarmGroup++;
        }
        else if((areaOrGroup & 0x00FF) > 0)
        {
            inputData.Area = (byte)(areaOrGroup & 0x00FF);
        }
        else
        {
            inputData.AreaGroup = (byte)((areaOrGroup & 0xFF00) >> 8);
		}

        int testTypeData = TcUtility.GetByte(packet, ref index);
        // The top bit is kept out of TestType and is added later as bit 24 of InputFlags. For
        // example, 0x83 gives TestType 3 and sets 0x01000000.
        inputData.TestType = (byte)(testTypeData & 0x7F);
        // Seven bytes between the test type and the preferred camera are skipped.
        index = index + 7;

        inputData.PreferredCamera = TcUtility.GetByte(packet, ref index);
        // One byte after the preferred camera is skipped before the flags word.
        index++;
        
		inputData.InputFlags = TcUtility.GetUInt16(packet, ref index);
        inputData.E_Programmable = TcUtility.GetByte(packet, ref index);

        inputData.CommsMessage = TcUtility.GetByte(packet, ref index);
        inputData.TestWithin = TcUtility.GetByte(packet, ref index);
        inputData.E_SecondProgrammable = TcUtility.GetByte(packet, ref index);

        int ASTest = TcUtility.GetByte(packet, ref index);
        // An AS test byte of 0x05 adds 0x050000 to the flags.
        inputData.InputFlags|= (ASTest << 16); // AS Test is stored in the 3rd byte of flags

        if ((testTypeData & 0x80) > 0)
        {
            inputData.InputFlags |= 0x01000000;
        }

        return JsonSerializer.Serialize(inputData);
    }
}
