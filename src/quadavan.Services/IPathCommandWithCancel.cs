/*
 * A command run on a connection with a CancellationToken that returns an ErrorCode; firmware
 * upgrade handlers extend it.
 */
using System.Threading;
using System.Threading.Tasks;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services
{
    public interface IPathCommandWithCancel : ICommsCommand
    {
        Task<ErrorCode> ExecuteCommandAsync(ICommsConnection commsConnection, CancellationToken cts);
    }
}
