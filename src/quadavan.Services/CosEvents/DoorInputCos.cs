/*
 * Refines door input and interlock events by the input number in byte 13. It rewrites _eventCode
 * to the matching per-input alarm or restore code, runs the door parse with the new code, and then
 * replaces OtherInfo with an input label.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.CosEvents;

/* Door inputs are received in this cos packets defined by Tecom */
[Event(CosType.DOOR_INPUT_ABNORMAL_COS, EventCode.DoorInputAlarm)]
[Event(CosType.DOOR_INPUT_RESTORED_COS, EventCode.DoorInputRestored)]
[Event(CosType.DOOR_INPUT_ABNORMAL_COS2, EventCode.DoorInput3Alarm)]
[Event(CosType.DOOR_INPUT_RESTORED_COS2, EventCode.DoorInput3Restored)]
[Event(CosType.DOOR_INPUT_ABNORMAL_COS3, EventCode.DoorInterlockAlarm)]
[Event(CosType.DOOR_INPUT_RESTORED_COS3, EventCode.DoorInterlockRestored)]
internal class DoorInputCos : DoorCos
{
	public DoorInputCos(EventCode eventCode)
	: base(eventCode)
	{ }

	public override async Task<EventCosInfo> ParseCosInfoAsync(int controllerId, byte[] cosPacket)
	{

		int inputNo = cosPacket.GetByte(13);
		string eventCodeName = Enum.GetName(_eventCode.GetType(), _eventCode)!;
		// The rewrite depends on the name of the registered code: its family (DoorInput or
		// DoorInterlock) and whether it contains Restored. For example, a handler registered as
		// DoorInput3Alarm that receives input 2 becomes DoorInput2Alarm. Input 3 rewrites only
		// interlock codes, and any other number keeps the registered code.
		if (inputNo == 1)
		{
			if (eventCodeName.Contains("DoorInput"))
			{

				_eventCode = eventCodeName.Contains("Restored") ? EventCode.DoorInputRestored : EventCode.DoorInputAlarm;
			}
			else if (eventCodeName.Contains("DoorInterlock"))
			{
				_eventCode = eventCodeName.Contains("Restored") ? EventCode.DoorInterlockRestored : EventCode.DoorInterlockAlarm;
			}
		}
		else if (inputNo == 2)
		{
			if (eventCodeName.Contains("DoorInput"))
			{
				_eventCode = eventCodeName.Contains("Restored") ? EventCode.DoorInput2Restored : EventCode.DoorInput2Alarm;

			}
			else if (eventCodeName.Contains("DoorInterlock"))
			{
				_eventCode = eventCodeName.Contains("Restored") ? EventCode.DoorInterlock2Restored : EventCode.DoorInterlock2Alarm;
			}
		}
		else if (inputNo == 3 && eventCodeName.Contains("DoorInterlock"))
		{
			_eventCode = eventCodeName.Contains("Restored") ? EventCode.DoorInterlock3Restored : EventCode.DoorInterlock3Alarm;
		}

		_eventCosInfo = await base.ParseCosInfoAsync(controllerId, cosPacket);
		// Set after the base parse so text such as 'input 2' replaces whatever the door parse
		// stored.
		_eventCosInfo.EventInfoData.OtherInfo = $"input {inputNo}";
		return _eventCosInfo;
	}
}
