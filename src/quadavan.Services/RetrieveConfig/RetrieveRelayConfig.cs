/*
 * Decodes a relay config record into JSON, taking the event number from byte 4 and the timezone
 * flags from byte 5.
 */
using System.Text.Json;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;

namespace quadavan.Services.RetrieveConfig;

[Config(DeviceType.Relay)]

class RetrieveRelayConfig : RetrieveDoubleByteConfig
{
    public RetrieveRelayConfig(ICommsConnection commsConnection) : base(commsConnection)
    {
        _header = Header.RelayConfig;
    }

    protected override string DecodePacket(byte[] packet)
    {
        RelayData relayData = new()
        {
            EventNo = TcUtility.GetByte(packet, 4)
        };
        // 255 means no event and maps to 0. Other values become 1-based, so a wire value of 4
        // becomes event 5.
        relayData.EventNo = (short)(relayData.EventNo == 255 ? 0 : relayData.EventNo + 1);
        byte tzFlags = TcUtility.GetByte(packet, 5);
        // The low 6 bits hold the timezone (0–63), bit 7 marks the relay inactive during the
        // timezone, and bit 6 marks it inverted. For example, 0xC5 gives timezone 5, inactive and
        // inverted.
        relayData.TimezoneNo = (short)(tzFlags & 0x3F);
        relayData.InactiveDuringTZ = (tzFlags & 0x80) != 0;
        relayData.Inverted = (tzFlags & 0x40) != 0;
        return JsonSerializer.Serialize(relayData);
    }
}
