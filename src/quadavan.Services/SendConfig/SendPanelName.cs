/*
 * Sends the controller's name. It points the message's DeviceUid at the controller before
 * GetDeviceName runs, then sends the name under a UID built from PanelElementConfigure, the
 * controller id and 16. It returns Success whenever the send completes without throwing.
 */
using quadavan.ServiceCore.Shared;
using System;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.Services.RetrieveConfig;
using quadavan.ServiceCore.Messages;
using Microsoft.EntityFrameworkCore;

namespace quadavan.Services.SendConfig
{
    [Config(DeviceType.PanelName)]
    internal class SendPanelName : SendBaseConfig
    {
        public SendPanelName(ICommsConnection commsConnection) : base(commsConnection)
        {
        }

        public override async Task<ErrorCode> ExecuteCommandAsync()
        {
            // This overwrites the shared message's DeviceUid before the name is read, and the
            // change stays on the message afterwards.
            _msg.DeviceUid = UidHelper.BuildDeviceUid(DeviceType.PanelController, 0, _controllerId);
            var name = GetDeviceName();
            string newUid = UidHelper.BuildDeviceUid(DeviceType.PanelElementConfigure, _controllerId, 16);
            await SendEntityNameAsync(newUid, name);
            return ErrorCode.Success;
        }
    }
}
