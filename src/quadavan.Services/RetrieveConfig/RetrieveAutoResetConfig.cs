/*
 * Turns an automation RAS configuration reply into JSON. The constructor sets the request header,
 * and DecodePacket reads two bytes from the reply and adjusts the alarm group before serializing.
 */
using System.Text.Json;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;
using static quadavan.ServiceCore.Shared.TcUtility;

namespace quadavan.Services.RetrieveConfig;

[Config(DeviceType.AutomationRas)]
internal class RetrieveAutoResetConfig : RetrieveCommonSingleConfig
{
    public RetrieveAutoResetConfig(ICommsConnection commsConnection)
        : base(commsConnection)
    {
        _header = Header.RetrieveAutomationRasConfigRequest;
    }

    protected override string DecodePacket(byte[] packet)
    {
        // Decoding starts at offset 2, so the first two bytes of the reply are skipped.
        var i = 2;
        var autoResetData = new AutoResetData
        {
            AutoResetTime = packet.GetByte(ref i, 0),
            AlarmGroup = packet.GetByte(ref i, 0)
        };

        // The value 0xFF is kept as it is; any other raw value goes up by one, so a raw 0 is
        // serialized as 1.
        if (autoResetData.AlarmGroup != 0xFF)
            autoResetData.AlarmGroup++;

        return JsonSerializer.Serialize(autoResetData);
    }
}
