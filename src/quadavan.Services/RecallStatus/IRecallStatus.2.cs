/*
 * Declares how callers get the retrieve command that recalls status for a device type over a given
 * connection.
 */
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.RecallStatus
{
    public interface IRecallStatus
    {
        IRetrieveCommand GetRecallHandler(DeviceType deviceType, ICommsConnection commsConnection);
    }
}
