/*
 * Builds events for comms-path change-of-state packets. The path number at byte 16 is the device
 * number for the base parse, and bytes 12 and 13 supply the parent DGP and the sub-DGP. Path
 * numbers 12 and 13 get fixed UltraSync names. After area info, a non-controller parent adds the
 * DGP name, while a controller parent adds sub-DGP info only for a NAC controller.
 */
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.CosEvents;

[Event(CosType.CommsPathTypeINet, EventCode.CommsPathTypeINet)]
[Event(CosType.CommsPathTypeCom, EventCode.CommsPathTypeCom)]
internal class CommsPathCos : DgpCos
{
    public CommsPathCos(EventCode eventCode) : base(eventCode)
    {
        _parentDgp = (int)DeviceTypeInfo.Controller;
        _deviceType = DeviceType.CommsPath;
    }

    public override EventCosInfo ParseCosInfo(int controllerId, byte[] cosPacket)
    {
        int commsPathNo = cosPacket.GetByte(16);
        _parentDgp = cosPacket.GetByte(12);
        int subDgp = cosPacket.GetByte(13);

        ParseCosInfo(controllerId, commsPathNo, cosPacket);

        //  11	9100	Primary Data	 TcpIpPath
        //  12	9110	Preferred Path	 UltraSyncPath
        //  13	9111	Alternate Path	 UltraSyncPath
        if (commsPathNo == 12 || commsPathNo == 13)
        {
            // This overwrites whatever device name the base parse produced for these two paths.
            var pathType = commsPathNo == 12 ? "UltraSync preferred path" : "UltraSync alternate path";
            _eventCosInfo.DeviceName = pathType;
        }

        AddAreaInfo(controllerId, cosPacket);
        if (_parentDgp != (int)DeviceTypeInfo.Controller)
        {
            AddDgpInfo(controllerId, _parentDgp); // Add DGP name
        }
        else
        {
            // A sub-DGP of 0 adds nothing, even on a NAC controller.
            if (subDgp > 0 && IsNacController(controllerId))
            {
                AddDgpSubDgpInfo(controllerId, _parentDgp, subDgp);
            }
        }
        return _eventCosInfo;
    }
}
