/*
 * Factory and command contract for reading configuration. The factory binds a handler to a device
 * type and connection; the handler takes a RetrieveDeviceMsg and returns an ErrorCode when
 * executed.
 */
using System.Threading.Tasks;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.RetrieveConfig
{
    public interface IRetrieveConfig
    {
        IRetrieveCommand GetRetieveConfigHandler(DeviceType deviceType, ICommsConnection commsConnection);
    }

    public interface IRetrieveCommand
    {
        Task<quadavan.ServiceCore.Shared.ErrorCode> ExecuteCommandAsync();

        Task SetParameterAsync(quadavan.ServiceCore.Messages.RetrieveDeviceMsg msg);
    }
}
