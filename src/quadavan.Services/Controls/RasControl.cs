/*
 * Switches RAS outputs on or off, reusing DgpControl's behaviour but supplying its own command
 * bytes on non-NAC panels.
 */
namespace quadavan.Services.Controls;

using System.Collections.Generic;
using System.Threading.Tasks;
using ServiceCore.Shared;
using ServiceCore.Shared.Protocol;
using Services;

[CommandAttribute(DeviceType.Ras, ControlCommand.OutputOff)]
[CommandAttribute(DeviceType.Ras, ControlCommand.OutputOn)]
internal class RasControl : DgpControl
{
    public RasControl(ControlCommand controlCommand) : base(controlCommand)
    {
        // Starts with an empty map; the bytes are filled in only by SetParameterAsync.
        this._commandProtocolMap = new Dictionary<ControlCommand, byte> ();
    }

    public override async Task SetParameterAsync(ICommsConnection commsConnection, DeviceCommandAction msg)
    {
        await base.SetParameterAsync(commsConnection, msg);

        if (!TcUtility.IsNACModel(commsConnection.GetConnectionInfo().Model))
        {
            // Clearing first keeps Dictionary.Add from throwing on duplicate keys when
            // SetParameterAsync runs again; on is 4, off is 5.
            _commandProtocolMap.Clear();
            _commandProtocolMap.Add(ControlCommand.OutputOn, 4);
            _commandProtocolMap.Add(ControlCommand.OutputOff, 5);
        }
    }
}
