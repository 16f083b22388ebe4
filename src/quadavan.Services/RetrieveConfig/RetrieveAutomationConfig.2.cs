/*
 * Turns a successful automation configuration reply into JSON. A fixed sequence of reads starting
 * at offset 3, one more than the auto-reset decoder, fills an AutomationData object that is then
 * serialized. It derives from RetrieveCommonConfig and mixes plain byte, percentage-byte and
 * 16-bit reads.
 */
using System.Text.Json;
using quadavan.PanelServices;
using quadavan.PanelServices.Helpers;
using quadavan.Services;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;
using quadavan.ServiceCommon.Shared;

namespace quadavan.Services.RetrieveConfig
{
    [ConfigAttribute(DeviceType.Automations)]
    class RetrieveAutomationConfig : RetrieveCommonConfig
    {
        public RetrieveAutomationConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
            _header = Header.Retrieve_Configuration_Succeeded_Automations;
        }

        protected override string DecodePacket(byte[] packet)
        {
            AutomationData dt = new AutomationData();

            int index = 3;
            // Every field is read through the same ref index in wire order, so inserting, removing
            // or reordering a line shifts every later field.
            dt.E_Trigger = TcUtility.GetByte(packet, ref index);
            dt.ControlFlags = TcUtility.GetByte(packet, ref index);
            dt.RampRate = TcUtility.GetByte(packet, ref index);
            // Level fields use GetPercentageByte instead of GetByte, so any scaling to a
            // percentage happens inside that helper.
            dt.RampDownToLevel = TcUtility.GetPercentageByte(packet, ref index);
            dt.RampUpToLevel = TcUtility.GetPercentageByte(packet, ref index);
            // StayOnFor is the only field read with GetUInt16, so it spans more than one byte of
            // the packet.
            dt.StayOnFor = TcUtility.GetUInt16(packet, ref index);
            dt.TZToDisableTrigger = TcUtility.GetByte(packet, ref index);
            dt.TZToActivateTrigger = TcUtility.GetByte(packet, ref index);
            dt.E_Output = TcUtility.GetByte(packet, ref index);
            dt.ResetEventFlagAtLevel = TcUtility.GetPercentageByte(packet, ref index);
            dt.SetEventFlagAtLevel = TcUtility.GetPercentageByte(packet, ref index);
            dt.ProtocolForZone = TcUtility.GetByte(packet, ref index);
            dt.BusNumber = TcUtility.GetByte(packet, ref index);
            dt.GroupNumber = TcUtility.GetByte(packet, ref index);
            dt.AppNumber = TcUtility.GetByte(packet, ref index);
            dt.RasNumber = TcUtility.GetByte(packet, ref index);

            return JsonSerializer.Serialize(dt);
        }
    }
}
