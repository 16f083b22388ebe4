/*
 * Handles anti-passback arm, disarm and set-state events: the ExData2 parse fills in device and
 * area data, then the region number from packet byte 13 is added to the event.
 */
using quadavan.ServiceCore.Interfaces;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCore.Messages;

namespace quadavan.Services.CosEvents;

[Event(CosType.DgpAntiPassbackArmed, EventCode.DgpAntiPassbackArmed)]
[Event(CosType.DgpAntiPassbackDisarmed, EventCode.DgpAntiPassbackDisarmed)]
[Event(CosType.DgpAntiPassbackSetState, EventCode.DgpAntiPassbackSetState)]
internal class DgpData2AsRegionCos : DgpExData2Cos
{
    public DgpData2AsRegionCos(EventCode eventCode) : base(eventCode)
    {
    }

    public override Task<EventCosInfo> ParseCosInfoAsync(int controllerId, byte[] cosPacket)
    {
        int regionNo = TcUtility.GetByte(cosPacket, 13);

        base.ParseCosInfoAsync(controllerId, cosPacket);

        // add region to other info
        AddRegionInfo(controllerId, regionNo);

        return Task.FromResult(_eventCosInfo);
    }
}
