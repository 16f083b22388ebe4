/*
 * Declares a retrieve command that is set up from a retrieve-device message and run to get an
 * error code.
 */
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCore.Messages;

namespace quadavan.Services.RetrieveConfig
{
    public interface IRetrieveCommand
    {
        Task<ErrorCode> ExecuteCommandAsync();
        Task SetParameterAsync(RetrieveDeviceMsg msg);
    }
}
