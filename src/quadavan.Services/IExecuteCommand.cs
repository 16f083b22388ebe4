/*
 * Adds SetParameterAsync, which RasControl overrides to rebuild its command map by panel model.
 */
namespace quadavan.Services
{
    public interface IExecuteCommand : ICommsCommand
    {
        System.Threading.Tasks.Task SetParameterAsync(ICommsConnection commsConnection, quadavan.ServiceCore.Shared.DeviceCommandAction msg);
    }
}
