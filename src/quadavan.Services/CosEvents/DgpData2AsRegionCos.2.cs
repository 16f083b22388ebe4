/*
 * Handles region events by reading the region number at byte 13, running the DgpExData2Cos parse,
 * and then attaching region info to the event that parse built.
 */
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.CosEvents;

[Event(CosType.DgpEventDataAsRegionReserved, EventCode.DgpEventDataAsRegionReserved)]
[Event(CosType.DgpEventDataAsRegion, EventCode.DgpEventDataAsRegion)]
[Event(CosType.DgpEventDataAsRegionWarning, EventCode.DgpEventDataAsRegionWarning)]
internal class DgpData2AsRegionCos : DgpExData2Cos
{
    public DgpData2AsRegionCos(EventCode eventCode) : base(eventCode)
    {
    }

    public override EventCosInfo ParseCosInfo(int controllerId, byte[] cosPacket)
    {
        // Read first, but applied only after the base parse has created _eventCosInfo.
        var regionId = cosPacket.GetByte(13);
        base.ParseCosInfo(controllerId, cosPacket);
        AddRegionInfo(controllerId, regionId);
        return _eventCosInfo;
    }
}
