/*
 * Builds the bus config packet by packing a JSON bus record and the loop number taken from the
 * message's device UID into one byte array, returned as a single-item list.
 */
using System.Text.Json;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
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
            BusConfigData busData = JsonSerializer.Deserialize<BusConfigData>(configData);

            int loopNumber = UidHelper.GetDeviceNumber(_msg.DeviceUid);

            List<byte> data = new List<byte>();
            data.Add((byte)loopNumber);
            data.Add(busData.ProtocolId);
            data.Add(busData.BaudRate);
            string decryptedText = CryptoPrivate.DecryptCypherText(busData.EncryptionKey);
            // The stored key is ciphertext, so it is decrypted here and the plaintext is written
            // with a field length of 16.
            TcUtility.AddString(data, decryptedText, 16);

            // The length byte is data.Count + 1 because it also counts the ConfigBus command byte
            // that sits before the payload.
            List<byte> config = new List<byte>() 
            { (byte)163, (byte)(data.Count + 1), (byte)GalbevexProtocol.ConfigBus };
            config.AddRange(data);

            return Task.FromResult<IList<byte[]>>(new List<byte[]> { config.ToArray() });
        }
    }
}
