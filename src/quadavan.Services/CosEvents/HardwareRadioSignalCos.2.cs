/*
 * Reports radio signal strength. Byte 13 gives the parent, DoCosInfo is called with 0 as the radio
 * event, and bytes 16, 17 and 18 go into OtherInfo as a bracketed triple such as "(20,3,0)".
 */
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.CosEvents
{
    //Radio-network signal strength
    [Event(CosType.RadioSignalStrength, EventCode.HardwareRSSI)]
    internal class HardwareRadioSignalCos : CommsHardwareCos
    {
        public HardwareRadioSignalCos(EventCode eventCode)
            : base(eventCode)
        {
        }

        public override EventCosInfo ParseCosInfo(int controllerId, byte[] cosPacket)
        {
            //Parent ID
            _parentDgp = cosPacket.GetByte(13);

            DoCosInfo(controllerId, cosPacket, _parentDgp, 0);
            string signalStrengthInfo = string.Format("({0},{1},{2})",
                cosPacket.GetByte(16),
                cosPacket.GetByte(17),
                cosPacket.GetByte(18));

            _eventCosInfo.EventInfoData.OtherInfo = signalStrengthInfo;

            return _eventCosInfo;
        }
    }
}
