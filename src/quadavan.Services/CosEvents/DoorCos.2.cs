/*
 * Base handler for door COS packets and generic handler for the door events listed on it.
 * SetDoorType uses the cache to decide whether the device at a controller and device number is a
 * plain door or another door-like type. ParseCosInfo then runs the inherited device, user and area
 * helpers, and adds reader details only for escort requests and restored violation exits.
 * Subclasses override both methods while reusing the same helper sequence, and they return the
 * inherited _eventCosInfo field.
 */
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.CosEvents
{
    [Event(CosType.OpenControlledDoor, EventCode.OpenDoor)]
    [Event(CosType.CloseControlledDoor, EventCode.CloseDoor)]
    [Event(CosType.ProhibitControlledDoor, EventCode.LockDoorUntilNextCard)]
    [Event(CosType.ReleaseControlledDoor, EventCode.ExitFacilityUsingExitSwitch)]
    [Event(CosType.BypassControlledDoor, EventCode.EnterFacilityWithKeypad)]
    [Event(CosType.BypassControlledDoorExit, EventCode.ExitFacilityWithKeypad)]
    [Event(CosType.ControlledAccessGrantedForceOpen, EventCode.ForcedEntry)]
    [Event(CosType.ControlledAccessGrantedForceOpenRestored, EventCode.ForcedEntryRestored)]
    [Event(CosType.ControlledAccessGrantedOutUsingExitSwitch, EventCode.ExitedViaExitButton)]
    [Event(CosType.ControlledAccessUnlockedByExitSwitch, EventCode.UnlockedByExitButton)]
    [Event(CosType.ControlledAccessPermanentAccessGranted, EventCode.AccessGrantedPermanent)]
    [Event(CosType.ControlledAccessFirstPersonInGranted, EventCode.AccessGrantedFirstPerson)]
    [Event(CosType.ControlledAccessProhibitedViolationButAccessGranted, EventCode.AccessGrantedButProhibitedDueiToViolation)]
    [Event(CosType.ControlledAccessEscortGranted, EventCode.AccessGrantedWithEscort)]
    [Event(CosType.ControlledAccessProhibitedSpecialPin, EventCode.AccessDeniedDueToSpecialPin)]
    [Event(CosType.ControlledAccessProhibitedFloorAccess, EventCode.AccessProhibitedEnteringFloors)]
    
    [Event(CosType.ControlledAccessGrantedOutSecondCardNotSwiped, EventCode.ExitDualCardNotSwiped)]
    [Event(CosType.ControlledAccessGrantedOutSecondCardNotSwipedRestored, EventCode.ExitDualCardNotSwipedRestored)]
    [Event(CosType.ControlledAccessGrantedOutButProhibitedDueToTimeout, EventCode.ExitTimeoutProhibitAccess)]
    [Event(CosType.ControlledAccessGrantedOutButProhibitedDueToTimeoutRestored, EventCode.ExitTimeoutProhibitAccessRestored)]
    [Event(CosType.ControlledAccessGrantedOutAntiPassback, EventCode.ExitAntipassbackRestriction)]
    [Event(CosType.ControlledAccessGrantedOutAntiPassbackRestored, EventCode.ExitAntiPassbackRestored)]
    [Event(CosType.RequestForEscort, EventCode.RequestForEscort)]
    [Event(CosType.ControlledAccessGrantedOutButProhibitedDueiToViolationRestored, EventCode.ExitGrantedButProhibitedDueToViolationRestored)]
    internal class DoorCos : BaseCosEvent, IEventCosHandler
    {
        // Stores the event code in _eventCode; the device type is set later, for each packet, by
        // SetDoorType.
        public DoorCos(EventCode eventCode)
        {
            _eventCode = eventCode;
        }

        // Starts from DeviceType.Door and takes the cached type only when the lookup returns
        // non-zero, so a door with no cached type is still reported as Door.
        protected virtual void SetDoorType(int controllerId, int deviceNo)
        {
            _deviceType = DeviceType.Door;
            DeviceType doorType = CachedManager.Instance.GetDoorLiftType(controllerId, deviceNo);
            if (doorType != 0) { _deviceType = doorType; }
        }

        public virtual EventCosInfo ParseCosInfo(int controllerId, byte[] cosPacket)
        {          
            // Byte 12 is the device number; SetDoorType runs next so _deviceType is set before any
            // helper call.
            int deviceNo = cosPacket.GetByte(12);
            SetDoorType(controllerId, deviceNo);

            ParseCosInfo(controllerId, deviceNo, cosPacket);
            AddUserInfo(controllerId, cosPacket);
            AddAreaInfo(controllerId, cosPacket);
            CosType cosType = (CosType)cosPacket.GetByte(11);
            // Reader details are added only for these two COS types and skipped for every other
            // type in this attribute list.
            if (cosType == CosType.RequestForEscort || cosType == CosType.ControlledAccessGrantedOutButProhibitedDueiToViolationRestored)
            {
                AddReaderInfo(controllerId, deviceNo, cosPacket);
            }

            return _eventCosInfo;
        }
    }
}
