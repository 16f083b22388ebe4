/*
 * Encodes event summary flag JSON as a single configuration packet. Sixteen flag bytes are written
 * in a fixed order behind a header chosen for the device type and a length byte.
 */
using TecomProtocol = quadavan.ServiceCore.Shared.TecomProtocol;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.ServiceCommon;
using quadavan.ServiceCommon.Shared;
using quadavan.Services.RetrieveConfig;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.SendConfig
{
    [Config(DeviceType.EventSummary)]
    class SendEventSummaryFlagsConfig : SendPanelCommonConfig
    {
        public SendEventSummaryFlagsConfig(ICommsConnection commsConnection)
           : base(commsConnection)
        {
        }

        protected override Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
        {
            var innerData = new List<byte>();
            // The field order below is the byte order on the wire, so adding or reordering flags
            // changes every later offset.
            var data = JsonSerializer.Deserialize<SummaryEventFlagsData>(configData);
            innerData.Add(data.MainsFailEvent);
            innerData.Add(data.LowBatteryEvent);
            innerData.Add(data.FuseFailEvent);
            innerData.Add(data.TamperEvent);
            innerData.Add(data.SirenFailEvent);
            innerData.Add(data.DgpIsolatedEvent);
            innerData.Add(data.DgpOffLineEvent);
            innerData.Add(data.RasOfflineEvent);
            innerData.Add(data.DuressEvent);
            innerData.Add(data.FilmOutEvent);
            innerData.Add(data.ReportFailEvent);
            innerData.Add(data.TestModeEvent);
            innerData.Add(data.AllSecuredEvent);
            innerData.Add(data.ConsoleTriggeredEvent);
            innerData.Add(data.AreaSearchRunningEvent);
            innerData.Add(data.AreaSearchDoneEvent);

            var dataList = new List<byte>();
            // The header byte comes from GetConfigHeader for _deviceType, not from a constant.
            TecomProtocol.Header header = TecomProtocol.GetConfigHeader(_deviceType);
            dataList.Add((byte)header);
            // The length byte is 16, one for each flag added above.
            dataList.Add((byte)innerData.Count);
            dataList.AddRange(innerData);

            return Task.FromResult((IList<byte[]>)new List<byte[]> { dataList.ToArray() });
        }
    }
}
