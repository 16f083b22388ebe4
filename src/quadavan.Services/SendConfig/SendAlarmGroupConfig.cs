/*
 * Sends one alarm group's stored configuration to the controller, or a delete for it, depending on
 * the command in `_msg`. For a send, the device row is joined to its config row by device uid. The
 * entity name goes out first. Then the JSON config is deserialized and packed into a fixed-order
 * byte payload sent under `Header.SetAlarmGroup`. A missing device or empty config ends the send
 * with `NoError` after nothing more, or after just the name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;

namespace quadavan.Services.SendConfig
{
    [Services.RetrieveConfig.Config(DeviceType.AlarmGroup)]
    class SendAlarmGroupConfig : SendBaseConfig
    {
        public SendAlarmGroupConfig(ICommsConnection commsConnection) : base(commsConnection) { }

        public override async Task<ErrorCode> ExecuteCommandAsync()
        {
            var retVal = ErrorCode.NoError;
            // Only `Send` builds a payload; every other command value is treated as a delete of
            // `_msg.DeviceUid`.
            if (_msg.ConfigCommand == ServiceCore.Messages.ConfigCommand.Send)
            {
                retVal = await QueryAndSendAlarmGroup();
            }
            else
            {
                retVal = await SendDeleteConfig(_msg.DeviceUid);
            }
            return retVal;
        }

        private async Task<ErrorCode> QueryAndSendAlarmGroup()
        {
            // Query alarm group with joined name
            var result = await (from dev in _dbContext.Devices
                               join cfg in _dbContext.DeviceConfigs on dev.Id equals cfg.DeviceId
                               where dev.DeviceUid == _msg.DeviceUid && !dev.IsDeleted
                               select new { Name = dev.Name, ConfigData = cfg.ConfigData }
                              ).FirstOrDefaultAsync();

            // An unknown or soft-deleted device is not an error: nothing is sent and `NoError` is
            // returned.
            if (result == null) return ErrorCode.NoError;

            // Send entity name first
            await SendEntityNameAsync(_msg.DeviceUid, result.Name);

            // With no stored config, only the name has been sent and the method still reports
            // `NoError`.
            if (!string.IsNullOrEmpty(result.ConfigData))
            {
                var config = System.Text.Json.JsonSerializer.Deserialize<AlarmGroupData>(result.ConfigData);
                if (config != null)
                {
                    var data = new List<byte>();
                    // The cast keeps only the low 8 bits of the device number.
                    var number = (byte)UidHelper.GetDeviceNumber(_msg.DeviceUid);
                    data.Add(number);
                    // A missing timezone is stored back into `config` as 0, so the `.Value` read
                    // further down cannot throw.
                    if (!config.TimezoneNo.HasValue) config.TimezoneNo = (byte)0;
                    // Multi-byte fields go out low byte first; for example `TextWord` 0x1234 adds
                    // 0x34 then 0x12. The two `AlarmGroupFlags` bytes are split around
                    // `UserCategories`, giving 15 bytes in total.
                    data.Add((byte)config.TextWord);
                    data.Add((byte)(config.TextWord >> 8));
                    data.Add(config.Area);
                    data.Add(config.AreaGroup);
                    data.Add((byte)config.AlarmGroupFlags);
                    data.Add(config.UserCategories);
                    data.Add((byte)(config.AlarmGroupFlags >> 8));
                    data.Add((byte)config.Menus);
                    data.Add((byte)(config.Menus >> 8));
                    data.Add((byte)(config.Menus >> 16));
                    data.Add((byte)(config.Menus >> 24));
                    data.Add(config.TimezoneNo.Value);
                    // Use the alternate alarm group value from the saved JSON configuration.
                    int altValue = config.AlternateAlarmGroup > 0 ? config.AlternateAlarmGroup - 1 : 0;
                    data.Add((byte)altValue);
                    data.Add(0);

                    return await SendPayload(Header.SetAlarmGroup, data);
                }
            }
            return ErrorCode.NoError;
        }
    }
}
