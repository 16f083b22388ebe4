/*
 * Arms a panel by sending the same three-byte packet every time, with the partition byte set to
 * zero. The device UID is ignored. The reply is turned into an error code by ParseResponseResult.
 */
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.Controls
{
    /// <summary>
    /// DeviceType: PANEL
    /// Command(s): Arm 
    /// </summary>
    [Command(DeviceType.PANEL, ControlCommand.ARM)]
    
    internal class PanelControl : BaseControl
    {
        public PanelControl(ControlCommand controlCommand)
        {
            _command = controlCommand;
        }

        public override async Task<ErrorCode> ExecuteCommandAsync(ICommsConnection commsConnection, string deviceUid)
        {
            List<byte> buf = new()
            {
                0xA7,
                0x01,
                0x00 // Partition 1

            };

            // A second argument of 50 is passed to SendPacketAsync here, whereas RelayControl
            // calls it with the packet alone.
            var response =  await commsConnection.SendPacketAsync(buf.ToArray(), 50);
            
            return ParseResponseResult(response);
        }
    }
}
