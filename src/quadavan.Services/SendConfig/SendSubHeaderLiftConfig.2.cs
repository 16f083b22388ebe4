/*
 * Lift variant of the sub-header sender. It sets the repeat-config header to STD_DEVICE_LIFT_SHELL
 * and frames every door/lift packet as ADD_SUB_UNIT_SHELL_CONFIG.
 */
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;


namespace quadavan.Services.SendConfig
{
    class SendSubHeaderLiftConfig : SendSubHeaderDeviceConfig
    {

        public SendSubHeaderLiftConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
            _header = Header.STD_DEVICE_LIFT_SHELL;
        }
        
        protected override List<byte> DoNacDoorLiftPacket(List<byte> payload, Header protocolHeader)
        {
            // The requested header is ignored, so delete packets also use
            // ADD_SUB_UNIT_SHELL_CONFIG.
            return base.DoNacDoorLiftPacket(payload, Header.ADD_SUB_UNIT_SHELL_CONFIG);
        }
    }
}
