/*
 * Consumes messages from a durable queue bound to a durable exchange and passes each one to the
 * MessageReceived handler, then acks or requeues it depending on the handler's result.
 * ConnectAsync must run first. After the base connection it declares the exchange and queue, binds
 * them with the routing key, limits unacked deliveries to one and registers OnMessageReceivedAsync
 * as the consumer. Setup runs while holding _channelSem, and any failure there marks the receiver
 * invalid.
 */
using RabbitMQ.Client.Events;
using RabbitMQ.Client;
using System.Text;
using Microsoft.Extensions.Logging;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCore.Messages;

namespace quadavan.ServiceCore.Ipc
{
    public class RmqReceiver : RmqIpc, IRmqReceiver
    {
        public RmqReceiver(string routingKey, string queueName, string exchangeType, byte? maxPriority = null, ServiceSettings? serviceSettings = null) : base(serviceSettings)
        {
            _exchangeName = GetExchangeName(exchangeType);
            _routingKey = routingKey;
            _queueName = queueName;
            _exchangeType = exchangeType;
            MaxPriority = maxPriority;
        }

        public byte? MaxPriority { get; private set; }

        /// <summary>
        /// The handler receives the delivery's routing key and UTF-8 body, and returns whether the
        /// message was processed; false sends the message back to the queue.
        /// </summary>
        public event Func<string, string, Task<bool>>? MessageReceived;

        public override async Task ConnectAsync()
        {
            //Wait for connection to complete
            await base.ConnectAsync();
            if (!IsValid)
                return;

            try
            {
                await _channelSem.WaitAsync();

                //Declare exchange - ensure it exists before queue binding
                await _channel.ExchangeDeclareAsync(_exchangeName, _exchangeType, durable: true, autoDelete: false);

                //Declare queue with overflow protection
                Dictionary<string, object?> queueArgs;
                //Quorum doesn't need overflow or HA policies
                queueArgs = new Dictionary<string, object?>()
                {
                    { "x-queue-type", "quorum" }
                };              

                // With a priority, the arguments are replaced rather than extended, so the queue
                // is declared without the quorum type and carries only x-max-priority, for example
                // maxPriority 10 gives {x-max-priority: 10}.
                if (MaxPriority.HasValue)
                {
                    //Only classic support priority 
                    queueArgs = new Dictionary<string, object?>()
                    {
                        { "x-max-priority", MaxPriority.Value },
                    };  
                }

                // If a queue with this name already exists with different arguments, the broker
                // rejects the declaration; the exception is caught below and the receiver becomes
                // invalid.
                await _channel.QueueDeclareAsync(_queueName, durable: true, autoDelete: false, exclusive: false, arguments: queueArgs);

                //Bind queue to exchange with routing key
                await _channel.QueueBindAsync(_queueName, _exchangeName, _routingKey);

                //Set up message consumer
                await _channel.BasicQosAsync(prefetchSize: 0, prefetchCount: 1, global: false);

                _consumer = new AsyncEventingBasicConsumer(_channel);
                _consumer.ReceivedAsync += OnMessageReceivedAsync;

                // Manual acknowledgement together with a prefetch of one means the broker sends
                // the next message only after the current one has been acked or nacked in
                // OnMessageReceivedAsync.
                await _channel.BasicConsumeAsync(
                    queue: _queueName,
                    autoAck: false,
                    consumer: _consumer);

                OutputLog($"[mq] Receiver connected: queue={_queueName}, exchange={_exchangeName}, routingKey={_routingKey}, priorityInfo={(MaxPriority.HasValue ? $", maxPriority={MaxPriority.Value}" : "")}");
            }
            catch (Exception ex)
            {
                _logger?.LogError("[mq] Failed to setup receiver: " + ex.Message);
                _valid = false;
            }
            finally
            {
                _channelSem.Release();
            }
        }

        protected virtual async Task OnMessageReceivedAsync(object? sender, BasicDeliverEventArgs args)
        {
            var body = args.Body.ToArray();
            var response = Encoding.UTF8.GetString(body);
            var actualRoutingKey = args.RoutingKey;

            //Process message and determine result
            bool processed = true;
            try
            {
                OutputLog($"[mq] Received message on routing key '{actualRoutingKey}': {response}");

                // With no handler attached, processed stays true, so the message is acked and
                // dropped. With several handlers, only the return value of the last one counts, as
                // for any multicast delegate.
                if (MessageReceived != null)
                {
                    processed = await MessageReceived.Invoke(actualRoutingKey, response);
                }

                //Ack or Nack based on processing result
                if (processed)
                {
                    //Acknowledge successful processing
                    await _channel.BasicAckAsync(deliveryTag: args.DeliveryTag, multiple: false);
                }
                else
                {
                    //Reject message and requeue for retry
                    await _channel.BasicNackAsync(deliveryTag: args.DeliveryTag, multiple: false, requeue: true);
                }
            }
            catch (Exception ex)
            {
                // A thrown exception is treated like a false result: the message is requeued for
                // another delivery.
                _logger?.LogError("[mq] Error processing received message: " + ex.Message);
                //Reject message on exception with requeue
                await _channel.BasicNackAsync(deliveryTag: args.DeliveryTag, multiple: false, requeue: true);
            }
        }

        protected string _exchangeName;
        private readonly string _routingKey;
        private readonly string _exchangeType;
        private AsyncEventingBasicConsumer? _consumer;
    }
}
