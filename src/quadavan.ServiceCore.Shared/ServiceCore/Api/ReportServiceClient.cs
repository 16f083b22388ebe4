/*
 * Static helpers that wrap requests in typed IpcMsg envelopes, serialize them to JSON and publish
 * them as persistent messages to "report.request", returning the publish task's bool result. No
 * reply is awaited.
 */
using System.Threading.Tasks;
using System.Text.Json;

using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.ServiceCore.Api
{
    public class ReportServiceClient : CommonServiceClient
    {
        public static Task<bool> GenerateReportAsync(ReportTemplate reportTemplate)
        {
            // The ReportTask type tells the receiver to treat the body as a report template.
            IpcMsg<ReportTemplate> message = new IpcMsg<ReportTemplate>(IpcMessageType.ReportTask);
            message.Body = reportTemplate;

            string jsondata = JsonSerializer.Serialize(message);
            return PublishPersistMessageAsync("report.request", jsondata);
        }

        /// <summary>
        /// Sends an email to a recipient via the report service request queue.
        /// </summary>
        public static Task<bool> SendEmailAsync(
            string to,
            string subject,
            string body = "")
        {
            // The body text defaults to empty, so a subject-only email still carries an empty
            // body.
            var msg = new IpcMsg<SendPlainEmailMsg>(IpcMessageType.SendPlainEmail)
            {
                Body = new SendPlainEmailMsg
                {
                    To = to,
                    Subject = subject,
                    Body = body
                }
            };

            string json = JsonSerializer.Serialize(msg);
            return PublishPersistMessageAsync("report.request", json);
        }

        /// <summary>
        /// Publishes the given string unchanged, with no IpcMsg envelope, so the caller must supply
        /// a complete serialized message.
        /// </summary>
        public static Task<bool> TestReportWorkerAsync(string message)
        {
            return PublishPersistMessageAsync("report.request", message);
        }
        
    }
}
