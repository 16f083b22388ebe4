/*
 * Handles special comms-hardware events such as power-up, power failure, Ethernet link changes and
 * dial or redial results. Parsing is only the shared DoCosInfo setup, using the parent at byte 17
 * and the radio event at byte 18.
 */
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.CosEvents
{
    //Special events
    [Event(CosType.SpecialPowerUp, EventCode.HardwareSpecialPowerUp)]
    [Event(CosType.SpecialPowerFail, EventCode.HardwareSpecialPowerFail)]
    [Event(CosType.SpecialEthernetConnected, EventCode.HardwareSpecialEthernetConnected)]
    [Event(CosType.SpecialEthernetDisconnected, EventCode.HardwareSpecialEthernetDisconnected)]
    [Event(CosType.SpecialRedialRetrying, EventCode.HardwareSpecialRedialRetrying)]
    [Event(CosType.SpecialRedialUnsuccessful, EventCode.HardwareSpecialRedialUnsuccessful)]
    [Event(CosType.SpecialDialReceived, EventCode.HardwareSpecialDialReceived)]
    [Event(CosType.SpecialDialReceiveFailed, EventCode.HardwareSpecialDialReceiveFailed)]
    internal class HardwareSpecialCos : CommsHardwareCos
    {
        public HardwareSpecialCos(EventCode eventCode)
            : base(eventCode)
        {
        }

        public override EventCosInfo ParseCosInfo(int controllerId, byte[] cosPacket)
        {
            //Parent ID
            _parentDgp = cosPacket.GetByte(17);
            // Unlike the other comms handlers in this group, this one does not set OtherInfo.
            byte radioEvent = cosPacket.GetByte(18);

            DoCosInfo(controllerId, cosPacket, _parentDgp, radioEvent);
            return _eventCosInfo;
        }
    }
}
