/*
 * Declares a config send command that is set up from a send-config message and run to get an error
 * code, or asked to send repeat config for a list of device uids.
 */
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCore.Messages;

namespace quadavan.Services.SendConfig
{
    public interface ISendConfigCommand
    {
        Task<ErrorCode> ExecuteCommandAsync();
        Task SetParameterAsync(SendConfigMsg msg);
        Task<ErrorCode> SendRepeatConfig(List<string> uids);
    }
}
