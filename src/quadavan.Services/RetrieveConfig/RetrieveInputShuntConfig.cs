/*
 * Decodes an input shunt configuration response into InputShuntData and returns it as JSON. Each
 * field is read in order through a cursor.
 */
using System.Text.Json;
using Abp.Domain.Repositories;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.RetrieveConfig;

[Config(DeviceType.InputShunt)]
internal class RetrieveInputShuntConfig : RetrieveDiscoveryEntityName
{
    public RetrieveInputShuntConfig(ICommsConnection commsConnection) : base(commsConnection)
    {
		_header = GalbevexProtocol.Header.INPUT_SHUNT_CFG;
	}

    protected override string DecodePacket(byte[] packet)
    {
        var shuntData = new InputShuntData();
        // Fields start at index 3 and take ten bytes in this order: input 2, time 1, flags 1,
        // relay 2, then four single bytes. The cursor ends at 13.
        int index = 3;
        shuntData.InputNo = TcUtility.GetUInt16(packet, ref index);
        shuntData.ShuntTime = TcUtility.GetByte(packet, ref index);
        shuntData.ShuntFlags = TcUtility.GetByte(packet, ref index);
        shuntData.RelayNo = TcUtility.GetUInt16(packet, ref index);
        shuntData.RasNo = TcUtility.GetByte(packet, ref index);
        shuntData.WarningTime = TcUtility.GetByte(packet, ref index);
        shuntData.ShuntEvent = TcUtility.GetByte(packet, ref index);
        shuntData.WarningEvent = TcUtility.GetByte(packet, ref index);

        return JsonSerializer.Serialize(shuntData);
    }
}
