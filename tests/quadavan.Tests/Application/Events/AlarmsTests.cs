/*
 * Checks the alarm list, the counts, the lookup, deletion and acknowledgement of the alarm
 * service, using alarm headers and transactions stored directly in the database. The delete and
 * acknowledge tests first start AlarmService, an in-process listener on the RabbitMQ topic
 * exchange. It records each alarm.request body and replies True to the sender's reply queue. The
 * tests then look for the header's uid in the recorded requests, so they need a RabbitMQ broker on
 * localhost.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.UI;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Ipc;
using quadavan.ServiceCore.Shared;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using Xunit;

namespace quadavan.Tests.Application.Events
{
    /// <summary>The alarm list and its counts (WmsAlarmsAppService), over alarms the alarm service stored.</summary>
    [Collection(ApplicationDatabaseCollection.Name)]
    public class AlarmsTests : EventsTestBase
    {
        [Fact]
        public async Task Unacknowledged_alarm_is_listed_with_its_current_transaction_and_counted()
        {
            var description = UniqueName("Door forced");
            var headerId = UsingDbContext(db =>
            {
                // The header's AlarmIndex of 2 picks which transaction the list shows.
                var header = new AlarmHeader
                {
                    TenantId = 1, AlarmState = AlarmState.UnAcked, CreationTime = DateTime.UtcNow,
                    AlarmUid = UidHelper.BuildDeviceUid(DeviceType.Door, 1, 7), AlarmIndex = 2
                };
                db.AlarmHeaders.Add(header);
                db.SaveChanges();
                // Index 1 with priority 5 is the older entry. Index 2 with priority 3 matches the
                // header, so the list row must show that description and priority 3.
                db.AlarmTransactions.Add(new AlarmTransaction { AlarmHeaderId = header.Id, AlarmIndex = 1, CreationTime = DateTime.UtcNow, AlarmDescription = "earlier", Priority = 5 });
                db.AlarmTransactions.Add(new AlarmTransaction { AlarmHeaderId = header.Id, AlarmIndex = 2, CreationTime = DateTime.UtcNow, AlarmDescription = description, Priority = 3 });
                return header.Id;
            });
            var service = Resolve<IWmsAlarmsAppService>();

            // A page of 1000 keeps the new header from being paged out among other unacknowledged
            // alarms.
            var list = await InUnitOfWork(() => service.GetAll(new GetAlarmsInput { AlarmState = AlarmState.UnAcked, MaxResultCount = 1000 }));
            var row = Assert.Single(list.Items, x => x.Id == headerId);
            Assert.Equal(description, row.AlarmDescription);
            Assert.Equal(3, row.Priority);

            var counts = await InUnitOfWork(() => service.GetAlarmCounts());
            // At least one is required, since alarms from other tests may be counted too.
            Assert.True(counts.UnacknowledgedCount >= 1);
        }

        [Fact]
        public async Task Opening_an_alarm_that_does_not_exist_is_refused()
        {
            var service = Resolve<IWmsAlarmsAppService>();

            // int.MaxValue is used as an id that no stored header has.
            await Assert.ThrowsAsync<UserFriendlyException>(() => InUnitOfWork(() => service.GetAlarmForEdit(new EntityDto(int.MaxValue))));
        }

        [Fact]
        public async Task Alarm_without_transactions_is_listed_at_its_header_time()
        {
            var header = MakeAlarmWithoutTransactions();

            var list = await InUnitOfWork(() => Resolve<IWmsAlarmsAppService>().GetAll(new GetAlarmsInput { AlarmState = AlarmState.UnAcked, MaxResultCount = 1000 }));

            // With no transactions, the row's time is the header's own CreationTime, compared
            // within one second.
            Assert.Equal(header.CreationTime, Assert.Single(list.Items, x => x.Id == header.Id).CreationTime, TimeSpan.FromSeconds(1));
        }

        [Fact]
        public async Task Deleting_an_alarm_without_transactions_asks_the_alarm_service_to_delete_it()
        {
            var header = MakeAlarmWithoutTransactions();
            // Started before the call so the request finds a consumer and gets a reply; disposing
            // closes the connection.
            using var alarmService = await AlarmService.StartAsync();

            await InUnitOfWork(() => Resolve<IWmsAlarmsAppService>().Delete(new EntityDto(header.Id)));

            // The request body must mention the header's alarm uid.
            Assert.Contains(alarmService.Requests, r => r.Contains(header.AlarmUid));
        }

        [Fact]
        public async Task Acknowledging_an_alarm_without_transactions_asks_the_alarm_service_to_acknowledge_it()
        {
            var header = MakeAlarmWithoutTransactions();
            using var alarmService = await AlarmService.StartAsync();

            await InUnitOfWork(() => Resolve<IWmsAlarmsAppService>().AckAlarm(new AlarmAckDto { Id = header.Id, Response = "checked" }));

            Assert.Contains(alarmService.Requests, r => r.Contains(header.AlarmUid));
        }

        /// <summary>An unacknowledged alarm header of tenant 1 whose transactions are not stored.</summary>
        private AlarmHeader MakeAlarmWithoutTransactions()
        {
            return UsingDbContext(db =>
            {
                var header = new AlarmHeader
                {
                    TenantId = 1, AlarmState = AlarmState.UnAcked, CreationTime = DateTime.UtcNow,
                    AlarmUid = UidHelper.BuildDeviceUid(DeviceType.Door, 1, new Random().Next(1000, 100000)), AlarmIndex = 1
                };
                db.AlarmHeaders.Add(header);
                db.SaveChanges();
                return header;
            });
        }

        /// <summary>Stands in for the alarm service: keeps each request on alarm.request and answers it as done.</summary>
        private sealed class AlarmService : IDisposable
        {
            private IConnection _connection;
            /// <summary>
            /// Filled by the consumer callback and read by the test, so a thread-safe queue is
            /// used.
            /// </summary>
            public readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();

            public static async Task<AlarmService> StartAsync()
            {
                // Connects to a broker on localhost.
                var service = new AlarmService { _connection = await new ConnectionFactory { HostName = "localhost" }.CreateConnectionAsync() };
                var channel = await service._connection.CreateChannelAsync();
                // Declared durable as a topic exchange; the settings must match any existing
                // exchange of that name.
                await channel.ExchangeDeclareAsync(RmqSettings.ExchangeName.Topic, ExchangeType.Topic, durable: true);
                // An empty name lets the broker name the queue. Exclusive and auto-delete make it
                // go away with this connection.
                var queue = await channel.QueueDeclareAsync("", durable: false, exclusive: true, autoDelete: true);
                await channel.QueueBindAsync(queue.QueueName, RmqSettings.ExchangeName.Topic, "alarm.request");
                var consumer = new AsyncEventingBasicConsumer(channel);
                consumer.ReceivedAsync += async (_, ea) =>
                {
                    service.Requests.Enqueue(Encoding.UTF8.GetString(ea.Body.ToArray()));
                    // Replies through the default exchange to the ReplyTo queue with the same
                    // CorrelationId and the body "True", so the caller can pair the answer with
                    // its request.
                    await channel.BasicPublishAsync(string.Empty, ea.BasicProperties.ReplyTo, false,
                        new BasicProperties { CorrelationId = ea.BasicProperties.CorrelationId }, Encoding.UTF8.GetBytes(true.ToString()));
                };
                // With autoAck, messages count as handled once delivered, so the handler never
                // acknowledges them.
                await channel.BasicConsumeAsync(queue.QueueName, autoAck: true, consumer: consumer);
                return service;
            }

            /// <summary>
            /// Closing the connection also removes the exclusive queue.
            /// </summary>
            public void Dispose() => _connection.Dispose();
        }
    }
}
