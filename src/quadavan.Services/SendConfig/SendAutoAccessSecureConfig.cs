/*
 * Encodes an auto access secure device's config as a three-byte payload of device number, timezone
 * and alarm group, framed with a command code and a length byte and returned as a single packet.
 */
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Text.Json;
using quadavan.ServiceCore.Shared;
using quadavan;
using quadavan.ServiceCore;
using quadavan.Entities;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.SendConfig
{
    [Config(DeviceType.AutoAccessSecure)]
    class SendAutoAccessSecureConfig : SendDiscoveryEntityName
    {
        public SendAutoAccessSecureConfig(ICommsConnection commsConnection) : base(commsConnection) { }

        protected override Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
        {
            var payload = new List<byte>();
            var data = JsonSerializer.Deserialize<AutoAccessSecureData>(configData);

            int deviceNumber = UidHelper.GetDeviceNumber(_msg.DeviceUid);
            payload.Add((byte)deviceNumber);
            payload.Add(data.Timezone);
            // An alarm group of 0 becomes 0xFF; any other group is sent one lower, so group 3 goes
            // out as 2.
            payload.Add(data.AlarmGroupNo == 0 ? (byte)0xFF : (byte)(data.AlarmGroupNo - 1));

           
            // The length byte here is always 3.
            var response = new List<byte> { 0x3C, (byte)payload.Count };
            response.AddRange(payload);
            return Task.FromResult<IList<byte[]>>(new List<byte[]> { response.ToArray() });
        }
    }
}
