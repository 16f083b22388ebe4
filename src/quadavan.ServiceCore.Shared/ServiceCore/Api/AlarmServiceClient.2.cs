/*
 * Sends alarm requests to the alarm service over a request/reply queue and turns the string reply
 * into a result. Each method wraps its argument in an IpcMsg tagged with a message type and
 * serializes it to JSON. It then awaits a reply on the same queue through the inherited
 * SendRequestMessageAsync. The incident calls parse the reply as an integer, while acknowledge and
 * delete only check whether any reply came back.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.ServiceCore.Api
{
    public class AlarmServiceClient : CommonServiceClient
    {
        public static async Task<int> CreateOrUpdateAlarm(AlarmInfoMsg alarmInfo)
        {
            IpcMsg<AlarmInfoMsg> ipcMsg = new IpcMsg<AlarmInfoMsg>(IpcMsgType.CreateOrUpdateAlarmEvent)
            { Body = alarmInfo };

            var message = JsonSerializer.Serialize(ipcMsg);

            // The reply is null when no request object could be obtained for the queue, and that
            // case falls through to a result of 0.
            var reply = await SendRequestMessageAsync("quadavan.AlarmServiceQueue", message);
            int incidentCode = 0;
            if (!string.IsNullOrEmpty(reply))
            {
                // On a failed parse TryParse sets incidentCode to 0, so "42" yields 42 but "abc"
                // also yields 0, the same as a missing reply.
                int.TryParse(reply, out incidentCode);
            }
            return incidentCode;
        }

        public static async Task<int> GetAlarmIncident(string alarmUid)
        {
            IpcMsg<string> ipcMsg = new IpcMsg<string>(IpcMsgType.GetAlarmIncidentRequest)
            { Body = alarmUid };

            var message = JsonSerializer.Serialize(ipcMsg);
            var reply = await SendRequestMessageAsync("quadavan.AlarmServiceQueue", message);
            int incidentCode = 0;
            if (!string.IsNullOrEmpty(reply))
            {
                int.TryParse(reply, out incidentCode);
            }
            return incidentCode;
        }

        public static async Task<bool> AcknowledgeAlarm(AcknowledgeAlarmMsg acknowledgeAlarmMsg)
        {
            IpcMsg<AcknowledgeAlarmMsg> ipcMsg = new IpcMsg<AcknowledgeAlarmMsg>(IpcMsgType.AcknowledgeAlarmRequest)
            { Body = acknowledgeAlarmMsg };

            var message = JsonSerializer.Serialize(ipcMsg);

            // The reply's content is not inspected, so any non-empty text counts as success.
            var reply = await SendRequestMessageAsync("quadavan.AlarmServiceQueue", message);

            return !String.IsNullOrEmpty(reply); // this will return true if the reply is not null or empty, false otherwise.
        }

        public static async Task<bool> DeleteAlarm(string alarmUid)
        {
            IpcMsg<string> ipcMsg = new IpcMsg<string>(IpcMsgType.DeleteAlarmRequest)
            { Body = alarmUid };

            var message = JsonSerializer.Serialize(ipcMsg);

            var reply = await SendRequestMessageAsync("quadavan.AlarmServiceQueue", message);

            return !String.IsNullOrEmpty(reply); // this will return true if the reply is not null or empty, false otherwise.
        }
    }
}
