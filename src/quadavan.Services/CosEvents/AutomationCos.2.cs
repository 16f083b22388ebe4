/*
 * Builds event info for output on and off packets: the DGP byte names the device, the area is
 * attached, and two 16-bit fields become a percentage shown as extra info.
 */
using quadavan.ServiceCore;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.CosEvents
{
    [Event(CosType.OutputOn, EventCode.OutputActivated)]
    [Event(CosType.OutputOff, EventCode.OutputDeActivated)]
    internal class AutomationCos : BaseCosEvent, IEventCosHandler
    {
        public AutomationCos(EventCode eventCode)
        {
            _eventCode = eventCode;
            _deviceType = DeviceType.Dgp;
        }

        public EventCosInfo ParseCosInfo(int controllerId, byte[] cosPacket)
        {
            int dgpNumber = TcUtility.GetByte(cosPacket, Byte1Offset);
            ParseCosInfo(controllerId, dgpNumber, cosPacket);            

            AddAreaInfo(controllerId, cosPacket);
            ushort loopCount = TcUtility.GetUInt16(cosPacket, Byte4Offset);
            ushort dutyCycle = TcUtility.GetUInt16(cosPacket, Byte5Offset); // multiply by 100 and devide by 255 to get percentage
            // The value shown is loopCount over 255, or over 65535 when the Byte5Offset field is
            // nonzero; for example loopCount 51 with that field at 0 gives 0.2, which P0 formats
            // as 20 percent.
            double dutyCycleDbl = loopCount / 255.0;
            if (dutyCycle > 0)
            {
                dutyCycleDbl = loopCount / 65535.0;

            }
            _eventCosInfo.EventInfoData.OtherInfo = string.Format("{0:P0}", dutyCycleDbl);

            return _eventCosInfo;
        }
    }
}
