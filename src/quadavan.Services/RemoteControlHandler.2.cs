/*
 * Decodes a UTF-8 JSON IpcMsg carrying a DeviceCommandAction and runs it as a remote control
 * command. The device type and controller id both come from the body's DeviceUid. The handler is
 * chosen from ControlFactory by device type and command, and the connection is looked up for that
 * controller. The call returns an empty string on success and throws ArgumentException when either
 * the handler or the connection is missing.
 */
using System.Text;
using System.Text.Json;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCore.Messages;

namespace quadavan.Services;

internal class RemoteControlHandler: IProcessPanelRequest
{
   private IPanelComms  _panelComms;

   
   public RemoteControlHandler(IPanelComms panelComms)
   {
        _panelComms = panelComms;
   }

   public async Task<string> ProcessDataRequestAsync(byte[] request)
   {
      var message = Encoding.UTF8.GetString(request);
      var remoteControlMsg = JsonSerializer.Deserialize<IpcMsg<DeviceCommandAction>>(message);
      var deviceType = UidHelper.GetDeviceType(remoteControlMsg.Body.DeviceUid);
      var control = Controls.ControlFactory.Instance.GetControlHandler(deviceType, remoteControlMsg.Body.ControlCommand);
      if (control != null)
      {
         var controllerId = UidHelper.GetControllerId(remoteControlMsg.Body.DeviceUid);
         var commsConnection = _panelComms.GetCommsConnection(controllerId);
         if (commsConnection != null)
         {
            // Parameters must be set on the handler before ExecuteCommandAsync, since execution
            // takes only the connection.
            await control.SetParameterAsync(commsConnection, remoteControlMsg.Body);
            await control.ExecuteCommandAsync(commsConnection);
            return string.Empty;
         }  
      }
      
      throw new ArgumentException($"Invalid remote control request {deviceType}:{remoteControlMsg.Body.ControlCommand}");
   }
}
