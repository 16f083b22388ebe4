/*
 * Parses events that carry only a parent DGP at byte 12. A controller parent gives the Controller
 * type with device number 0. Any other parent takes its type from the cache by DGP number and uses
 * that number as the device. Only area info is added afterwards.
 */
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.CosEvents;

internal class DgpExData2Cos : DgpV8StyleCos
{
    public DgpExData2Cos(EventCode eventCode) : base(eventCode)
    {
    }

    public override EventCosInfo ParseCosInfo(int controllerId, byte[] cosPacket)
    {
        _parentDgp = cosPacket.GetByte(12);

        var subDgp = _parentDgp;
        if (_parentDgp == (int)DeviceTypeInfo.Controller)
        {
            _deviceType = DeviceType.Controller;
            subDgp = 0;
        }
        else SetDgpDeviceType(controllerId, 0); // Set DGP type based on DGP number
        ParseCosInfo(controllerId, subDgp, cosPacket);
        AddAreaInfo(controllerId, cosPacket);
        return _eventCosInfo;
    }
}
