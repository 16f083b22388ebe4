/*
 * Turns an area's JSON settings into one SET_OPTIONS frame of bytes. The frame holds the area
 * address, two zero bytes, the area's timing and event fields one byte each, and a two-byte
 * account code. It is preceded by the subheader and a length byte.
 */
using static quadavan.ServiceCore.Shared.TecomProtocol;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using quadavan.ServiceCore;
using quadavan.Entities;
using quadavan.ServiceCore.Messages;
using quadavan.Services.RetrieveConfig;
using quadavan.ServiceCore.Shared;
namespace quadavan.Services.SendConfig;

[Config(DeviceType.AREA)]
internal class SendAreaConfig(ICommsConnection commsConnection) : SendBaseConfig(commsConnection)
{
    protected override Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
    {
        List<byte> configList = [];
        // The JSON must deserialize to AreaData. Each field is cast straight to byte, so values
        // above 255 keep only their low 8 bits.
        AreaData areaData = JsonSerializer.Deserialize<AreaData>(configData);

        // The address comes from the message uid, not from the JSON, and a value of 300 would be
        // sent as 44.
        int address = UidHelper.GetDeviceNumber(_msg.DeviceUid);
        configList.Add((byte)address);

        // Only OutTZ and PreferredCamera default to 0 when missing.
        areaData.OutTZ ??= 0;
        areaData.PreferredCamera ??= 0;

        configList.Add((byte)0); //delete flag
        configList.Add((byte)0); //Unused
        configList.Add((byte)areaData.ExitTime);
        configList.Add((byte)areaData.EntryTime);
        configList.Add((byte)areaData.E_Access);
        configList.Add((byte)areaData.E_Unsealed);
        configList.Add((byte)areaData.E_Isolate);
        configList.Add((byte)areaData.E_SecureAlarm);
        configList.Add((byte)areaData.E_AccessAlarm);
        configList.Add((byte)areaData.E_LocalAlarm);
        configList.Add((byte)areaData.E_Exit);
        configList.Add((byte)areaData.E_Entry);
        configList.Add((byte)areaData.E_Warning);
        configList.Add((byte)areaData.E_Camera);
        configList.Add((byte)areaData.E_PreAlarm);
        configList.Add((byte)areaData.OutTZ);
        configList.Add((byte)areaData.AccessTime);
        configList.Add((byte)areaData.E_Siren);
        // The account code is sent low byte first. For example, 0x1234 is sent as 0x34 then 0x12.
        configList.Add((byte)areaData.AccountCode);
        configList.Add((byte)(areaData.AccountCode >> 8));
        configList.Add((byte)areaData.PerimeterArea);
        configList.Add((byte)areaData.PreferredCamera);

        // The record is 23 bytes, so the single frame returned is the SET_OPTIONS byte, the length
        // 23, and the 23 record bytes.
        List<byte> configDataList = new()
        {
            (byte)SubHeader.SET_OPTIONS,
            (byte)configList.Count
        };
        configDataList.AddRange(configList);
        return Task.FromResult<IList<byte[]>>([configDataList.ToArray()]);
    }
}
