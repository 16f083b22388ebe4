/*
 * Parses the three special CoS packet types mapped by the attributes: the shared parse, then area
 * data, then sub-RAS data, all into the inherited _eventCosInfo.
 */
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.CosEvents
{
    [Event(CosType.CT_ASPEC_SNM_CHANGE, EventCode.SPECIAL_SNM_TIMING_CHANGED)]
    [Event(CosType.CT_ASPEC_TRANSIT_SIG, EventCode.TRANSIT_SIG_TIMER_CHANGED)]
    [Event(CosType.CT_ASPEC_REC_RES, EventCode.REC_RES_TIMER_CHANGED)]
    internal class ControllerSpecialCosWithSubRas : ControllerSpecialCos
    {
        public ControllerSpecialCosWithSubRas(EventCode eventCode) : base(eventCode)
        {
        }

        /// <summary>
        /// Parse Special CoS controller packet
        /// </summary>
        public override System.Threading.Tasks.Task<ServiceCore.Messages.EventCosInfo> ParseCosInfoAsync(int controllerId, byte[] cosPacket)
        {
            // The byte at offset 17 is read first because both the shared parse and the sub-RAS
            // step need it.
            byte dgpRasSource = TcUtility.GetByte(cosPacket, 17);

            ParseCosInfo(controllerId, dgpRasSource, cosPacket);

            AddAreaInfo(controllerId, cosPacket);

            // Offset 18 holds the sub-RAS value.
            byte subRas = TcUtility.GetByte(cosPacket, 18);

            AddDgpSubRasInfo(controllerId, dgpRasSource, subRas);

            // No step awaits anything, so the filled _eventCosInfo is returned as an already
            // completed task.
            return System.Threading.Tasks.Task.FromResult(_eventCosInfo);
        }

    }
}
