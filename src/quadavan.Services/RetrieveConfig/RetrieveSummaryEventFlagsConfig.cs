/*
 * Turns the panel's summary event flags reply into JSON. The reply is one record of sixteen
 * consecutive one-byte flags, mapped to named fields in fixed order and then serialized.
 */
using System.Text.Json;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.RetrieveConfig
{
    [Config(DeviceType.EventFlagSummary)]
    internal class RetrieveSummaryEventFlagsConfig : RetrieveCommonSingleConfig
    {
        public RetrieveSummaryEventFlagsConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
            // Sets the single request header this retrieval sends.
            _header = GalbevexProtocol.Header.RetrieveSummaryEventFlags;
        }

        protected override string DecodePacket(byte[] packet)
        {
            // Decoding starts after the first two bytes. The sixteen flags then fill indices 2 to
            // 17, so field order must match the panel's byte order exactly.
            int offset = 2;
            var eventFlags = new SummaryEventFlagsData
            {
                MainsFailEvent = TcUtility.GetByte(packet, ref offset),
                LowBatteryEvent = TcUtility.GetByte(packet, ref offset),
                FuseFailEvent = TcUtility.GetByte(packet, ref offset),
                TamperEvent = TcUtility.GetByte(packet, ref offset),
                SirenFailEvent = TcUtility.GetByte(packet, ref offset),
                DgpIsolatedEvent = TcUtility.GetByte(packet, ref offset),
                DgpOffLineEvent = TcUtility.GetByte(packet, ref offset),
                RasOfflineEvent = TcUtility.GetByte(packet, ref offset),
                DuressEvent = TcUtility.GetByte(packet, ref offset),
                FilmOutEvent = TcUtility.GetByte(packet, ref offset),
                ReportFailEvent = TcUtility.GetByte(packet, ref offset),
                TestModeEvent = TcUtility.GetByte(packet, ref offset),
                AllSecuredEvent = TcUtility.GetByte(packet, ref offset),
                ConsoleTriggeredEvent = TcUtility.GetByte(packet, ref offset),
                AreaSearchRunningEvent = TcUtility.GetByte(packet, ref offset),
                AreaSearchDoneEvent = TcUtility.GetByte(packet, ref offset)
            };

            // Each byte is kept as a raw number, not reduced to true or false.
            return JsonSerializer.Serialize(eventFlags);
        }
    }
}
