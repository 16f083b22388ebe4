/*
 * Queues report work by wrapping a ReportTemplate in a GenerateReport IpcMsg, serializing it and
 * passing it to PublishMessageAsync on the report-service queue. The test method publishes its
 * text exactly as given, with no envelope.
 */
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.ServiceCore.Api
{
    public class ReportServiceClient : CommonServiceClient
    {
        private const string ReportServiceQueueName = "quadavan.ReportService";

        public static Task<bool> GenerateReportAsync(ReportTemplate reportTemplate)
        {
            IpcMsg<ReportTemplate> mqMsg = new(IpcMsgType.GenerateReport) { Body = reportTemplate, };
            string json = JsonSerializer.Serialize(mqMsg);

            return PublishMessageAsync(ReportServiceQueueName, json);
        }

        public static Task<bool> TestReportWorkerAsync(string message)
        {
            return PublishMessageAsync(ReportServiceQueueName, message);
        }
    }
}
