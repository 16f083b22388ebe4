/*
 * Sends UHF credentials to a panel and, on success, writes a send-config log entry for each
 * credential. Each user with nonzero privileges also gets a second entry for the user itself.
 * DeviceData is used twice: once encoded for sending and once deserialized as a list of UserPacket
 * for logging.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.ServiceCore.Shared;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.SendConfig
{
    [Config(DeviceType.UHFCredential)]
    partial class SendCredentialConfig: SendUserConfig
    {
        public SendCredentialConfig(ICommsConnection commsConnection) : base(commsConnection)
        {

        }

        override public async Task<ErrorCode> ExecuteCommandAsync()
        {
            IList<byte[]> encodedMesgs = await EncodeAsync(_msg.DeviceData);
            var result = await SendConfigAsync(encodedMesgs, _msg.DeviceUid);
            //log
            if (result == ErrorCode.Good)
            {
                var users = JsonSerializer.Deserialize<List<UserPacket>>(_msg.DeviceData);
                if (users != null && users.Count > 0)
                {
                    // Date, time and AccountNumber all come from one UTC reading; AccountNumber
                    // packs the date as a yyyymmdd-style integer.
                    var now = DateTime.UtcNow;
                    var vDate = now.ToString("yyyy-MM-dd");
                    var vTime = now.ToString("HH:mm:ss");
                    var log = new DeviceLogModel
                    {
                        PanelUid = _msg.DeviceUid,
                        AccountNumber = now.Year * 10000 + now.Month * 100 + now.Day,
                        Source = 0,
                        LogDate = vDate,
                        LogTime = vTime,
                        LogSubType = 100
                    };

                    foreach (var user in users)
                    {
                        string credentialUid = UidHelper.GetCredentialUid(_msg.DeviceUid, user.Id);
                        string userUid = UidHelper.GetUserUid(_msg.DeviceUid, user.Id);
                        // One log object is reused: StateId, UIDSource and LogData are overwritten
                        // before each write. StateId 12 with the credential UID marks the
                        // credential entry, and 10 with the user UID marks the user entry.
                        log.StateId = 12;
                        log.UIDSource = credentialUid;
                        log.LogData = $"Config, UHF credential sent, {user.PanelUserName.Trim()}";
                        _logService.WriteSendConfigLog(log);
                        // Users with Privileges 0 get only the credential entry.
                        if (user.Privileges != 0)
                        {
                            log.StateId = 10;
                            log.UIDSource = userUid;
                            log.LogData = $"Config, User sent, {user.PanelUserName.Trim()}";
                            _logService.WriteSendConfigLog(log);
                        }
                    }
                }
            }
            return result;
        }

    }
}
