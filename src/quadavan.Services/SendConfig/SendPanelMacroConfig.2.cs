/*
 * Turns a macro device's JSON config into one command frame. The JSON is deserialized into
 * PanelMacroData, packed field by field into a byte payload, and prefixed with a command byte and
 * the payload length.
 */
using quadavan.Services.RetrieveConfig;
using quadavan.ServiceCommon;
using quadavan.ServiceCommon.Shared;
using quadavan.ServiceCore.Shared;
using System.Text.Json;

namespace quadavan.Services.SendConfig;

[Config(DeviceType.Macro)]
internal class SendPanelMacroConfig : SendBaseConfig
{
    public SendPanelMacroConfig(ICommsConnection commsConnection) : base(commsConnection)
    {
    }

    protected override Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
    {
        var data = new List<byte>();
        var macroData = JsonSerializer.Deserialize<PanelMacroData>(configData);
        // The first payload byte is the device number from the UID, cast so only its low 8 bits
        // are kept.
        int devNum = UidHelper.GetDeviceNumber(_msg.DeviceUid);
        data.Add((byte)devNum);

        // Bit 6 is set for any positive OutputType and bit 7 when InvertOutput is true, so type 3
        // with OutputType 1 and inversion gives 0xC3.
        byte macroType = (byte)(macroData.MacroType ?? 0);
        if (macroData.OutputType != null && macroData.OutputType.Value > 0)
            macroType |= 0x40;
        if (macroData.InvertOutput != null)
        {
            if (macroData.InvertOutput.Value)
                macroType |= 0x80;
        }
        data.Add(macroType);
        data.Add(macroData.MacroTime);
        data.AddUInt16(macroData.OutputNo);
        data.Add(macroData.MacroLogic);
        data.Add(macroData.MacroInputType);
        data.AddUInt16(macroData.Input1No);
        data.AddUInt16(macroData.Input2No);
        data.AddUInt16(macroData.Input3No);
        data.AddUInt16(macroData.Input4No);

        // With two bytes per AddUInt16 call the payload is 15 bytes, giving a 17-byte frame.
        byte[] cmdData = new byte[2] { 75, (byte)data.Count };
        List<byte> cmd = new List<byte>();
        cmd.AddRange(cmdData);
        cmd.AddRange(data);

        var retList = new List<byte[]>
        {
            cmd.ToArray()
        };

        return Task.FromResult((IList<byte[]>)retList);
    }
}
