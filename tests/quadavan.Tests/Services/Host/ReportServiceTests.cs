/*
 * Checks report generation over RabbitMQ. A watcher binds its own queue to the topic exchange
 * before anything is published, the resolved report service is started, and ReportServiceClient
 * publishes a template carrying the requester's user and tenant ids. The watcher collects
 * report-generated notifications. The tests match them by user id, read the PDF back from the temp
 * file cache by its token, and check that a request of an unknown report type gets no
 * notification.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Ipc;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using quadavan.Services;
using quadavan.Storage;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using Xunit;

namespace quadavan.Tests.Services.Host
{
    /// <summary>
    /// Reports: a report request published the way ReportsAppService publishes it reaches the
    /// ReportService the host resolves (IReportService, listening on report.*), whose worker writes
    /// the PDF into the temp file cache and tells the requesting operator its token.
    /// </summary>
    [Collection(ServicesHostCollection.Name)]
    public class ReportServiceTests
    {
        private readonly ServicesHostFixture _fixture;

        public ReportServiceTests(ServicesHostFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// The requester's user id comes back in the notification, so each test uses its own id to
        /// pick out its answer.
        /// </summary>
        private static List<ActionParameter> RequestedBy(int userId) => new()
        {
            new ActionParameter { ActionParameterType = ActionParameterType.UserId, Value = userId.ToString() },
            new ActionParameter { ActionParameterType = ActionParameterType.TenantId, Value = "1" },
            new ActionParameter { ActionParameterType = ActionParameterType.FullName, Value = "Test Operator" },
        };

        [Fact]
        public async Task A_report_request_gives_the_operator_a_PDF_in_the_temp_file_cache()
        {
            // The watcher is set up before publishing: a topic exchange drops messages that no
            // bound queue takes, so an earlier notification would be lost.
            using var notifications = await Notifications.WatchAsync();
            var reportService = _fixture.Resolve<IReportService>();
            await reportService.RunAsync();

            // Every PDF starts with the bytes %PDF, which the check on the cached file relies on.
            await ReportServiceClient.GenerateReportAsync(new ReportTemplate { ReportType = ReportType.UagSummaryReport, Parameters = RequestedBy(41) });

            var done = notifications.WaitFor(m => m.UserId == 41);
            Assert.Equal("application/pdf", done.FileType);
            // The token from the notification names the file in the temp file cache.
            var pdf = _fixture.Resolve<ITempFileCacheManager>().GetFile(done.FileToken);
            Assert.Equal("%PDF", Encoding.ASCII.GetString(pdf, 0, 4));
        }

        [Fact]
        public async Task A_report_type_with_no_worker_gives_no_file()
        {
            using var notifications = await Notifications.WatchAsync();
            var reportService = _fixture.Resolve<IReportService>();
            await reportService.RunAsync();

            // The unknown type is published first and the valid one second.
            await ReportServiceClient.GenerateReportAsync(new ReportTemplate { ReportType = (ReportType)9999, Parameters = RequestedBy(42) });
            await ReportServiceClient.GenerateReportAsync(new ReportTemplate { ReportType = ReportType.UagSummaryReport, Parameters = RequestedBy(43) });

            // the request after it is answered, the one before it never is
            notifications.WaitFor(m => m.UserId == 43);
            // Seen holds every notification taken up to user 43's, so this covers what arrived
            // before it.
            Assert.DoesNotContain(notifications.Seen, m => m.UserId == 42);
        }

        /// <summary>The report-complete notifications on notification.request.</summary>
        private sealed class Notifications : IDisposable
        {
            private readonly IConnection _connection;
            private readonly IChannel _channel;
            /// <summary>
            /// Filled by the consumer callback and drained by WaitFor, which runs on the test's
            /// thread.
            /// </summary>
            private readonly BlockingCollection<ReportNotificationMsg> _messages = new();
            /// <summary>
            /// Every notification WaitFor has taken, matched or not, in the order taken.
            /// </summary>
            public List<ReportNotificationMsg> Seen { get; } = new();

            private Notifications(IConnection connection, IChannel channel)
            {
                _connection = connection;
                _channel = channel;
            }

            public static async Task<Notifications> WatchAsync()
            {
                var connection = await new ConnectionFactory { HostName = "localhost" }.CreateConnectionAsync();
                var channel = await connection.CreateChannelAsync();
                // Declaring the durable topic exchange makes sure it exists before the queue is
                // bound to it.
                await channel.ExchangeDeclareAsync(RmqSettings.ExchangeName.Topic, ExchangeType.Topic, durable: true);
                // An empty name asks the broker to generate one. Exclusive and auto-delete tie the
                // queue to this connection, so it goes away when the connection closes.
                var queue = await channel.QueueDeclareAsync("", durable: false, exclusive: true, autoDelete: true);
                await channel.QueueBindAsync(queue.QueueName, RmqSettings.ExchangeName.Topic, "notification.request");
                var watcher = new Notifications(connection, channel);
                var consumer = new AsyncEventingBasicConsumer(channel);
                consumer.ReceivedAsync += (_, ea) =>
                {
                    var msg = JsonSerializer.Deserialize<IpcMsg<ReportNotificationMsg>>(Encoding.UTF8.GetString(ea.Body.ToArray()));
                    // Other message types on the same routing key are ignored, and only
                    // ReportsGenerated bodies are queued.
                    if (msg?.Header?.MessageType == (int)IpcMsgType.ReportsGenerated)
                        watcher._messages.Add(msg.Body);
                    return Task.CompletedTask;
                };
                // With autoAck, each message is acknowledged on delivery and is not redelivered.
                await channel.BasicConsumeAsync(queue.QueueName, autoAck: true, consumer: consumer);
                return watcher;
            }

            public ReportNotificationMsg WaitFor(Func<ReportNotificationMsg, bool> match)
            {
                // Polls for up to 30 seconds in 200 ms takes, and ends in a TimeoutException if
                // nothing matches.
                var deadline = DateTime.UtcNow.AddSeconds(30);
                while (DateTime.UtcNow < deadline)
                {
                    if (_messages.TryTake(out var msg, TimeSpan.FromMilliseconds(200)))
                    {
                        Seen.Add(msg);
                        if (match(msg)) return msg;
                    }
                }
                throw new TimeoutException("no such report notification");
            }

            public void Dispose()
            {
                // The channel is closed before its connection.
                _channel.Dispose();
                _connection.Dispose();
            }
        }
    }
}
