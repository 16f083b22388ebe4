using System.Threading.Tasks;
using quadavan.ServiceCore.Ipc;

namespace quadavan.Services
{
    /// <summary>
    /// The named-queue receiver of UmsService/UmsServiceBase, its queue also bound under bindingKey to the exchange
    /// that the ServiceCore.Api service clients publish to (AlarmServiceClient: RPC "alarm.request" on the topic exchange;
    /// AutoActionServiceClient.NotifiyEventLogged: "notification.event" on the fanout exchange), so their
    /// messages reach the queue.
    /// </summary>
    internal class RmqBoundIpcReceive : RmqIpcReceive
    {
        private readonly string _bindingKey;
        private readonly string _exchangeType;

        public RmqBoundIpcReceive(string queueName, bool supportMultiple, string bindingKey, string exchangeType)
            : base(queueName, supportMultiple)
        {
            _bindingKey = bindingKey;
            _exchangeType = exchangeType;
        }

        public override async Task ConnectAsync()
        {
            await base.ConnectAsync();
            if (!IsValid)
                return;
            var exchangeName = GetExchangeName(_exchangeType);
            await _channel.ExchangeDeclareAsync(exchangeName, _exchangeType, durable: true, autoDelete: false);
            await _channel.QueueBindAsync(_queueName, exchangeName, _bindingKey);
        }
    }
}
