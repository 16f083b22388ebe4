/*
 * Encodes an alarm control level record from JSON into one NAC packet under the
 * alarm-control-level sub-header, which the constructor sets before any encoding. The record
 * carries the device number, a name 30 wide, timezone, 3-byte flags, menu flags and the area
 * control list. DoNacPacket then wraps the record with the parent NAC number.
 */
using Microsoft.Extensions.Logging;
using System.Text.Json;
using quadavan.ServiceCore.Shared;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.SendConfig;
[Config(DeviceType.AlarmControlLevel)]
class SendNacAlarmControlLevelConfig : SendNacSubHeaderConfig
{
    public SendNacAlarmControlLevelConfig(ICommsConnection commsConnection)
        : base(commsConnection)
    {
        _subHeader = GalbevexProtocol.SubHeader.AlarmControlLevelSubHeader;
    }
    protected override Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
    {
        List<byte> devicePacket = new();
        var data = JsonSerializer.Deserialize<NacAlarmControlLevelData>(configData);

        int deviceNum = _msg.DeviceUid.GetDeviceNumber();
        devicePacket.Add((byte)deviceNum);

        devicePacket.AddString(GetDeviceName(), 30);
        devicePacket.AddUInt16(data.Timezone);

        devicePacket.AddProtocolNum((ulong)data.Flags, 3);

        devicePacket.AddInt32(data.MenuFlags);

        var areaControlList = data.AreaControlList;
        // The count byte holds bytes, not entries: each area takes two bytes, so 3 areas give 6,
        // and 128 areas would give 256, which wraps to 0.
        devicePacket.Add((byte)(areaControlList.Count * 2));

        foreach (AreaControl item in areaControlList)
        {
            devicePacket.Add(item.AreaNumber);
            devicePacket.Add(item.Flags);
        }

        int nacNo = _msg.DeviceUid.GetParentNumber();

        var nacPacket = DoNacPacket(devicePacket, nacNo);

        return Task.FromResult<IList<byte[]>>(new List<byte[]>() { nacPacket.ToArray() });
    }
}
