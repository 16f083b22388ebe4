/*
 * Decodes the NAC advanced-options packet and places it in the grouped NAC data from
 * LoadNacGroupedData. The returned JSON holds the whole group, with only the advanced section
 * replaced.
 */
using System.Text.Json;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;

namespace quadavan.Services.RetrieveConfig
{
    class RetrieveNacAdvancedConfig : RetrieveNacOptionsConfig
    {
        public RetrieveNacAdvancedConfig(ICommsConnection commsConnection)
            : base(commsConnection)
        {
            _header = GalbevexProtocol.Header.NAC_CFG;
            _subHeader = GalbevexProtocol.SubHeader.NAC_OPTION;
        }

        protected override string DecodePacket(byte[] packet)
        {
            var data = new NacAdvancedOptionsData();
            // The fields are a 2-byte interlock timer, transformer size, battery size, a 2-byte
            // long-access motor delay and an options byte, seven bytes in all.
            int i = GalbevexProtocol.BYTE_PKT_RAW_CHANGE_LOG_CONTENT;

            data.InterlockTimer = TcUtility.GetUInt16(packet, ref i);
            data.TransformerSize = TcUtility.GetByte(packet, ref i);
            data.BatterySize = TcUtility.GetByte(packet, ref i);
            data.LongAccessMotorDelay = TcUtility.GetUInt16(packet, ref i);
            data.Options = TcUtility.GetByte(packet, ref i);
            // The other sections of the grouped data stay as loaded; only AdvancedOptionsData is
            // taken from this packet.
            var nacGroupedData = LoadNacGroupedData();
            nacGroupedData.AdvancedOptionsData = data;

            return JsonSerializer.Serialize(nacGroupedData, null);
        }
    }
}
