/*
 * Encodes an area-link record as one packet made of the device number followed by either the area
 * or the area group, with the other slot zeroed. The packet is returned inside an already
 * completed task because no awaiting is needed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.SendConfig
{
    [Config((ServiceCommon.DeviceType)150)]
    internal class SendAreaLinkConfig : SendBaseConfig
    {
        public SendAreaLinkConfig(ICommsConnection commsConnection) : base(commsConnection) { }


        protected override Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
        {
            List<byte> cfgData = new List<byte>();

            AreaLinkData areaLink = JsonSerializer.Deserialize<AreaLinkData>(configData);

            //device no
            int devNo = UidHelper.GetDeviceNumber(_msg.DeviceUid);
            cfgData.Add((byte)devNo);

            // A nonzero Area wins even if AreaGroup is also set. For example, Area 5 gives [dev,
            // 5, 0], while Area 0 with group 2 gives [dev, 0, 2].
            if (areaLink.Area > 0)
            {
                cfgData.Add(areaLink.Area);
                cfgData.Add(0); //clear area group
            }
            else
            {
                cfgData.Add(0); //clear area
                cfgData.Add(areaLink.AreaGroup);
            }

            //config header
            List<byte> data = new List<byte>() { 0x3D, (byte)cfgData.Count() };
            data.AddRange(cfgData);

            return Task.FromResult((IList<byte[]>)new List<byte[]>() { data.ToArray() });
        }
    }
}
