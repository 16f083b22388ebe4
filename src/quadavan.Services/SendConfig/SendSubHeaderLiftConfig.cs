using System.Collections.Generic;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;

namespace quadavan.Services.SendConfig
{
    /// <summary>
    /// Service that sends configuration for door and lift. Use when device type is DOOR_CONTROLLER or LIFT_CONTROLLER.
    /// </summary>
    class SendSubHeaderLiftConfig : SendSubHeaderDeviceConfig
    {
        public SendSubHeaderLiftConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
            // Repeat records are sent under the DoorLift header.
            _header = Header.DoorLift;
        }
        /// <summary>
        /// Ignores the header passed in, so lift delete packets are also built with DoorLift rather
        /// than DoorLiftSubHeader.
        /// </summary>
        protected override List<byte> DoNacDoorLiftPacket(List<byte> payload, Header protocolHeader)
        {
            return base.DoNacDoorLiftPacket(payload, Header.DoorLift);
        }
    }
}
