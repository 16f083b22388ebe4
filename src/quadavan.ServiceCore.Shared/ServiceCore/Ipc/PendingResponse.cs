/*
 * Holds a string-result TaskCompletionSource together with a long tick value.
 */
using RabbitMQ.Client;

namespace quadavan.ServiceCore.Ipc;

public class PendingResponse
{
    public TaskCompletionSource<string> Tcs { get; set; }
    public long Ticks { get; set; }
}
