/*
 * Encodes DVR configuration JSON as one 0xb1 packet for the device. The packet holds the device
 * number, flags, internal and external addresses, two ports, and credentials.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.Services.RetrieveConfig;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;

namespace quadavan.Services.SendConfig
{
    [Config(DeviceType.DVR)]
    class SendDvrConfig : SendBaseConfig
    {
        public SendDvrConfig(ICommsConnection commsConnection)
            : base(commsConnection)
        {
        }

        protected override Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
        {
            var innerData = new List<byte>();
            var data = JsonSerializer.Deserialize<DvrData>(configData);

            int deviceNumber = UidHelper.GetDeviceNumber(_msg.DeviceUid);
            innerData.Add((byte)deviceNumber);
            innerData.Add(data.Flags);
            TcUtility.AddIPAddress(innerData, data.InternalIp);
            // ExternalIp is written as a 32-wide string through AddString, while InternalIp goes
            // through AddIPAddress.
            TcUtility.AddString(innerData, data.ExternalIp, 32);
            // Ports are written low byte first; port 8080 (0x1F90) becomes 0x90, 0x1F.
            innerData.Add((byte)(data.InternalPort));
            innerData.Add((byte)(data.InternalPort >> 8));
            innerData.Add((byte)(data.ExternalPort));
            innerData.Add((byte)(data.ExternalPort >> 8));
            TcUtility.AddString(innerData, data.UserName, 32);
            TcUtility.AddString(innerData, data.Password, 32);

            // The length byte counts only the inner data, so the whole packet is that count plus
            // two.
            var dataList = new List<byte> {
                0xb1,
                (byte)innerData.Count
            };

            dataList.AddRange(innerData);
            return Task.FromResult((IList<byte[]>)new List<byte[]> { dataList.ToArray() });
        }
    }
}
