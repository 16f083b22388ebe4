/*
 * Reports radio CME state events. The DGP and element in bytes 17 and 18 feed the shared
 * comms-hardware fields, and bytes 12 and 13 are combined into a CME code with a short description
 * in OtherInfo.
 */
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.CosEvents;

[Event(CosType.HARDWARE_RADIO_CME_RA_EVENT_COS, EventCode.HardwareRadioCmeRaCelStateEvent)]
[Event(CosType.HARDWARE_RADIO_CME_RR_EVENT_COS, EventCode.HardwareRadioCmeRrCelStateEvent)]
[Event(CosType.HARDWARE_RADIO_CME_MM_EVENT_COS, EventCode.HardwareRadioCmeMmCelStateEvent)]
internal class HardwareRadioCMEEventCos : CommsHardwareCos
{
	public HardwareRadioCMEEventCos(EventCode eventCode)
		: base(eventCode)
	{ }

	public override Task<EventCosInfo> ParseCosInfoAsync(int controllerId, byte[] cosPacket)
	{
		_parentDgp = cosPacket.GetByte(17);
		int element = cosPacket.GetByte(18);
		DoCosInfo(controllerId, cosPacket, _parentDgp, element);

		byte eventClass = cosPacket.GetByte(12);
		int number = cosPacket.GetByte(13);
		// The class byte minus 50 becomes the high byte. Class 50 with number 30 gives 30 ('No
		// network service'); class 51 with number 0 gives 256, which has no name and yields 'CME -
		// (CME 256)'.
		int cmeCode = ((eventClass - 50) * 256) + number;
		string name = "";
		switch (cmeCode)
		{
			case 30:
				name = "No network service";
				break;
			case 112:
				name = "Location area not allowed";
				break;
			case 149:
				name = "No network service";
				break;
			default:
				break;
		}
		_eventCosInfo.EventInfoData!.OtherInfo = $"CME - {name} (CME {cmeCode})";

		return Task.FromResult(_eventCosInfo);
	}
}
