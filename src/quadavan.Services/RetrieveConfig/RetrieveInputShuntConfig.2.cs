/*
 * Decodes an input shunt configuration packet into InputShuntData and returns it as JSON. The
 * fields are read in a fixed order from the raw change-log content offset.
 */
using System.Text.Json;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;

namespace quadavan.Services.RetrieveConfig
{
    [Config(DeviceType.InputShunt)]
    class RetrieveInputShuntConfig : RetrieveDiscoveryEntityName
    {
        public RetrieveInputShuntConfig(ICommsConnection commsConnection)
            : base(commsConnection)
        {
            _header = GalbevexProtocol.Header.INPUT_SHUNT_CFG;
        }

        protected override string DecodePacket(byte[] packet)
        {
            var data = new InputShuntData();

            // The layout is a 2-byte input number, then shunt time and shunt flags, a 2-byte relay
            // number, then RAS number, warning time, shunt event and warning event. That is ten
            // bytes, each read moving i forward.
            int i = GalbevexProtocol.BYTE_PKT_RAW_CHANGE_LOG_CONTENT;

            data.InputNo = TcUtility.GetUInt16(packet, ref i);
            data.ShuntTime = TcUtility.GetByte(packet, ref i);
            data.ShuntFlags = TcUtility.GetByte(packet, ref i);
            data.RelayNo = TcUtility.GetUInt16(packet, ref i);
            data.RasNo = TcUtility.GetByte(packet, ref i);
            data.WarningTime = TcUtility.GetByte(packet, ref i);
            data.ShuntEvent = TcUtility.GetByte(packet, ref i);
            data.WarningEvent = TcUtility.GetByte(packet, ref i);

            return JsonSerializer.Serialize(data, null);
        }
    }
}
