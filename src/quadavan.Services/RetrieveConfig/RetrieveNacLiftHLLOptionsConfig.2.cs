/*
 * Decodes a lift HLL options reply into NacLiftHLLOptionsData, stores it in the inherited
 * CombinedLiftOptions object and returns that whole object as JSON, so option groups already set
 * there by other decoders stay in the output.
 */
using System.Text.Json;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;

namespace quadavan.Services.RetrieveConfig;

internal class RetrieveNacLiftHLLOptionsConfig : RetrieveNacDoorLiftOptionsConfig
{
    public RetrieveNacLiftHLLOptionsConfig(ICommsConnection commsConnection) : base(commsConnection)
    {
        _header = GalbevexProtocol.Header.LIFT_CONFIGURATION_HEADER;
        _subHeader = GalbevexProtocol.SubHeader.LIFT_CONFIGURATION_NAC_HLL;
    }

    protected override string DecodePacket(byte[] packet)
    {
        NacLiftHLLOptionsData liftHLLOptionsData = new();
        // Fields start at offset 4: bank, car, total floors and flags fill bytes 4 to 7, and the
        // eight landing floor bytes fill 8 to 15.
        int index = 4;

        liftHLLOptionsData.LiftBank = TcUtility.GetByte(packet, ref index, 0);           // 1 Bytes
        liftHLLOptionsData.LiftCar = TcUtility.GetByte(packet, ref index, 0);            // 1 Bytes
        liftHLLOptionsData.TotalFloors = TcUtility.GetByte(packet, ref index, 0);        // 1 Bytes
        liftHLLOptionsData.LiftFlags = TcUtility.GetByte(packet, ref index, 0);          // 1 Bytes

        // 8 Bytes
        // Create a list to hold the landing floors
        liftHLLOptionsData.LandingFloors = [];
        for (int i = 0; i < 8; i++)
        {
            liftHLLOptionsData.LandingFloors.Add(TcUtility.GetByte(packet, ref index, 0));
        }

        CombinedLiftOptions.HLLOptionsData = liftHLLOptionsData;

        // Finally update the cache which has all the options
        return JsonSerializer.Serialize(CombinedLiftOptions);
    }
}
