/*
 * Turns a raw change-of-state packet for an area into an EventCosInfo. The Event attributes pair
 * each area CosType with the EventCode the handler is built with. ParseCosInfoAsync hands byte 14
 * to the base ParseCosInfo and adds user details, then adds DGP and sub info only when byte 12 is
 * non-zero.
 */
using System.Threading.Tasks;

using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.CosEvents;


[Event(CosType.IBoxAlarmInputAlarm, EventCode.SmartAreaAlarm)]
[Event(CosType.IBoxAlarmInputNormal, EventCode.SmartAreaNormal)]
[Event(CosType.AreaLoading, EventCode.SmartAreaLoading)]
[Event(CosType.AreaLoadingLocked, EventCode.SmartAreaLoadingLocked)]
[Event(CosType.AreaArmOn, EventCode.AreaArmingStatus)]
[Event(CosType.ControllerAreaArmingFail, EventCode.AreaArmingFail)]
[Event(CosType.ControllerAreaDisArmingFail, EventCode.AreaDisarmingFail)]
[Event(CosType.AreaArmOff, EventCode.AreaDisarmingStatus)]
internal class AreaCos : BaseCosEvent, IEventCosHandler
{
    public AreaCos(EventCode eventCode)
    {
        _eventCode = eventCode;
        _deviceType = DeviceType.Area;
    }

    public Task<EventCosInfo> ParseCosInfoAsync(int controllerId, byte[] cosPacket)
    {
        // Byte 14 is a combination of IO Card with ityp and alarmType
        int rawDeviceTypeAndAlarmType = cosPacket[14];

        ParseCosInfo(controllerId, rawDeviceTypeAndAlarmType, cosPacket);

        // ADD User Info
        AddUserInfo(controllerId, cosPacket);

        // add DGP / Sub Ras info
        byte dgpId = cosPacket[12];
        byte subRasId = cosPacket[13];

        // A zero DGP id means no DGP lookup is made, and byte 13 is then ignored.
        if (dgpId != 0)
        {
            AddDgpSubRasInfo(controllerId, dgpId, subRasId);
        }

        return Task.FromResult(_eventCosInfo);
    }
}
