/*
 * Encodes an alarm control level record from JSON into a single NAC packet. The record holds the
 * device number, a 30-character name, a 16-bit timezone, three bytes of flags, 32-bit menu flags,
 * and a counted list of area number and flag byte pairs. DoNacPacket then wraps the record and
 * addresses it to the parent DGP.
 */
using System.Text.Json;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.Services.RetrieveConfig;
using quadavan.ServiceCommon;
using static quadavan.ServiceCore.Shared.TecomProtocol;

namespace quadavan.Services.SendConfig
{
    [Config(DeviceType.NacAlarmControlLevel)]
    internal class SendNacAlarmControlLevelConfig : SendNacSubHeaderConfig
    {
        public SendNacAlarmControlLevelConfig(ICommsConnection commsConnection)
               : base(commsConnection)
        {
            _subHeader = SubHeader.ALARM_CONTROL;
        }

        protected override Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
        {
            var packet = new List<byte>();
            var ctlData = JsonSerializer.Deserialize<NacAlarmControlLevelData>(configData);

            var deviceNo = UidHelper.GetDeviceNumber(_msg.DeviceUid);
            packet.Add((byte)deviceNo);
            packet.AddString(GetDeviceName(), 30);
            packet.AddUInt16(ctlData.Timezone);
            packet.AddProtocolNum((uint)ctlData.Flags, 3);

            packet.AddInt32(ctlData.MenuFlags);

            var accountList = ctlData.AreaControlList;
            // The count byte holds the number of bytes that follow, two per area entry, so 3 areas
            // give 6; the list must stay at 127 entries or fewer to fit the byte.
            packet.Add((byte)(accountList.Count * 2));
            foreach (var i in accountList)
            {
                packet.Add(i.AreaNumber);
                packet.Add(i.Flags);
            }

            // The parent number from the UID addresses the DGP that carries the packet, while the
            // device number written first identifies the record itself.
            var dgpNo = UidHelper.GetParentNumber(_msg.DeviceUid);
            var data = DoNacPacket(packet, dgpNo);
            return Task.FromResult((IList<byte[]>)new List<byte[]> { data.ToArray() });
        }
    }
}
