/*
 * Declares how callers get the config send handler for a device type on a given connection.
 */
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.SendConfig
{
    public interface ISendConfig
    {
        ISendConfigCommand GetSendConfigHandler(DeviceType deviceType, ICommsConnection commsConnection);
    }
}
