using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Interfaces;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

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
// byte    supplementary_function; [24] Function entry from logCosType
// byte    facility_msb;   [25]
// byte    facility_lsb;   [26]
// byte    cardtype;           [27]
// byte    spare;           [28]
// byte    reader_number_msb;    [29]  Form1 version of Network Reader
// byte    reader_number_lsb;    [30]  Form1 version of Network Reader
// byte    unused1[6];       [31]
// byte    unused2[6];       [37]
//              Form1 network readers
//              packet[40] - pin buttons pressed -0123 4567 (ZERO,ONE,....FIVE)
//              packet[41] - pin buttons pressed   89
// } logTxnType;       [43]
[Event(CosType.Lift1LockoutActivated, EventCode.Lift1LockoutActivated)]
internal class DoorAccessFloorCos : DoorAccessCos
{
    public DoorAccessFloorCos(EventCode eventCode) : base(eventCode)
    {
    }

    /// <summary>
    /// Lift events carry the parent DGP in byte 13 (ud2), not byte 12. DoorAccessCos's parse is not
    /// called, so no region step runs.
    /// </summary>
    public override Task<EventCosInfo> ParseCosInfoAsync(int controllerId, byte[] cosPacket)
    {
        int parentDgp = TcUtility.GetByte(cosPacket, 13);
        SetDoorType(controllerId, parentDgp);

        ParseCosInfo(controllerId, parentDgp, cosPacket); // this function needed to clean reader info as well as set timestamp etc
        AddReaderInfo(controllerId, parentDgp, cosPacket);
        // User info is always added for this event, and floor info is added last from the packet.
        AddUserInfo(controllerId, cosPacket);
        AddAreaInfo(controllerId, cosPacket);

        AddFloorInfo(cosPacket);

        return Task.FromResult(_eventCosInfo);
    }
}
