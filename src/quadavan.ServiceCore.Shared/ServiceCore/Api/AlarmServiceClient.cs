/*
 * Wraps alarm operations as RPC calls. Each method puts its argument into the Body of an IpcMsg
 * tagged with a MsgIDType, serializes that to JSON, and sends it with routing key "alarm.request"
 * through SendRpcMessageAsync. The string reply is then turned into an int or a bool.
 */
using System.Text.Json;
using quadavan.ServiceCore.Ipc;
using quadavan.ServiceCore.Messages;

namespace quadavan.ServiceCore.Api
{
    public class AlarmServiceClient : CommonServiceClient
    {
        public static async Task<int> CreateOrUpdateAlarm(AlarmInfoMsg alarmInfo)
        {
            var msg = new IpcMsg<AlarmInfoMsg>(MsgIDType.CreateOrUpdateAlarmInfo)
            {
                Body = alarmInfo
            };

            var rlt = await SendRpcMessageAsync("alarm.request", JsonSerializer.Serialize(msg));

            // TryParse leaves num at 0 when the reply is null, empty or not a whole number, so 0
            // means either a zero reply or no usable reply; "42" gives 42.
            int.TryParse(rlt, out var num);

            return num;
        }

        public static async Task<int> GetAlarmIncident(string alarmUid)
        {
            var msg = new IpcMsg<string>(MsgIDType.GetAlarmIncident)
            {
                Body = alarmUid
            };

            var rlt = await SendRpcMessageAsync("alarm.request", JsonSerializer.Serialize(msg));

            int.TryParse(rlt, out var num);

            return num;
        }

        public static async Task<bool> AcknowledgeAlarm(AcknowledgeAlarmMsg acknowledgeAlarmMsg)
        {
            var msg = new IpcMsg<AcknowledgeAlarmMsg>(MsgIDType.AcknowledeAlarmIncident)
            {
                Body = acknowledgeAlarmMsg
            };

            var rlt = await SendRpcMessageAsync("alarm.request", JsonSerializer.Serialize(msg));
            
            // Any non-empty reply counts as success whatever it contains; a null or empty reply
            // gives false.
            return !string.IsNullOrEmpty(rlt);
        }

        public static async Task<bool> DeleteAlarm(string alarmUid)
        {
            var msg = new IpcMsg<string>(MsgIDType.DeleteAlarm)
            {
                Body = alarmUid
            };

            var rlt = await SendRpcMessageAsync("alarm.request", JsonSerializer.Serialize(msg));

            return !string.IsNullOrEmpty(rlt);
        }
    }
}
