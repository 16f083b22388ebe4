/*
 * Turns a JSON battery-test setting into one config frame for the panel. The JSON is deserialized,
 * four setting bytes are gathered, and the returned list holds a single frame of header byte,
 * length byte and those four bytes.
 */
using System.Text.Json;
using quadavan.ServiceCore.Shared;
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

            List<byte> configDataPacket = new List<byte>();

            BatteryTestData batteryTestPacket = JsonSerializer.Deserialize<BatteryTestData>(configData);

            // The four values go out in this fixed order, so the length byte is always 4 and the
            // frame is 6 bytes long.
            configDataPacket.Add(batteryTestPacket.TestFrequency);
            configDataPacket.Add(batteryTestPacket.StartHour);
            configDataPacket.Add(batteryTestPacket.StartMinute);
            configDataPacket.Add(batteryTestPacket.Time);

            List<byte> packet = new List<byte>();
            GalbevexProtocol.Header configHeader = GalbevexProtocol.GetConfigHeader(_deviceType);
            packet.Add((byte)configHeader);
            packet.Add((byte)(configDataPacket.Count));
            packet.AddRange(configDataPacket);
            return Task.FromResult<IList<byte[]>>(new List<byte[]> { packet.ToArray() });
        }
    }
}
