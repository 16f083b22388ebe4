/*
 * Declares how callers get the config retrieve handler for a device type on a given connection.
 */
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.RetrieveConfig
{
    public interface IRetrieveConfig
    {
        IRetrieveCommand GetRetieveConfigHandler(DeviceType deviceType, ICommsConnection commsConnection);
    }
}
