/*
 * Contract for a service whose default Run starts RunAsync without awaiting the returned task.
 */
using System.Threading.Tasks;

using quadavan.ServiceCore.Ipc;

using Abp.Extensions;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace quadavan.ServiceCore
{
    public interface ILordaVoService
    {
        void Run() => RunAsync();

        Task RunAsync();
    }

}
