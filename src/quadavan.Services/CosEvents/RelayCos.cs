/*
 * Handles relay activate and deactivate events. It reads a 16-bit relay number from offset 12,
 * passes it as the device number to ParseCosInfo, then adds area info.
 */
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using System.Threading.Tasks;

namespace quadavan.Services.CosEvents
{
    [EventAttribute(CosType.RelayActivate, EventCode.RelayActivated)]
    [EventAttribute(CosType.RelayDeactivate, EventCode.RelayDeactivated)]
    class RelayCos : BaseCosEvent, IEventCosHandler
    {
        public RelayCos(EventCode eventCode)
        {
            _eventCode = eventCode;
            _deviceType = DeviceType.Relay;
        }

        public Task<EventCosInfo> ParseCosInfoAsync(int controllerId, byte[] cosPacket)
        {
            // Reads two bytes, 12 and 13, unlike the single-byte device numbers of the RAS
            // handlers.
            var relayNumber = TcUtility.GetUInt16(cosPacket,12);
            ParseCosInfo(controllerId, relayNumber, cosPacket);
            AddAreaInfo(controllerId, cosPacket);
            return Task.FromResult(_eventCosInfo);
        }
    }
}
