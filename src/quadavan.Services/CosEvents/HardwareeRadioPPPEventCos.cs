/*
 * Reports radio PPP session events and replaces the signal handler's parse entirely. It reads the
 * DGP and element from bytes 17 and 18, like the other radio handlers, then turns the result code
 * in byte 13 into text.
 */
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.CosEvents;

[Event(CosType.HARDWARE_RADIO_PPP_EVENT_COS, EventCode.HardwareRadioPPPEvent)]
internal class HardwareeRadioPPPEventCos : HardwareRadioSignalCos
{
	public HardwareeRadioPPPEventCos(EventCode eventCode)
		: base(eventCode)
	{ }

	public override Task<EventCosInfo> ParseCosInfoAsync(int controllerId, byte[] cosPacket)
	{
		_parentDgp = cosPacket.GetByte(17);
		int element = cosPacket.GetByte(18);
		DoCosInfo(controllerId, cosPacket, _parentDgp, element);

		byte code = cosPacket.GetByte(13);
		string name = "not defined";
		// Codes 0 to 12 have fixed text, and any other code is shown as its number. For example,
		// byte 13 = 6 gives 'PPP - connection lost' and 20 gives 'PPP - 20'.
		switch (code)
		{
			case 0:
				name = "no error";
				break;
			case 1:
				name = "invalid parameter";
				break;
			case 2:
				name = "unable to open session";
				break;
			case 3:
				name = "invalid I/O device";
				break;
			case 4:
				name = "unable to allocate resources";
				break;
			case 5:
				name = "user interrupt";
				break;
			case 6:
				name = "connection lost";
				break;
			case 7:
				name = "failed authentication challenge";
				break;
			case 8:
				name = "failed to meet protocol";
				break;
			case 9:
				name = "connection timeout";
				break;
			case 10:
				name = "idle timeout";
				break;
			case 11:
				name = "max connect time reached";
				break;
			case 12:
				name = "loop-back detected";
				break;
			default:
				name = code.ToString();
				break;
		}

		_eventCosInfo.EventInfoData!.OtherInfo = "PPP - " + name;
		return Task.FromResult(_eventCosInfo);
	}
}
