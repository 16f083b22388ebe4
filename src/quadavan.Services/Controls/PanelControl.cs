/*
 * Asks the panel to resend its event batch with a fixed three-byte EventGenerate message: the id,
 * length 1 and one zero byte. The packet has no command byte, and the constructor sets no map.
 */
namespace quadavan.Services.Controls;

using ServiceCore.Shared;
using ServiceCore.Shared.Protocol;
using Services;
using System.Collections.Generic;
using System.Threading.Tasks;

[CommandAttribute(DeviceType.Panel, ControlCommand.ResendPanelBatchA5)]
internal class PanelControl : BaseControl
{
    public PanelControl(ControlCommand controlCommand)
    {
        this._command = controlCommand;
    }

    public override async Task<ErrorCode> ExecuteCommandAsync(ICommsConnection commsConnection, string deviceUid)
    {
        List<byte> data = new List<byte>
        {
            (byte)DataMessageIds.EventGenerate,        // $A7
            (byte)1,
            (byte)0
        };

        // Uses the SendPacketAsync overload that takes a custom timeout, here 50.
        return BaseControl.ParseResponseResult(await commsConnection.SendPacketAsync(data.ToArray(), 50));
    }
}
