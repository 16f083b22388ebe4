using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Interfaces;
using quadavan.ServiceCore.Shared;
using Microsoft.EntityFrameworkCore;
using quadavan.ServiceCore.Messages;
using quadavan.Entities;

namespace quadavan.Services.CosEvents;

/// <summary>
/// Parses events identified by the parent DGP in byte 12 alone. Byte 13 is left to subclasses,
/// which read it as a region or a comms path.
/// </summary>
internal class DgpExData2Cos : DgpV8StyleCos
{
    public DgpExData2Cos(EventCode eventCode) : base(eventCode)
    {
    }

    /// <summary>
    /// Does not call DgpV8StyleCos.ParseCosInfoAsync, so no sub-DGP label and no Onboard/Expander
    /// text are added.
    /// </summary>
    public override Task<EventCosInfo> ParseCosInfoAsync(int controllerId, byte[] cosPacket)
    {
        _parentDgp = TcUtility.GetByte(cosPacket, 12);

        int deviceNo = _parentDgp;
        // The device type is set directly here, so a NAC parent stays Controller rather than
        // becoming ControllerNAC.
        if (_parentDgp == 0x10)
        {
            // this is a controller event, override device type and set to 0 so all the device lookups are for controller
            _deviceType = DeviceType.Controller;
            deviceNo = 0;
        }
        else
        {
            // With sub-DGP 0 and a parent other than 0x10, this takes the parent's cached type and
            // falls back to MifareDataUnitIDF16.
            SetDgpDeviceType(controllerId, 0);
        }

        ParseCosInfo(controllerId, deviceNo, cosPacket);
        AddAreaInfo(controllerId, cosPacket);

        return Task.FromResult(_eventCosInfo);
    }
}

// Structure for Form1 2.4 series of COS

[Event(CosType.DuReaderWegstandTampered, EventCode.DuReaderWegstandTampered)]
[Event(CosType.DuReaderWegstandNotTampered, EventCode.DuReaderWegstandNotTampered)]
[Event(CosType.DuDoorDrEntryMadeK, EventCode.DuDoorDrEntryMadeK)]
[Event(CosType.SystemCommandExpired, EventCode.SystemCommandExpired)]
[Event(CosType.DgpMonitoredContactMade, EventCode.DgpMonitoredContactMade)]
[Event(CosType.DuReaderConfigurationError, EventCode.DuReaderConfigurationError)]
[Event(CosType.DuReaderConfigurationNotError, EventCode.DuReaderConfigurationNotError)]
[Event(CosType.Idf16AuxillaryPubActive, EventCode.Idf16AuxillaryPubActive)]
[Event(CosType.Idf16AuxillaryPubFault, EventCode.Idf16AuxillaryPubFault)]
[Event(CosType.Idf16AuxillaryPubNormal, EventCode.Idf16AuxillaryPubNormal)]
[Event(CosType.Idf16AuxPanicEntryMade, EventCode.Idf16AuxPanicEntryMade)]
[Event(CosType.Mif16InputOtherState, EventCode.Mif16InputOtherState)]
[Event(CosType.DgpIdf16AuxillaryPubFaulCleared, EventCode.DgpIdf16AuxillaryPubFaulCleared)]
[Event(CosType.DgpIdf16LongTimeMifareFailure, EventCode.DgpIdf16LongTimeMifareFailure)]
[Event(CosType.DgpIdf16LongTimeMifareRestored, EventCode.DgpIdf16LongTimeMifareRestored)]
[Event(CosType.DgpNoAuxillarySupplyFitted, EventCode.DgpNoAuxillarySupplyFitted)]
[Event(CosType.DgpAuxillarySupplyFitted, EventCode.DgpAuxillarySupplyFitted)]
internal class DgpSpecialCos : DgpV8StyleCos
{
    public DgpSpecialCos(EventCode eventCode) : base(eventCode)
    {
        _deviceType = DeviceType.Mifare2Dr;
    }

    /// <summary>
    /// Does not call the DgpV8StyleCos parse, so OtherInfo comes from byte 13 instead of the
    /// Onboard/Expander text.
    /// </summary>
    public override Task<EventCosInfo> ParseCosInfoAsync(int controllerId, byte[] cosPacket)
    {
        // This layout carries the parent DGP in byte 17 and the sub-DGP in byte 18, not in bytes
        // 12 and 13.
        _parentDgp = TcUtility.GetByte(cosPacket, 17);
        byte subDgpNo = TcUtility.GetByte(cosPacket, 18);
        int deviceNo = subDgpNo == 0 ? _parentDgp : subDgpNo;

        SetDgpDeviceType(controllerId, subDgpNo);

        ParseCosInfo(controllerId, deviceNo, cosPacket);
        AddAreaInfo(controllerId, cosPacket);

        // Unlike DoSubDgpLabel, this relabels whenever both numbers are non-zero, whatever the
        // current name.
        if (subDgpNo > 0 && _parentDgp > 0)
        {
            // existing code adds expander type to device name, doesn't work with new code, change to sub dgp no
            string uid = GetDeviceUid(controllerId, deviceNo);
            CachedInfo cachedData = CachedManager.Instance.GetDeviceInfo(uid);

            cachedData.Name = GetDgpSubDgpLabel(controllerId, _parentDgp, subDgpNo);
            _eventCosInfo.DeviceName = cachedData.Name;
        }

        byte otherInfo = TcUtility.GetByte(cosPacket, 13);
        // Byte 13 is shown as a decimal number; 0 gives empty text.
        _eventCosInfo.EventInfoData.OtherInfo = otherInfo > 0 ? otherInfo.ToString() : "";

        return Task.FromResult(_eventCosInfo);
    }

}

// Structure for v8.0 series of COS
//
// structCos {
//     byte    type;                                   [11]
//     byte    parent_dgp;                             [12]
//     byte    node;                                   [13]
//     byte    dgp_sub_node;                           [14]
//     byte    on_board_or_expander;                   [15]
//     byte    weekday;                                [16]
//     byte    day;                                    [17]
//     byte    month;                                  [18]
//     byte    year;                                   [19]
//     byte    hour;                                   [20]
//     byte    minute;                                 [21]
//     byte    second;                                 [22]
//     byte    milliseconds;                           [23]
//     byte    ascii_flag;                             [24]
//     byte    facility_code_msb;                      [25]
//     byte    facility_code_lsb;                      [26]
//     byte    card_type;                              [27]
//     byte    spare_1;                                [28]
//     byte    card_code_msb;                          [29]
//     byte    card_code_lsb;                          [30]
//     byte    logtxn_additional_info[6];              [31]
//     byte    spare_2[6];                             [37]
// } CosType;                                          [43]
//
// Reader logtxn structure:
//             logtxn_pin[0] = 15          i i i 0 f f f f
//             logtxn_pin[1] = 16          x x x x r r r r
//             logtxn_pin[2] = 17          m m m m u u u u
//
//              Byte 15 - 0 = cx entry
//                      - 1-8 = exit
//                      - 2 = cancel
//                      - f = function key
//              Byte 16 - returned reader code
//              Byte 17 - 1234 4321 = used keys
[Event(CosType.DgpMinimumContactMade2, EventCode.DgpMinimumContactMade2)]
[Event(CosType.DgpMinimumContactMadeK, EventCode.DgpMinimumContactMadeK)]
[Event(CosType.DgpMaximumContactMadeK, EventCode.DgpMaximumContactMadeK)]
[Event(CosType.DgpReaderTamper2, EventCode.DgpReaderTamper2)]
internal class DgpV8StyleCos : DgpCos, IEventCosHandler
{
    public DgpV8StyleCos(EventCode eventCode) : base(eventCode)
    {
        this._eventCode = eventCode;
    }

    public override Task<EventCosInfo> ParseCosInfoAsync(int controllerId, byte[] cosPacket)
    {
        _parentDgp = TcUtility.GetByte(cosPacket, 12);
        int subDgpNo = TcUtility.GetByte(cosPacket, 13);

        SetDgpDeviceType(controllerId, subDgpNo);
        int deviceNo = subDgpNo == 0 ? _parentDgp : subDgpNo; // if subDgpNo is 0 then this is for the parent dgp

        // standard dgp/controller/output/input processing
        ParseCosInfo(controllerId, deviceNo, cosPacket);

        if (subDgpNo != 0)
        {
            DoSubDgpLabel(controllerId, deviceNo);
        }

        // Byte 15 is on_board_or_expander: 0 gives "Onboard" and 2 gives "Expander 2". This
        // replaces any OtherInfo set earlier.
        byte otherInfo = TcUtility.GetByte(cosPacket, 15);
        _eventCosInfo.EventInfoData.OtherInfo = otherInfo == 0 ? "Onboard" : $"Expander {otherInfo}";


        AddAreaInfo(controllerId, cosPacket);

        return Task.FromResult(_eventCosInfo);
    }
}
