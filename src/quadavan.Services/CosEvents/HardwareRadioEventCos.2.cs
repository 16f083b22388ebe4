/*
 * Handles generic communications-hardware COS packets. After the shared DoCosInfo setup with the
 * parent at byte 17 and the radio event at byte 18, the raw event code at byte 13 is written to
 * OtherInfo.
 */
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.CosEvents
{
    //Communications hardware event
    [Event(CosType.CommsHardwareEvent, EventCode.HardwareRadioEventCode)]
    internal class HardwareRadioEventCos : CommsHardwareCos
    {
        public HardwareRadioEventCos(EventCode eventCode)
            : base(eventCode)
        {
        }

        public override EventCosInfo ParseCosInfo(int controllerId, byte[] cosPacket)
        {
            //Parent ID
            _parentDgp = cosPacket.GetByte(17);
            byte radioEvent = cosPacket.GetByte(18);
            DoCosInfo(controllerId, cosPacket, _parentDgp, radioEvent);
            _eventCosInfo.EventInfoData.OtherInfo = $"- Radio event code {cosPacket.GetByte(13)}";
            return _eventCosInfo;
        }
    }
}
