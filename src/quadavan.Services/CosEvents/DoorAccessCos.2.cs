/*
 * Turns controlled-door access change-of-state packets into EventCosInfo records. DoorAccessCos
 * reads the door number from byte 12 and resolves the door type from the cache. It then adds
 * device, reader and area details, and adds region and user details depending on the COS type at
 * byte 11. DoorAccessFloorCos runs the same helpers but takes its device number from byte 13, and
 * it always adds user and floor details. Both set _deviceType through SetDoorType before calling
 * any helper, and both return the inherited _eventCosInfo field.
 */
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.CosEvents
{
    [Event(CosType.ControlledAccessGranted, EventCode.AccessGranted)]
    [Event(CosType.ControlledAccessGrantedButTimedOut, EventCode.AccessGrantedButProhibitedDueToTimeout)]
    [Event(CosType.ControlledAccessProhibitedNoAccessTimeslot, EventCode.AccessDeniedDueToTimeslotRestriction)]
    [Event(CosType.ControlledAccessProhibitedAfterFirstCardShouldHaveGot2ndSwipe, EventCode.AccessDeniedDueToDualCard)]
    [Event(CosType.ControlledAccessProhibitedDoorStuckClosed, EventCode.AccessDeniedDueToDoorStuckClosed)]
    [Event(CosType.ControlledAccessProhibitedCardInactivated, EventCode.AccessDeniedDueToPreviousAttempt)]
    [Event(CosType.ControlledAccessProhibitedInAntipassbackMode, EventCode.AccessDeniedDueToAntiPassback)]
    [Event(CosType.ControlledAccessProhibitedCardEblocked, EventCode.AccessDeniedDueToManuallyBlocked)]
    [Event(CosType.ControlledAccessProhibitedCardExpired, EventCode.AccessGrantedButProhibitedDueToExpiredToken)]
    [Event(CosType.ControlledAccessProhibitedDurationTooEarly, EventCode.AccessGrantedButProhibitedDueToTooEarlyDuration)]
    [Event(CosType.ControlledAccessProhibitedTokenOverloadedNoFundsAvailable, EventCode.AccessGrantedButProhibitedDueToOverload)]
    [Event(CosType.ControlledAccessProhibitedInVisitorProhibitedMode, EventCode.AccessDeniedDueToVisitorProhibited)]
    [Event(CosType.ControlledAccessProhibitedInVisitorMustBeEscortedMode, EventCode.AccessDeniedDueToVisitorMustBeEscorted)]
    [Event(CosType.ControlledAccessProhibitedEscortInvalid, EventCode.AccessDeniedDueToInvalidEscort)]
    [Event(CosType.ControlledAccessProhibitedVisitorNotEscortedAfterTimeout, EventCode.AccessDeniedDueToMissingEscortAfterTimeout)]
    [Event(CosType.ControlledAccessProhibitedUserIsNotResident, EventCode.AccessDeniedDueToNonResidentUser)]
    [Event(CosType.ControlledAccessProhibitedNomineeMustBeEscortedMode, EventCode.AccessDeniedDueToNomineeMustBeEscorted)]

    [Event(CosType.ControlledAccessGrantedSecondCardSwiped, EventCode.AccessGrantedWithDualCardAndSecondCardSwiped)]
    [Event(CosType.ControlledAccessGrantedSecondCardNotSwiped, EventCode.AccessGrantedDualCardButSecondCardNotSwiped)]
    [Event(CosType.ControlledAccessGrantedSecondCardInvalid, EventCode.AccessGrantedDualCardButInvalidSecondCard)]
    [Event(CosType.ControlledAccessGrantedSecondCardInvalidNotSameGroup, EventCode.AccessGrantedDualCardButSecondCardMismatch)]
    [Event(CosType.ControlledAccessProhibitedVisitorNeedsToBeEscorted, EventCode.AccessDeniedDueToVisitorNotEscorted)]
    [Event(CosType.ControlledAccessProhibitedInNomineeMustBeEscortedMode, EventCode.AccessDeniedDueToNomineeNotEscorted)]
    [Event(CosType.ControlledAccessProhibitedDoorTimeout, EventCode.AccessDeniedDueToDoorTimeout)]
    [Event(CosType.ControlledAccessProhibitedDoorStuckOpen, EventCode.AccessGrDeniedDuToDoorLeftOpen)]
    [Event(CosType.ControlledAccessProhibitedWaitingForConfirm, EventCode.AccessDeniedDueToWaitForConfirmation)]
    [Event(CosType.ControlledAccessProhibitedInvalidFloorPick, EventCode.AccessDeniedDueToInvalidLiftFloorPick)]
    internal class DoorAccessCos : DoorCos
    {
        // Passes the event code to DoorCos, which stores it in _eventCode.
        public DoorAccessCos(EventCode eventCode)
            : base(eventCode)
        {
        }

        // Keeps the DoorCos door lookup, but always adds reader details and leaves out user
        // details for two COS types.
        public override EventCosInfo ParseCosInfo(int controllerId, byte[] cosPacket)
        {
            // Byte 12 holds the door or lift number that every later lookup uses together with
            // controllerId.
            int deviceNo = cosPacket.GetByte(12);
            SetDoorType(controllerId, deviceNo);

            // Calls the inherited three-argument overload, which differs from this override by its
            // extra deviceNo parameter.
            ParseCosInfo(controllerId, deviceNo, cosPacket);
            AddReaderInfo(controllerId, deviceNo, cosPacket);
            AddAreaInfo(controllerId, cosPacket);

            // Byte 11 holds the raw COS type and is read again here, because the instance only
            // knows its EventCode.
            CosType cosType = (CosType)cosPacket.GetByte(11);
            // Only for these COS types is byte 13 read as a card area id. For example, a
            // ControlledAccessGranted packet with 5 at byte 13 calls AddRegionInfo(controllerId,
            // 5). Any other type skips the region step.
            if (cosType == CosType.ControlledAccessGranted ||
                cosType == CosType.ControlledAccessProhibitedNoAccessTimeslot ||
                cosType == CosType.ControlledAccessProhibitedAfterFirstCardShouldHaveGot2ndSwipe ||
                cosType == CosType.ControlledAccessGrantedSecondCardSwiped ||
                cosType == CosType.ControlledAccessGrantedSecondCardInvalid ||
                cosType == CosType.ControlledAccessProhibitedUserIsNotResident ||
                cosType == CosType.ControlledAccessGrantedSecondCardInvalidNotSameGroup ||
                cosType == CosType.ControlledAccessProhibitedEnteringFloors)
            {
                byte cardAreaId = cosPacket.GetByte(13);
                AddRegionInfo(controllerId, cardAreaId);
            }

            // User details are added for every COS type except
            // ControlledAccessProhibitedEnteringFloors and
            // ControlledAccessGrantedSecondCardInvalidNotSameGroup.
            switch (cosType)
            {
                case CosType.ControlledAccessProhibitedEnteringFloors:
                case CosType.ControlledAccessGrantedSecondCardInvalidNotSameGroup:
                    break;
                default:
                    AddUserInfo(controllerId, cosPacket);
                    break;
            }
            return _eventCosInfo;
        }
    }

    /// <summary>
    /// Handles the plant-door interlock output COS and maps it to a floor-restriction denial code.
    /// </summary>
    [Event(CosType.OutputPlantDoorInterlock, EventCode.AccessDeniedDueToFloorRestriction)]
    internal class DoorAccessFloorCos : DoorAccessCos
    {
        public DoorAccessFloorCos(EventCode eventCode)
            : base(eventCode)
        {
        }

        public override EventCosInfo ParseCosInfo(int controllerId, byte[] cosPacket)
        {
            // Here the device number comes from byte 13, one byte later than in DoorAccessCos.
            int deviceNo = cosPacket.GetByte(13);
            SetDoorType(controllerId, deviceNo);

            ParseCosInfo(controllerId, deviceNo, cosPacket);
            AddReaderInfo(controllerId, deviceNo, cosPacket);
            // Unlike the base class, user details are added unconditionally and before area
            // details, and there is no region lookup by card area.
            AddUserInfo(controllerId, cosPacket);
            AddAreaInfo(controllerId, cosPacket);
            // AddFloorInfo takes only the packet and no controller id.
            AddFloorInfo(cosPacket);
            return _eventCosInfo;
        }
    }
}
