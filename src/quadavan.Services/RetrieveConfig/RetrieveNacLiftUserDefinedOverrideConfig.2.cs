/*
 * Decodes a variable-length lift override reply into a raw byte list and stores it in
 * CombinedLiftOptions under the property chosen by the sub header given to the constructor, then
 * returns the combined options as JSON.
 */
using System.Text.Json;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;

namespace quadavan.Services.RetrieveConfig;

internal class RetrieveNacLiftUserDefinedOverrideConfig : RetrieveNacDoorLiftOptionsConfig
{
    public RetrieveNacLiftUserDefinedOverrideConfig(
        GalbevexProtocol.SubHeader subHeader, ICommsConnection commsConnection) : base(commsConnection)
    {
        _header = GalbevexProtocol.Header.LIFT_CONFIGURATION_HEADER;
        _subHeader = subHeader;
    }

    protected override string DecodePacket(byte[] packet)
    {
        int index = 4; // Start index is always 4
        // Create a list to hold the override data
        var packetData = new List<byte>();
        var length = TcUtility.GetByte(packet, 1);
        // Byte 1 holds the length, and length - 2 data bytes are copied from offset 4, so a length
        // of 10 copies bytes 4 to 11 and a length of 2 or less gives an empty list.
        for (int i = 0; i < length - 2; i++)
        {
            packetData.Add(TcUtility.GetByte(packet, ref index, 0));
        }

        if (_subHeader == GalbevexProtocol.SubHeader.LIFT_CONFIGURATION_NAC_OVERRIDE)
        {
            CombinedLiftOptions.Override = packetData;
        }
        else if (_subHeader == GalbevexProtocol.SubHeader.LIFT_CONFIGURATION_NAC_SECURITY_KEY_OVERRIDE)
        {
            CombinedLiftOptions.SecurityKeyOverride = packetData;
        }

        // Finally update the cache which has all the options
        return JsonSerializer.Serialize(CombinedLiftOptions);
    }
}
