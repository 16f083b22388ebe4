/*
 * Decodes the NAC options data response into NacAdvancedOptionsData. The result is stored inside
 * the grouped NAC data from LoadNacGroupedData, so the JSON returned carries the other grouped
 * sections along with the new options.
 */
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using Abp.Domain.Repositories;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.RetrieveConfig;

internal class RetrieveNacAdvancedConfig : RetrieveNacOptionsConfig
{
    public RetrieveNacAdvancedConfig(ICommsConnection commsConnection) : base(commsConnection)
    {
        _header = GalbevexProtocol.Header.CONFIGURATION;
        _subHeader = GalbevexProtocol.SubHeader.OPTIONS_DATA;
    }

    protected override string DecodePacket(byte[] packet)
    {
        var advancedData = new NacAdvancedOptionsData();
        // Seven bytes are read from index 3: timer 2, transformer 1, battery 1, motor delay 2,
        // options 1.
        int index = 3;
        advancedData.InterlockTimer = TcUtility.GetUInt16(packet, ref index);
        advancedData.TransformerSize = TcUtility.GetByte(packet, ref index);
        advancedData.BatterySize = TcUtility.GetByte(packet, ref index);
        advancedData.LongAccessMotorDelay = TcUtility.GetUInt16(packet, ref index);
        advancedData.Options = TcUtility.GetByte(packet, ref index);

        // Only AdvancedOptionsData is replaced; the rest of the loaded group is serialised as it
        // was.
        var nacData = LoadNacGroupedData();
        nacData.AdvancedOptionsData = advancedData;

        return JsonSerializer.Serialize(nacData);
    }
}
