/*
 * Builds a single bus configuration frame from JSON: the device number from the message UID,
 * protocol and baud bytes, then the decrypted key, all behind a three-byte lead-in.
 */
using System.Text.Json;
using quadavan.ServiceCore.Shared;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.SendConfig
{
    [Config(DeviceType.Bus)]
    class SendBusConfig : SendBaseConfig
    {
        public SendBusConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
            
        }

        protected override Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
        {
            BusConfigData busConfigData = JsonSerializer.Deserialize<BusConfigData>(configData);
            int device = UidHelper.GetDeviceNumber(_msg.DeviceUid);
            List<byte> packet = new List<byte>();
            packet.Add((byte)device);
            packet.Add(busConfigData.ProtocolId);
            packet.Add(busConfigData.BaudRate);
            // The key is held encrypted in the config JSON and is decrypted here, just before
            // AddString writes it with a length argument of 16.
            string dencryptionKey = CryptoPrivate.DecryptCypherText(busConfigData.EncryptionKey);
            TcUtility.AddString(packet, dencryptionKey, 16);
            // The second byte counts the packet plus the 0x13 byte after it, so a 19-byte packet
            // gives a length byte of 20.
            List<byte> frame = new List<byte> { 0xA3, (byte)(packet.Count + 1), 0x13 };
            frame.AddRange(packet);
            return Task.FromResult<IList<byte[]>>(new List<byte[]> { frame.ToArray() });
        }
    }
}
