/*
 * Turns a JSON battery-test schedule into one panel config packet. The packet holds the header
 * chosen for the inherited device type, a length byte, then four schedule bytes.
 */
using System.Text.Json;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.SendConfig
{
    [Config(DeviceType.BatteryTest)]
    class SendBatteryTestConfig : SendPanelCommonConfig
    {
        public SendBatteryTestConfig(ICommsConnection commsConnection) : base(commsConnection)
        {

        }

        protected override Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
        {
            List<byte> data = new List<byte>();

            BatteryTestData testData = JsonSerializer.Deserialize<BatteryTestData>(configData);
            
            // Field order is the wire order: frequency, start hour, start minute, time, and each
            // property is written as a single byte.
            data.Add(testData.TestFrequency);
            data.Add(testData.StartHour);
            data.Add(testData.StartMinute);
            data.Add(testData.Time);

            List<byte> config = new List<byte>();
            GalbevexProtocol.Header packetHeader = GalbevexProtocol.GetConfigHeader(_deviceType);
            config.Add((byte)packetHeader);
            // The length byte counts only the payload after it, so it is 4 here; the header byte
            // is not included.
            config.Add((byte)data.Count);
            config.AddRange(data);

            return Task.FromResult<IList<byte[]>>(
                new List<byte[]>() { config.ToArray() });
        }
    }
}
