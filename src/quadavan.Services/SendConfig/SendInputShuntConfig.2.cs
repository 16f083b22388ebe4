/*
 * Encodes one input shunt's JSON configuration into a single packet for the base class to send: a
 * leading type byte 62, a length byte, then 11 field bytes, 13 bytes in all.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.SendConfig
{
    [Config(ServiceCommon.DeviceType.InputShunt)]
    internal class SendInputShuntConfig : SendDiscoveryEntityName
    {
        public SendInputShuntConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
        }

        protected override Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
        {
            List<byte> configList = new List<byte>();

            InputShuntData inputShuntData = JsonSerializer.Deserialize<InputShuntData>(configData);

            int deviceNumber = UidHelper.GetDeviceNumber(_msg.DeviceUid);

            // The shunt's own number takes one byte, while the input and relay numbers take two
            // bytes each, low byte first. For example, input number 300 goes out as 0x2C, 0x01.
            configList.Add((byte)deviceNumber);
            configList.Add((byte)inputShuntData.InputNo);
            configList.Add((byte)(inputShuntData.InputNo >> 8));
            configList.Add(inputShuntData.ShuntTime);
            configList.Add(inputShuntData.ShuntFlags);

            configList.Add((byte)inputShuntData.RelayNo);
            configList.Add((byte)(inputShuntData.RelayNo >> 8));

            configList.Add(inputShuntData.RasNo);
            configList.Add(inputShuntData.WarningTime);
            configList.Add(inputShuntData.ShuntEvent);
            configList.Add(inputShuntData.WarningEvent);

            // The length byte counts only the field bytes, not itself or the type byte.
            List<byte> packet = new List<byte>()
            {
                62,
                (byte)configList.Count
            };
            packet.AddRange(configList);

            return Task.FromResult<IList<byte[]>>(new List<byte[]>
            {
                packet.ToArray()
            });
        }
    }
}
