using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Interfaces;
using quadavan.ServiceCore.Shared;
using Microsoft.EntityFrameworkCore;
using quadavan.ServiceCore.Messages;

namespace quadavan.Services.CosEvents;

// Structure for Form1 2.4 series of COS
//
// struct    logtxn
// byte type     [11]
// byte ud1         [12]
// byte ud2         [13]
// byte extra1      [14]
// byte extra2      [15]
// byte weekday;    [16]
// byte day;        [17]
// byte month;      [18]
// byte year;       [19]
// byte hour;       [20]
// byte minute;     [21]
// byte second;     [22]
// byte millisec;   [23]
// byte    supplementary_function; [24] Function entry from reader code byte
// byte    facility_msb;   [25]
// byte    facility_lsb;   [26]
// byte    cardtype;           [27] Value 2- Form1, 3-DESFire Basic/Gold, 4-DESfire Cred-Gate
// byte    spare;           [28]
// byte    reader_number_msb;    [29]  Form1 version of Network Reader
// byte    reader_number_lsb;    [30]  Form1 version of Network Reader
// byte    unused1[6];       [31]
// byte    unused2[6];       [37]
//              Form1 network readers
//              packet[40] - pin buttons pressed -0123 4567 (ZERO,ONE,....FIVE)
//              packet[41] - pin buttons pressed   89
// } logTxnType;       [43]

[Event(CosType.DoorCardAccepted2, EventCode.DoorCardAccepted2)]
[Event(CosType.DoorCardAcceptedTz, EventCode.DoorCardAcceptedTz)]
[Event(CosType.DoorCardRejectInvalidShortDataK, EventCode.DoorCardRejectInvalidShortDataK)]
[Event(CosType.DoorReaderTamperActivation, EventCode.DoorReaderTamperActivation)]
[Event(CosType.DoorCardRejectNoAccessK, EventCode.DoorCardRejectNoAccessK)]
[Event(CosType.DoorAuxReaderFailure, EventCode.DoorAuxReaderFailure)]
[Event(CosType.DoorReaderNoAccessAttempt, EventCode.DoorReaderNoAccessAttempt)]
[Event(CosType.DoorExitButtonRequested, EventCode.DoorExitButtonRequested)]
[Event(CosType.DoorAuxReaderFailureRestored, EventCode.DoorAuxReaderFailureRestored)]
[Event(CosType.DoorMainReaderFailure, EventCode.DoorMainReaderFailure)]
[Event(CosType.DoorMainReaderFailureRestored, EventCode.DoorMainReaderFailureRestored)]
[Event(CosType.DoorReaderTamperRestore, EventCode.DoorReaderTamperRestore)]
[Event(CosType.DoorCardCollected2, EventCode.DoorCardCollected2)]
[Event(CosType.DoorTrainingModeEnded, EventCode.DoorTrainingModeEnded)]
[Event(CosType.DoorCardRejectInvalidFacilityK, EventCode.DoorCardRejectInvalidFacilityK)]
[Event(CosType.DoorCardRejectMarkedAsLostK, EventCode.DoorCardRejectMarkedAsLostK)]
[Event(CosType.DoorCardRejectCardNotYetValidK, EventCode.DoorCardRejectCardNotYetValidK)]
[Event(CosType.DoorCardRejectCardExpiredK, EventCode.DoorCardRejectCardExpiredK)]
[Event(CosType.DoorCardRejectSystemLockdown, EventCode.DoorCardRejectSystemLockdown)]
[Event(CosType.DoorCardRejectUserLockdown, EventCode.DoorCardRejectUserLockdown)]
[Event(CosType.DoorCardRejectRequireCx2K, EventCode.DoorCardRejectRequireCx2K)]
[Event(CosType.DoorCardRejectRequireCx3K, EventCode.DoorCardRejectRequireCx3K)]
[Event(CosType.DoorAccessAuthorisedCx2, EventCode.DoorAccessAuthorisedCx2)]
[Event(CosType.DoorDeviceTamper, EventCode.DoorDeviceTamper)]
[Event(CosType.DoorAccessAuthorisedCx3, EventCode.DoorAccessAuthorisedCx3)]
[Event(CosType.DoorCardNotInIum, EventCode.DoorCardNotInIum)]
[Event(CosType.DoorSysCmdNoAccess, EventCode.DoorSysCmdNoAccess)]
internal class DoorAccessCos : DoorCos
{
    public DoorAccessCos(EventCode eventCode) : base(eventCode)
    {
    }

    public override Task<EventCosInfo> ParseCosInfoAsync(int controllerId, byte[] cosPacket)
    {
        int parentDgp = TcUtility.GetByte(cosPacket, 12);
        SetDoorType(controllerId, parentDgp);
        ParseCosInfo(controllerId, parentDgp, cosPacket); // this function cleans information used
        // Kept after ParseCosInfo, which clears the info fields, so the reader text survives.
        AddReaderInfo(controllerId, parentDgp, cosPacket);
        AddAreaInfo(controllerId, cosPacket);

        // The type byte 11 decides the region and user steps, not _eventCode. For reader failure,
        // tamper and Cx2/Cx3 authorisation, ud2 (byte 13) is a region number.
        switch ((CosType)TcUtility.GetByte(cosPacket, 11))
        {
            case CosType.DoorAuxReaderFailure:
            case CosType.DoorAuxReaderFailureRestored:
            case CosType.DoorMainReaderFailure:
            case CosType.DoorMainReaderFailureRestored:
            case CosType.DoorReaderTamperActivation:
            case CosType.DoorReaderTamperRestore:
            case CosType.DoorAccessAuthorisedCx2:
            case CosType.DoorAccessAuthorisedCx3:
                {
                    byte region = TcUtility.GetByte(cosPacket, 13);
                    AddRegionInfo(controllerId, region);
                }
                break;
        }

        // Every other type also gets user info, including those given a region above.
        // Card-collected and training-mode-ended never do.
        switch ((CosType)TcUtility.GetByte(cosPacket, 11))
        {
            case CosType.DoorCardCollected2:
            case CosType.DoorTrainingModeEnded:
                break; // don't add user info on this messages
            default:
                AddUserInfo(controllerId, cosPacket);
                break;
        }

        return Task.FromResult(_eventCosInfo);
    }
}
