/*
 * Decodes PPP failures from comms-hardware COS packets. The class derives from
 * HardwareRadioSignalCos but replaces ParseCosInfo completely. It reads the parent from byte 17
 * instead of 13, and reads a PPP result code at byte 13 instead of the signal-strength bytes.
 */
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.CosEvents
{
    //Communications hardware PPP event
    [Event(CosType.CommsHardwarePppEvent, EventCode.HardwareRadioPPPEvent)]
    internal class HardwareeRadioPPPEventCos : HardwareRadioSignalCos
    {
        public HardwareeRadioPPPEventCos(EventCode eventCode)
            : base(eventCode)
        {
        }

        public override EventCosInfo ParseCosInfo(int controllerId, byte[] cosPacket)
        {
            _parentDgp = cosPacket.GetByte(17);
            byte radioEvent = cosPacket.GetByte(18);
            DoCosInfo(controllerId, cosPacket, _parentDgp, radioEvent);
            byte pppError = cosPacket.GetByte(13);
            string errorDesc = "not defined";
            // Codes 0 to 12 map to fixed text.
            switch (pppError)
            {
                case 0: errorDesc = "no error"; break;
                case 1: errorDesc = "invalid parameter"; break;
                case 2: errorDesc = "unable to open session"; break;
                case 3: errorDesc = "invalid I/O device"; break;
                case 4: errorDesc = "unable to allocate resources"; break;
                case 5: errorDesc = "user interrupt"; break;
                case 6: errorDesc = "connection lost"; break;
                case 7: errorDesc = "failed authentication challenge"; break;
                case 8: errorDesc = "failed to meet protocol"; break;
                case 9: errorDesc = "connection timeout"; break;
                case 10: errorDesc = "idle timeout"; break;
                case 11: errorDesc = "max connect time reached"; break;
                case 12: errorDesc = "loop-back detected"; break;
                // Codes above 12 are shown as their number, for example "PPP - 20", so the "not
                // defined" starting value is always replaced.
                default: errorDesc = pppError.ToString(); break;
            }
            _eventCosInfo.EventInfoData.OtherInfo = $"PPP - {errorDesc}";
            return _eventCosInfo;
        }
    }
}
