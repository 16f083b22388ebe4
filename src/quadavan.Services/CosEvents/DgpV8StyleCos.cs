/*
 * Follows the DgpCos parse but, instead of user info or reason codes, puts location text from byte
 * 15 into OtherInfo. It is the base of DgpExData2Cos and DgpSpecialCos, which override the parse.
 */
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.CosEvents;

[Event(CosType.UnlockCompleteNTimeSection, EventCode.UnlockCompleteNTimeSection)]
[Event(CosType.NtimeSectionCompleteLocked, EventCode.NtimeSectionCompleteLocked)]
[Event(CosType.DgpMasterOrCardReset, EventCode.DgpMasterOrCardReset)]
[Event(CosType.DgpMasterResetAndClear, EventCode.DgpMasterResetAndClear)]
internal class DgpV8StyleCos : DgpCos, IEventCosHandler
{
    public DgpV8StyleCos(EventCode eventCode) : base(eventCode)
    {
        _eventCode = eventCode;
    }

    public override EventCosInfo ParseCosInfo(int controllerId, byte[] cosPacket)
    {        
        _parentDgp = cosPacket.GetByte(12);
        var subDgpNo = cosPacket.GetByte(13);

        SetDgpDeviceType(controllerId, subDgpNo);

        var tmpDeviceType = subDgpNo == 0 ? _parentDgp : subDgpNo;
        ParseCosInfo(controllerId, tmpDeviceType, cosPacket);

        if (subDgpNo != 0)
        {
            DoSubDgpLabel(controllerId, tmpDeviceType);
        }

        var subDgpAddress = cosPacket.GetByte(15);
        // 0 gives "Onboard"; 2 gives "Expander 2".
        _eventCosInfo.EventInfoData.OtherInfo = subDgpAddress == 0 ? "Onboard" : $"Expander {subDgpAddress}";

        AddAreaInfo(controllerId, cosPacket);

        return _eventCosInfo;
    }
}
