/*
 * Declares a command that runs over a comms connection and returns an error code.
 */
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services
{
    public interface ICommsCommand
    {
        Task<ErrorCode> ExecuteCommandAsync(ICommsConnection commsConnection);
    }
}
