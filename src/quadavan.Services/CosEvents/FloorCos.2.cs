/*
 * Builds lift floor access events. The floor number at byte 12 and the door number at byte 13 form
 * the floor's device uid. The floor's cached name and region fill a new EventCosInfo, timestamped
 * from byte 7. User and area details are then added, and OtherInfo records the door type and
 * number.
 */
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.CosEvents
{
    [Event(CosType.ControlledAccessGrantedEnteringFloors, EventCode.AccessGrantedForEnterFloors)]
    [Event(CosType.ControlledAccessGrantedExitingFloors, EventCode.AccessGrantedForExitFloors)]
    [Event(CosType.ControlledAccessProhibitedEnteringFloors, EventCode.AccessProhibitedEnteringFloors)]
    [Event(CosType.ControlledAccessProhibitedExitingFloors, EventCode.AccessProhibitedExitingFloors)]
    internal class FloorCos : BaseCosEvent, IEventCosHandler
    {
        public FloorCos(EventCode eventCode)
        {
            _eventCode = eventCode;
            // Unlike DoorCos, the type is fixed here, so every uid this handler builds is a Floor
            // uid.
            _deviceType = DeviceType.Floor;
        }

        public EventCosInfo ParseCosInfo(int controllerId, byte[] cosPacket)
        {
            int deviceNo = cosPacket.GetByte(12);
            int doorNo = cosPacket.GetByte(13);

            DeviceType doorType = CachedManager.Instance.GetDoorLiftType(controllerId, doorNo);
            // A zero type from the cache is shown as LiftDoor; for example, door 2 with no cached
            // type gives OtherInfo "LiftDoor 2".
            if (doorType == 0) { doorType = DeviceType.LiftDoor; }

            // The door number comes before the floor number in the uid arguments.
            string doorUid = GetDeviceUid(controllerId, doorNo, deviceNo);
            CachedInfo floorInfo = CachedManager.Instance.GetDeviceInfo(doorUid);
            _eventCosInfo = new EventCosInfo()
            {
                DeviceUid = doorUid,
                ControllerId = controllerId,
                RegionId = GetRegionId(floorInfo, controllerId),
                EventCode = _eventCode,
                OccurredTime = cosPacket.ExtractCosDateTime(7),
                EventInfoData = new EventInfoData(),
                DeviceAddress = deviceNo,
                DeviceName = floorInfo.Name
            };

            AddUserInfo(controllerId, cosPacket);
            AddAreaInfo(controllerId, cosPacket);


            _eventCosInfo.EventInfoData.OtherInfo = $"{doorType} {doorNo}";
            return _eventCosInfo;
        }
    }
}
