/*
 * Pairs a task completion source that carries a string reply with a Ticks value.
 */
using RabbitMQ.Client;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using quadavan.ServiceCore.Shared;

namespace quadavan.ServiceCore.Ipc
{
    public class PendingResponse
    {
        public TaskCompletionSource<string> Tcs { get; set; }
        public long Ticks { get; set; }
    }
}
