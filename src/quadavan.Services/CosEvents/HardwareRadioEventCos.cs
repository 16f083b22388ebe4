/*
 * Reports a generic radio event. It fills the comms-hardware fields from the DGP in byte 17 and
 * the element in byte 18, then records the raw radio code from byte 13 in OtherInfo, for example
 * '- Radio event code 5'.
 */
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.CosEvents;

[Event(CosType.HARDWARE_RADIO_EVENT_COS, EventCode.HardwareRadioEvent)]
internal class HardwareRadioEventCos : CommsHardwareCos
{
	public HardwareRadioEventCos(EventCode eventCode)
		: base(eventCode)
	{ }

	public override Task<EventCosInfo> ParseCosInfoAsync(int controllerId, byte[] cosPacket)
	{
		_parentDgp = cosPacket.GetByte(17);
		int element = cosPacket.GetByte(18);
		DoCosInfo(controllerId, cosPacket, _parentDgp, element);

		_eventCosInfo.EventInfoData!.OtherInfo = $"- Radio event code {cosPacket.GetByte(13)}";

		return Task.FromResult(_eventCosInfo);
	}
}
