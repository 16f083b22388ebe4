using System.Text.Json;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;

namespace quadavan.Services.RetrieveConfig;

/// <summary>
/// Stores the general lift options into the shared combined lift options, so the serialised JSON
/// also holds what the other option readers filled in.
/// </summary>
internal class RetrieveNacLiftGeneralOptionsConfig : RetrieveNacDoorLiftOptionsConfig
{
    public RetrieveNacLiftGeneralOptionsConfig(ICommsConnection commsConnection) : base(commsConnection)
    {
        _header = GalbevexProtocol.Header.LIFT_CONFIGURATION_HEADER;
        _subHeader = GalbevexProtocol.SubHeader.LIFT_CONFIGURATION_NAC_GENERAL;
    }

    protected override string DecodePacket(byte[] packet)
    {
        NacLiftGeneralData liftGeneralData = new();
        // Payload starts at byte 4, after header, length, subheader and door or lift number.
        int index = 4;

        liftGeneralData.OverrideGroup = TcUtility.GetUInt16(packet, ref index);   // Resolved Override Access Group Number
        liftGeneralData.SecurityGroup = TcUtility.GetUInt16(packet, ref index);   // Resolved Lift Security Access Group Number

        liftGeneralData.SecurityKeyLocation = new()         // Lift (reader) Resolved Security Key Location
        {
            BusAddress = TcUtility.GetByte(packet, ref index, 0),
            SubAddress = TcUtility.GetByte(packet, ref index, 0),
            DeviceNumber = TcUtility.GetUInt16(packet, ref index),
        };

        liftGeneralData.LiftFlags = TcUtility.GetByte(packet, ref index, 0);               // Bit 0 = Locator Invert, 1 = Unlock High Output Lock Input, 2 = EG2

        // Replaces only the general section; the other sections of CombinedLiftOptions stay as
        // they were.
        CombinedLiftOptions.GeneralOptionsData = liftGeneralData;

        // Finally update the cache which has all the options
        return JsonSerializer.Serialize(CombinedLiftOptions);
    }
}
