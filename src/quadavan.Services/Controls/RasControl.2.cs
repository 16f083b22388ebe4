/*
 * Drives RAS devices through DgpControl. The command map starts empty and is filled only when
 * parameters are set on a connection whose model is not NAC.
 */
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.Controls
{
    /// <summary>
    /// DeviceType: RAS
    /// Command(s): ACTIVATE, DEACTIVATE
    /// </summary>
    [Command(DeviceType.RAS, ControlCommand.ACTIVATE)]
    [Command(DeviceType.RAS, ControlCommand.DEACTIVATE)]
    
    internal class RasControl : DgpControl
    {
        public RasControl(ControlCommand controlCommand) : base(controlCommand)
        {
            _commandProtocolMap = new Dictionary<ControlCommand, byte>
            {
            };
        }

        /// <summary>
        /// This must run before execution for ACTIVATE or DEACTIVATE to get a byte on non-NAC
        /// models. On NAC models the map stays as the constructor left it, unless the base call
        /// changes it.
        /// </summary>
        public override async Task SetParameterAsync(ICommsConnection commsConnection, DeviceCommandAction msg)
        {
            await base.SetParameterAsync(commsConnection, msg);

            //RAS activate and deactivate has not working on DGP panel
            if (!TcUtility.IsNACModel(commsConnection.GetConnectionInfo().Model))
            {
                // Clearing first means a repeated call does not throw on Add from a duplicate key.
                _commandProtocolMap.Clear();
                _commandProtocolMap.Add(ControlCommand.ACTIVATE, 0x04);
                _commandProtocolMap.Add(ControlCommand.DEACTIVATE, 0x05);
            }
        }
    }
}
