/*
 * Contract for sending configuration. The factory returns a handler for a device type and
 * connection. That handler takes a SendConfigMsg, runs, and can resend to a list of UIDs through
 * SendRepeatConfig.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.SendConfig
{
    public interface ISendConfigCommand
    {
        Task<ErrorCode> ExecuteCommandAsync();

        Task SetParameterAsync(SendConfigMsg msg);

        Task<ErrorCode> SendRepeatConfig(List<string> uids);
    }

    public interface ISendConfig
    {
        ISendConfigCommand GetSendConfigHandler(DeviceType deviceType, ICommsConnection commsConnection);
    }
}
