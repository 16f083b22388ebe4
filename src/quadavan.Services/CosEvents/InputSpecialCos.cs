/*
 * Reports input changing-state packets as input events. The input number is read as an unsigned
 * 16-bit value at offset 15, and shared and area details are added; unlike InputCos, no user
 * details are attached.
 */
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.CosEvents;

[Event(CosType.INPUT_CHANGING_STATE_COS, EventCode.InputChanging)]
[Event(CosType.INPUT_CHANGING_STATE_COS2, EventCode.InputChanging2)]
internal class InputSpecialCos : BaseCosEvent, IEventCosHandler
{
	public InputSpecialCos(EventCode eventCode)
	{
		_eventCode = eventCode;
		_deviceType = DeviceType.Input;
	}

	public Task<EventCosInfo> ParseCosInfoAsync(int controllerId, byte[] cosPacket)
	{
		int deviceNo = cosPacket.GetUInt16(15);
		ParseCosInfo(controllerId, deviceNo, cosPacket);
		AddAreaInfo(controllerId, cosPacket);
		return Task.FromResult(_eventCosInfo);
	}
}
