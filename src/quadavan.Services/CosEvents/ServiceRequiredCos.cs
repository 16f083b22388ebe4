/*
 * Handles service-required events from a DGP or sub-DGP. It resolves which DGP the event is for,
 * labels a sub-DGP, turns the code byte at 13 into text, and appends that text after area and
 * parent DGP info.
 */
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using System.Threading.Tasks;

namespace quadavan.Services.CosEvents
{
    [EventAttribute(CosType.DgpServiceRequired, EventCode.DgpServiceRequired)]
    class ServiceRequiredCos : DgpV8StyleCos
    {
        public ServiceRequiredCos(EventCode eventCode) : base(eventCode)
        {
            _deviceType = DeviceType.Dgp;
        }

        public override Task<EventCosInfo> ParseCosInfoAsync(int controllerId, byte[] cosPacket)
        {
            _parentDgp = TcUtility.GetByte(cosPacket, 17);
            byte subDgp = TcUtility.GetByte(cosPacket, 18);
            // A sub-DGP of 0 means the parent itself: parent 5 with sub 0 gives 5, and with sub 2
            // gives 2.
            int subDgpNumber = subDgp == 0 ? _parentDgp : subDgp;
            SetDgpDeviceType(controllerId, subDgp);
            ParseCosInfo(controllerId, subDgpNumber, cosPacket);

            if (subDgp != 0)
            {
                DoSubDgpLabel(controllerId, subDgpNumber);
            }


            int cosInfoByte =  TcUtility.GetByte(cosPacket, 13);
            // Codes other than 1 and 2 show only the number, for example "(Code: 7)".
            string cosExtraMessage = $"(Code: {cosInfoByte})";
            if (cosInfoByte == 1)
            {
                cosExtraMessage = "Voltage calibration required";
            }
            else if (cosInfoByte == 2)
            {
                cosExtraMessage = "Configuration corrupted";
            }

            AddAreaInfo(controllerId, cosPacket);
            // Parent DGP info is added only when the event comes from a sub-DGP of a nonzero
            // parent.
            if (subDgp > 0 && _parentDgp > 0)
            {
                AddDgpInfo(controllerId, _parentDgp);
            }
            // Appended with no separator after any text earlier steps left in OtherInfo.
            _eventCosInfo.EventInfoData.OtherInfo += cosExtraMessage;

            return Task.FromResult(_eventCosInfo);
        }
    }



}
