/*
 * Adds to a comms command an overload that runs with a cancellation token.
 */
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services
{
    public interface IPathCommandWithCancel : ICommsCommand
    {
        Task<ErrorCode> ExecuteCommandAsync(ICommsConnection commsConnection, CancellationToken cts);
    }
}
