/*
 * Turns an area change-of-state packet (access granted or denied, area lock or unlock, exit bypass
 * and secure set or reset) into event info. The area byte names the device. The user is then
 * attached, and so are the reporting DGP and sub-RAS when the DGP byte is nonzero.
 */
using Abp.Dependency;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.CosEvents
{
    [Event(CosType.AccessAllow, EventCode.AccessGranted)]
    [Event(CosType.AccessDeny, EventCode.AccessDenied)]
    [Event(CosType.AreaLocked, EventCode.AreaLock)]
    [Event(CosType.AreaUnlocked, EventCode.AreaUnlock)]
    [Event(CosType.ExitBypassSet, EventCode.ExitOpenBypassed)]
    [Event(CosType.ExitBypassReset, EventCode.ExitOpenToNormal)]
    [Event(CosType.ExitSecureSet, EventCode.ExitOpenSecured)]
    [Event(CosType.ExitSecureReset, EventCode.ExitOpenUnsecured)]
    internal class AreaCos : BaseCosEvent, IEventCosHandler
    {
        public AreaCos(EventCode eventCode)
        {
            _eventCode = eventCode;
            _deviceType = DeviceType.Area;
        }

        public EventCosInfo ParseCosInfo(int controllerId, byte[] cosPacket)
        {
            int area = cosPacket[AreaOffset];
            // The base call must come first, since it creates the event object that the user and
            // DGP helpers then write into.
            ParseCosInfo(controllerId, area, cosPacket);
            AddUserInfo(controllerId, cosPacket);
            int dgpNumber = cosPacket[Byte1Offset];
            int subRas = cosPacket[Byte1Offset + 1];
            if (dgpNumber != 0)
            {
                AddDgpSubRasInfo(controllerId, dgpNumber, subRas);
            }
            return _eventCosInfo; 
        }
    }
}
