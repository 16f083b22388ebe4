/*
 * Returns the status-recall handler for a device type, bound to a given connection.
 */
using quadavan.ServiceCore.Shared;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.RecallStatus
{
    public interface IRecallStatus
    {
        IRetrieveCommand GetRecallHandler(DeviceType deviceType, ICommsConnection commsConnection);
    }
}
