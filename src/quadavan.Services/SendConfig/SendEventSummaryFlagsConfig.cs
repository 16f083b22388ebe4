/*
 * Encodes the summary event flags JSON into a single config packet. The packet holds a header
 * chosen from the device type, a length byte, and then one byte per event, in a fixed order from
 * mains fail to area search done.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using quadavan.Services.Common;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.SendConfig
{
    [Config(DeviceType.EventSummaryFlags)]
    class SendEventSummaryFlagsConfig : SendPanelCommonConfig
    {
        public SendEventSummaryFlagsConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
        }

        protected override Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
        {
            // The order of the sixteen Add calls below is the wire layout. Reordering them moves
            // flags to the wrong positions, and inserting one shifts every later byte.
            List<byte> body = [];
            var summary = JsonSerializer.Deserialize<SummaryEventFlagsData>(configData);
            body.Add(summary.MainsFailEvent);
            body.Add(summary.LowBatteryEvent);
            body.Add(summary.FuseFailEvent);
            body.Add(summary.TamperEvent);
            body.Add(summary.SirenFailEvent);
            body.Add(summary.DgpIsolatedEvent);
            body.Add(summary.DgpOffLineEvent);
            body.Add(summary.RasOfflineEvent);
            body.Add(summary.DuressEvent);
            body.Add(summary.FilmOutEvent);
            body.Add(summary.ReportFailEvent);
            body.Add(summary.TestModeEvent);
            body.Add(summary.AllSecuredEvent);
            body.Add(summary.ConsoleTriggeredEvent);
            body.Add(summary.AreaSearchRunningEvent);
            body.Add(summary.AreaSearchDoneEvent);

            List<byte> pkt = [];
            // Here the header is looked up from _deviceType through GetConfigHeader rather than
            // being fixed as in the other packets.
            GalbevexProtocol.Header header = GalbevexProtocol.GetConfigHeader(_deviceType);

            pkt.Add((byte)(header));
            // Each flag adds exactly one byte, so this length byte is always 16.
            pkt.Add((byte)(body.Count));
            pkt.AddRange(body);
            return Task.FromResult<IList<byte[]>>([pkt.ToArray()]);
        }
    }
}
