/*
 * Turns a JSON-encoded remote control request into a device command and runs it on the panel
 * connection that owns the device. The device UID in the message gives both the device type, which
 * with the command picks the handler, and the controller id, which picks the connection.
 * Parameters are set before the command executes. Success returns an empty string; any other
 * outcome throws.
 */
using System;
using System.Threading.Tasks;
using System.Text;
using quadavan.Services.Controls;
using quadavan.ServiceCore.Messages;
using System.Text.Json;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services
{
    internal class RemoteControlHandler : IProcessPanelRequest
    {
        /// <summary>
        /// Supplies the per-controller comms connections that commands are sent over.
        /// </summary>
        IPanelComms _panelComms;

        public RemoteControlHandler(IPanelComms panelComms)
        {
            _panelComms = panelComms;
        }

        public async Task<string> ProcessDataRequestAsync(byte[] request)
        {
            IpcMsg<DeviceCommandAction>? msg = JsonSerializer.Deserialize<IpcMsg<DeviceCommandAction>>(Encoding.UTF8.GetString(request));

            DeviceType type = UidHelper.GetDeviceType(msg!.Body.DeviceUid);
            IExecuteCommand? cmdHandler = ControlFactory.Instance.GetControlHandler(type, msg.Body.ControlCommand);

            if (cmdHandler != null)
            {
                int controllerId = UidHelper.GetControllerId(msg.Body.DeviceUid);
                ICommsConnection? commsConnection = _panelComms.GetCommsConnection(controllerId);

                if (commsConnection is not null)
                {
                    await cmdHandler!.SetParameterAsync(commsConnection, msg.Body);
                    await cmdHandler.ExecuteCommandAsync(commsConnection);
                    return string.Empty;
                }
            }

            // Both a missing handler and a missing connection end here with the same exception.
            throw new ArgumentException($"Invalid remote control request {type}:{msg.Body.ControlCommand}");
        }
    }
}
