/*
 * Builds one access-secure config packet holding the device number, time zone and alarm group,
 * placed after a fixed header byte and the payload length. It is returned as a completed task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.SendConfig
{
    [Config((ServiceCommon.DeviceType)151)]
    internal class SendAutoAccessSecureConfig : SendDiscoveryEntityName
    {
        public SendAutoAccessSecureConfig(ICommsConnection commsConnection) : base(commsConnection) { }


        protected override Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
        {
            List<byte> cfgData = new List<byte>();

            AutoAccessSecureData accessInfo = JsonSerializer.Deserialize<AutoAccessSecureData>(configData);

            //device no
            int devNo = UidHelper.GetDeviceNumber(_msg.DeviceUid);
            cfgData.Add((byte)devNo);

            //time zone
            cfgData.Add((byte)accessInfo.Timezone);

            // Alarm groups are one-based in the config and zero-based in the packet, and 0 is sent
            // as 0xFF. For example, group 3 becomes 2.
            cfgData.Add((byte)(accessInfo.AlarmGroupNo == 0 ? 0xFF : accessInfo.AlarmGroupNo - 1));

            //config header
            List<byte> data = new List<byte>() { 0x3C, (byte)cfgData.Count() };
            data.AddRange(cfgData);

            return Task.FromResult((IList<byte[]>)new List<byte[]>() { data.ToArray() });
        }
    }
}
