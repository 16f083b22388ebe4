/*
 * Reads the summary event flags response into SummaryEventFlagsData and returns it as JSON. The
 * constructor sets only the header; request sending and storage of the result come from the base
 * class. The decoder reads sixteen one-byte flag values in a fixed order.
 */
using System.Text.Json;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;
using quadavan.ServiceCommon.Shared;

namespace quadavan.Services.RetrieveConfig
{
    /// <summary>
    /// Retrieve summary event flags configuration
    /// </summary>
    [Config(DeviceType.SummaryEventFlags)]
    internal class RetrieveSummaryEventFlagsConfig : RetrieveCommonSingleConfig
    {
        public RetrieveSummaryEventFlagsConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
            _header = Header.ReadSummaryEventFlags;
        }

        protected override string DecodePacket(byte[] packet)
        {
            // Data starts after two leading bytes and fills offsets 2 to 17, one byte per field.
            // The property order must match the order on the wire, because each ref read advances
            // the index.
            var opIndex = 2;
            var data = new SummaryEventFlagsData
            {
                MainsFailEvent = TcUtility.GetByte(packet, ref opIndex),
                LowBatteryEvent = TcUtility.GetByte(packet, ref opIndex),
                FuseFailEvent = TcUtility.GetByte(packet, ref opIndex),
                TamperEvent = TcUtility.GetByte(packet, ref opIndex),
                SirenFailEvent = TcUtility.GetByte(packet, ref opIndex),
                DgpIsolatedEvent = TcUtility.GetByte(packet, ref opIndex),
                DgpOffLineEvent = TcUtility.GetByte(packet, ref opIndex),
                RasOfflineEvent = TcUtility.GetByte(packet, ref opIndex),
                DuressEvent = TcUtility.GetByte(packet, ref opIndex),
                FilmOutEvent = TcUtility.GetByte(packet, ref opIndex),
                ReportFailEvent = TcUtility.GetByte(packet, ref opIndex),
                TestModeEvent = TcUtility.GetByte(packet, ref opIndex),
                AllSecuredEvent = TcUtility.GetByte(packet, ref opIndex),
                ConsoleTriggeredEvent = TcUtility.GetByte(packet, ref opIndex),
                AreaSearchRunningEvent = TcUtility.GetByte(packet, ref opIndex),
                AreaSearchDoneEvent = TcUtility.GetByte(packet, ref opIndex)
            };

            return JsonSerializer.Serialize(data);
        }
    }
}
