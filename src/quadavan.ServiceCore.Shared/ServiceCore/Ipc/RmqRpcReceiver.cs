using RabbitMQ.Client.Events;
using RabbitMQ.Client;
using System.Text;
using Microsoft.Extensions.Logging;
using quadavan.ServiceCore.Shared;

namespace quadavan.ServiceCore.Ipc
{
    /// <summary>
    /// RPC receiver using exchange + queue pattern with topic exchange.
    /// Uses topic exchange for flexible routing based on routing key pattern.
    /// </summary>
    public class RmqRpcReceiver : RmqReceiver, IRmqRpcReceiver
    {
        /// <summary>
        /// Event handled when RPC request is received.
        /// Returns the response string to be sent back.
        /// </summary>
        public event Func<string?, string, Task<string?>>? RpcRequestReceived;

        /// <summary>
        /// RPC receivers always use a topic exchange, whatever the caller wants.
        /// </summary>
        public RmqRpcReceiver(string routingKey, string queueName, byte? maxPriority, ServiceSettings? serviceSettings = null)
            : base(routingKey, queueName, "topic", maxPriority, serviceSettings)  // RPC uses topic exchange for flexible routing
        {
        }

        /// <summary>
        /// Override to handle RPC request processing.
        /// Uses RpcRequestReceived event handler to process request and get response.
        /// </summary>
        protected override async Task OnMessageReceivedAsync(object? sender, BasicDeliverEventArgs args)
        {
            var request = Encoding.UTF8.GetString(args.Body.ToArray());
            string? replyTo = args.BasicProperties?.ReplyTo;
            string? correlationId = args.BasicProperties?.CorrelationId;

            string? response = null;
            try
            {
                OutputLog($"[mq] RPC request received: {request}, replyTo={replyTo}, correlationId={correlationId}");

                // Process RPC request and get response
                if (RpcRequestReceived != null)
                {
                    // correlationId is null when the requester set none, and it is passed to the
                    // handler as is.
                    response = await RpcRequestReceived.Invoke(correlationId, request);
                }

                // Send response back to reply queue
                if (!string.IsNullOrEmpty(replyTo))
                {
                    // Requests without a ReplyTo are still handled and acked, but no reply is
                    // sent. The reply goes through the default exchange straight to the queue
                    // named by ReplyTo. A null response goes out as an empty body.
                    var replyProperties = new BasicProperties
                    {
                        CorrelationId = correlationId
                    };

                    var responseBytes = Encoding.UTF8.GetBytes(response ?? string.Empty);
                    await _channel.BasicPublishAsync(
                        exchange: string.Empty,
                        routingKey: replyTo,
                        mandatory: false,
                        basicProperties: replyProperties,
                        body: responseBytes);

                    OutputLog($"[mq] RPC response sent: {response}, correlationId={correlationId}");
                }

                // Acknowledge request processing
                await _channel.BasicAckAsync(args.DeliveryTag, false);
            }
            catch (Exception ex)
            {
                // Check if error is "no queue" (312) - this is expected for timeout cases
                // when requester's temporary reply queue was already closed
                if (ex.Message.Contains("312"))
                {
                    // The exception text is matched on "312". The request is acked so it is not
                    // redelivered to a caller that has gone.
                    _logger?.LogDebug("[mq] RPC caller gone, discarding response: correlationId=" + correlationId);
                    // Still ack the request, we don't need to retry
                    await _channel.BasicAckAsync(args.DeliveryTag, false);
                    return;
                }

                // Any other failure requeues the request, so a handler that keeps throwing gets
                // the same request again.
                _logger?.LogError("[mq] Error processing RPC request: " + ex.Message);
                await _channel.BasicNackAsync(
                    deliveryTag: args.DeliveryTag,
                    multiple: false,
                    requeue: true);
            }
        }
    }
}
