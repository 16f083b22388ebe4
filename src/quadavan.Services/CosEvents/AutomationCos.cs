/*
 * Parses automation change-of-state packets, such as smart screen percentages, into an
 * EventCosInfo. It runs the base parse on byte 12, adds area info, and writes the scaled value as
 * a percentage into OtherInfo.
 */
using System.Threading.Tasks;

using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.CosEvents;


[Event(CosType.SmartScreenPercentage, EventCode.AutomationStatus_Normal)]
[Event(CosType.SmartScreenPercentageLimit, EventCode.AutomationStatus_Fault)]
internal class AutomationCos : BaseCosEvent, IEventCosHandler
{
    public AutomationCos(EventCode eventCode)
    {
        _eventCode = eventCode;
        _deviceType = DeviceType.Automation;
    }

    public Task<EventCosInfo> ParseCosInfoAsync(int controllerId, byte[] cosPacket)
    {
        // Byte 12 is a combination of IO Card with ityp and alarmType
        int rawDeviceTypeAndAlarmType = TcUtility.GetByte(cosPacket, 12);
        ParseCosInfo(controllerId, rawDeviceTypeAndAlarmType, cosPacket);

        // ADD Area Info
        AddAreaInfo(controllerId, cosPacket);

        ushort rawValue = TcUtility.GetUInt16(cosPacket, 15);
        ushort cuff = TcUtility.GetUInt16(cosPacket, 16);
        double value = rawValue / 255d;

        // A non-zero cuff switches the scale from 255 to 65535; for example, rawValue 128 with
        // cuff 0 gives 128/255, about 0.502, which P0 shows as 50%.
        if (cuff>0)
        {
            value = rawValue / 65535d;
        }

        _eventCosInfo.EventInfoData.OtherInfo = string.Format("{0:P0}", value);

        return Task.FromResult(_eventCosInfo);
    }
}
