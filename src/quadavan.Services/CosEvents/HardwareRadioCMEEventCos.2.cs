/*
 * Decodes cellular CME and CMS error and reject COS packets into a readable OtherInfo string after
 * the shared comms-hardware setup.
 */
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.CosEvents
{
    //Cellular network events
    [Event(CosType.CellularCmeError, EventCode.HardwareRadioCMEEventCode)]
    [Event(CosType.CellularCmsError, EventCode.HardwareRadioCMSEventCode)]
    [Event(CosType.CellularCmeReject, EventCode.HardwareRadioCMEReject)]
    internal class HardwareRadioCMEEventCos : CommsHardwareCos
    {
        public HardwareRadioCMEEventCos(EventCode eventCode)
            : base(eventCode)
        {
        }

        public override EventCosInfo ParseCosInfo(int controllerId, byte[] cosPacket)
        {
            //Parent ID
            _parentDgp = cosPacket.GetByte(17);
            // Byte 17 is the parent and byte 18 the radio event, and both go to DoCosInfo before
            // OtherInfo is set.
            byte radioEvent = cosPacket.GetByte(18);
            DoCosInfo(controllerId, cosPacket, _parentDgp, radioEvent);
            byte result1 = cosPacket.GetByte(12);
            int result2 = cosPacket.GetByte(13);
            // Byte 12 minus 50 becomes the high byte of the code. For example, bytes 50 and 30
            // give 30, and 51 and 0 give 256. A byte 12 below 50 gives a negative code.
            int suplementCode = (result1 - 50) * 256 + result2;
            string error = "";

            // Codes not listed leave error empty, so the text reads "CME -  (CME n)".
            switch (suplementCode)
            {
                case 30:
                    error = "No network service";
                    break;
                case 112:
                    error = "Location area not allowed";
                    break;
                case 149:
                    error = "No network service";
                    break;
            }

            _eventCosInfo.EventInfoData.OtherInfo = $"CME - {error} (CME {suplementCode})";

            return _eventCosInfo;
        }
    }
}
