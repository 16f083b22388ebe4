/*
 * Extends a comms command with an async step that loads its device action parameters.
 */
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services
{
    public interface IExecuteCommand : ICommsCommand
    {
        Task SetParameterAsync(ICommsConnection commsConnection, DeviceCommandAction msg);
    }
}
