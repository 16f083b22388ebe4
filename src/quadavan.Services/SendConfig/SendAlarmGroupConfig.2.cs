/*
 * Sends one alarm group's configuration to the connection. A query sends the device name first,
 * then a 15-byte add-or-change record built from the stored JSON configuration. Any other command
 * sends a delete for the device instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using quadavan.Entities;
using quadavan.ServiceCommon;
using quadavan.ServiceCommon.Exceptions;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.ServiceCore.Messages;
using quadavan.Services.RetrieveConfig;
using static quadavan.ServiceCore.Shared.TecomProtocol;

namespace quadavan.Services.SendConfig;

[Config(DeviceType.AlarmGroup)]
internal class SendAlarmGroupConfig : SendBaseConfig
{
    public SendAlarmGroupConfig(ICommsConnection commsConnection) : base(commsConnection)
    {
    }

    public override async Task<ErrorCode> ExecuteCommandAsync()
    {
        var erc = ErrorCode.Ok;
        // Any command other than Query is treated as a delete, and erc stays Ok on that path.
        if (_msg.ConfigCommand == ConfigCommand.Query)
            erc = await QueryAndSendAlarmGroup();
        else
            await SendDeleteConfig(_msg.DeviceUid);

        return erc;
    }

    private async Task<ErrorCode> QueryAndSendAlarmGroup()
    {
        // Only the first non-deleted device with this uid that has a config row is used.
        var rsp = await (from dev in _dbContext.Devices
                         join cfg in _dbContext.DeviceConfigs on dev.Id equals cfg.DeviceId
                         where dev.DeviceUid == _msg.DeviceUid && !dev.IsDeleted
                         select new { dev.Name, cfg.ConfigData })
        .FirstOrDefaultAsync();

        // If no device matches, nothing is sent and the result is still Ok.
        if (rsp is null) return ErrorCode.Ok;

        var payload = new List<byte>();
        await SendEntityNameAsync(_msg.DeviceUid, rsp.Name);

        // With empty or null JSON, only the name has been sent.
        if (string.IsNullOrEmpty(rsp.ConfigData)) return ErrorCode.Ok;
        var data = JsonSerializer.Deserialize<AlarmGroupData>(rsp.ConfigData);
        if (data is null) return ErrorCode.Ok;

        var alarmGroupNo = UidHelper.GetDeviceNumber(_msg.DeviceUid);
        payload.Add((byte)alarmGroupNo);
        // A missing timezone is sent as zero.
        if (!data.TimezoneNo.HasValue)
            data.TimezoneNo = 0;
        // Multi-byte values go low byte first; the flags are split around the user categories
        // byte.
        payload.Add((byte)data.TextWord);
        payload.Add((byte)(data.TextWord >> 8));
        payload.Add(data.Area);
        payload.Add(data.AreaGroup);
        payload.Add((byte)data.AlarmGroupFlags);
        payload.Add(data.UserCategories);
        payload.Add((byte)(data.AlarmGroupFlags >> 8));
        payload.Add((byte)data.Menus);
        payload.Add((byte)(data.Menus >> 8));
        payload.Add((byte)(data.Menus >> 16));
        payload.Add((byte)(data.Menus >> 24));
        payload.Add((byte)data.TimezoneNo);        

        // The alternate group is stored 1-based and sent 0-based, so 5 becomes 4, while 0 or less
        // is sent as 0.
        int altAgNo = data.AlternateAlarmGroup > 0 ? data.AlternateAlarmGroup - 1 : 0;
        payload.Add((byte)altAgNo);
        payload.Add((byte)0);
        return await SendPayload(Header.AddOrChangeAlarmGroup, payload);
    }
}
