/*
 * Reports radio signal readings. Unlike the other radio handlers here, the DGP comes from byte 13
 * and element 0 is passed. Bytes 16 to 18 are shown as a triple such as '(3,0,21)'.
 */
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.CosEvents;

[Event(CosType.HARDWARE_RADIO_SIGNAL_COS, EventCode.HardwareRadioSignal)]
internal class HardwareRadioSignalCos : CommsHardwareCos
{
	public HardwareRadioSignalCos(EventCode eventCode)
		: base(eventCode)
	{ }

	public override Task<EventCosInfo> ParseCosInfoAsync(int controllerId, byte[] cosPacket)
	{
		_parentDgp = cosPacket.GetByte(13);
		DoCosInfo(controllerId, cosPacket, _parentDgp, 0);
		string s = $"({cosPacket.GetByte(16)},{cosPacket.GetByte(17)},{cosPacket.GetByte(18)})";
		_eventCosInfo.EventInfoData!.OtherInfo = s;
		return Task.FromResult(_eventCosInfo);
	}
}
