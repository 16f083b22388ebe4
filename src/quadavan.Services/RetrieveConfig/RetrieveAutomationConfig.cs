/*
 * Turns an automation configuration reply into a JSON string. The constructor stores the request
 * header in _header, and DecodePacket fills an AutomationData from the reply in a fixed order,
 * then serializes it.
 */
using System.Text.Json;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;
using static quadavan.ServiceCore.Shared.TcUtility;

namespace quadavan.Services.RetrieveConfig;

[Config(DeviceType.Automation)]
internal class RetrieveAutomationConfig : RetrieveCommonConfig
{
    public RetrieveAutomationConfig(ICommsConnection commsConnection)
        : base(commsConnection)
    {
        _header = Header.RetrieveAutomationConfigRequest;
    }

    protected override string DecodePacket(byte[] packet)
    {
        var automationData = new AutomationData();
        // Fields start at offset 3, so the first three bytes are skipped. Every read uses the
        // shared index i, so the order of the assignments below must match the reply's byte
        // layout.
        var i = 3;
        automationData.E_Trigger = packet.GetByte(ref i, 0);
        automationData.ControlFlags = packet.GetByte(ref i, 0);
        automationData.RampRate = packet.GetByte(ref i, 0);
        // The level fields are read with GetPercentageByte, not GetByte, so the stored value comes
        // from that conversion rather than straight from the byte.
        automationData.RampDownToLevel = packet.GetPercentageByte(ref i, 0);
        automationData.RampUpToLevel = packet.GetPercentageByte(ref i, 0);
        // This is a UInt16, two bytes wide, so every later field sits one byte further on than if
        // it were a single byte.
        automationData.StayOnFor = packet.GetUInt16(ref i);
        automationData.TZToDisableTrigger = packet.GetByte(ref i, 0);
        automationData.TZToActivateTrigger = packet.GetByte(ref i, 0);
        automationData.E_Output = packet.GetByte(ref i, 0);
        automationData.ResetEventFlagAtLevel = packet.GetPercentageByte(ref i, 0);
        automationData.SetEventFlagAtLevel = packet.GetPercentageByte(ref i, 0);
        automationData.ProtocolForZone = packet.GetByte(ref i, 0);
        automationData.BusNumber = packet.GetByte(ref i, 0);
        automationData.GroupNumber = packet.GetByte(ref i, 0);
        automationData.AppNumber = packet.GetByte(ref i, 0);
        automationData.RasNumber = packet.GetByte(ref i, 0);
        return JsonSerializer.Serialize(automationData);
    }
}
