/*
 * Turns input state packets (active, sealed, tamper, fault, overdue and similar) into input
 * events. It also maps the ATI off and on types to the door coded event and its restore. The input
 * number is a 16-bit value at bytes 12–13; the shared fields, area details and then user details
 * are added after it. _deviceType is fixed to Input in the constructor.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.CosEvents;

[Event(CosType.INPUT_ON_COS, EventCode.InputActive)]
[Event(CosType.INPUT_OFF_COS, EventCode.InputInactive)]
[Event(CosType.INPUT_ON_COS2, EventCode.InputActive2)]
[Event(CosType.INPUT_OFF_COS2, EventCode.InputInactive2)]
[Event(CosType.INPUT_ON_COS3, EventCode.InputActive3)]
[Event(CosType.INPUT_OFF_COS3, EventCode.InputInactive3)]
[Event(CosType.INPUT_OFF_ATI_COS, EventCode.DoorCodedEvent)]
[Event(CosType.INPUT_ON_ATI_COS, EventCode.DoorCodedEventRestored)]
[Event(CosType.INPUT_ON_COS4, EventCode.InputActive4)]
[Event(CosType.INPUT_OFF_COS4, EventCode.InputInactive4)]
[Event(CosType.INPUT_SEALED_COS, EventCode.InputSealed)]
[Event(CosType.INPUT_OVERDUE_COS, EventCode.Alert)]
[Event(CosType.INPUT_OVERDUE_COS2, EventCode.Alert2)]
[Event(CosType.INPUT_OVERDUE_COS3, EventCode.Alert3)]
[Event(CosType.INPUT_OVERDUE_COS4, EventCode.Alert4)]
[Event(CosType.INPUT_UNSEALED_COS, EventCode.InputUnsealed)]
[Event(CosType.INPUT_OPEN_SHORT_COS, EventCode.InputOpenShort)]
[Event(CosType.INPUT_OPEN_SHORT_RESTORED_COS, EventCode.InputOpenShortRestored)]
[Event(CosType.INPUT_INVALID_CODE_ALARM_COS, EventCode.InputInvalidCodeAlarm)]
[Event(CosType.INPUT_INVALID_CODE_ALARM_RESTORED_COS, EventCode.InputInvalidCodeAlarmRestored)]
[Event(CosType.INPUT_INVALID_ALARM_NAME_COS, EventCode.InputInvalidAlarmName)]
[Event(CosType.INPUT_INVALID_CODE_ALARM_RESTORED_NAME_COS, EventCode.InputInvalidCodeAlarmRestoredName)]
[Event(CosType.INPUT_ROG_COS, EventCode.InputRog)]
[Event(CosType.INPUT_ROG_RESTORED_COS, EventCode.InputRogRestored)]
[Event(CosType.INPUT_TAMPER_COS, EventCode.InputTamper)]
[Event(CosType.INPUT_TAMPER_RESTORED_COS, EventCode.InputTamperRestored)]
[Event(CosType.INPUT_MASKED_COS, EventCode.InputMasked)]
[Event(CosType.INPUT_FAULT_COS, EventCode.InputFault)]
internal class InputCos : BaseCosEvent, IEventCosHandler
{
	public InputCos(EventCode eventCode)
	{
		_eventCode = eventCode;
		_deviceType = DeviceType.Input;
	}

	public Task<EventCosInfo> ParseCosInfoAsync(int controllerId, byte[] cosPacket)
	{
		// BitConverter uses the machine byte order, so on a little-endian host bytes 0x2C, 0x01
		// give 300. Values with the top bit set come out negative because the read is signed.
		int deviceNo = BitConverter.ToInt16(cosPacket, 12);
		ParseCosInfo(controllerId, deviceNo, cosPacket);
		// Area details are added before user details here, the reverse of the door handlers.
		AddAreaInfo(controllerId, cosPacket);
		AddUserInfo(controllerId, cosPacket);
		return Task.FromResult(_eventCosInfo);
	}
}
