/*
 * Handles case-open, case-closed voltage and expander-added hardware packets, each mapped to an
 * event code through the attributes. Parsing uses only the shared comms-hardware path: the parent
 * DGP from byte 17 is stored in _parentDgp and passed, with the element from byte 18, to
 * DoCosInfo. No extra OtherInfo text is added.
 */
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.CosEvents;

[Event(CosType.HARDWARE_SPECIAL_FAILED_CASE_OPEN_COS, EventCode.FailedAuxCaseOpen)]
[Event(CosType.HARDWARE_SPECIAL_FAILED_ESC_CASE_OPEN_COS, EventCode.FailedEscCaseOpen)]
[Event(CosType.HARDWARE_SPECIAL_NORMAL_CASE_CLOSED_COS, EventCode.AuxCaseClosedNormalVoltage)]
[Event(CosType.HARDWARE_SPECIAL_CSR_CASE_CLOSED_COS, EventCode.CsrCaseClosedNormalVoltage)]
[Event(CosType.HARDWARE_SPECIAL_ESC_CSR_CASE_CLOSED_COS, EventCode.EscCsrCaseCloseNormalVoltage)]
[Event(CosType.HARDWARE_SPECIAL_REVERSED_CASE_CLOSED_COS, EventCode.NdCsrCaseClosedNormalVoltage)]
[Event(CosType.HARDWARE_SPECIAL_REVERSED_ESC_CASE_CLOSED_COS, EventCode.NDEscCaseClosedNormalVoltage)]
[Event(CosType.HARDWARE_SPECIAL_EXPANDER_ADDED_COS, EventCode.ControllerExpanderAdded)]
internal class HardwareSpecialCos : CommsHardwareCos
{
	public HardwareSpecialCos(EventCode eventCode)
		: base(eventCode)
	{ }

	public override Task<EventCosInfo> ParseCosInfoAsync(int controllerId, byte[] cosPacket)
	{
		_parentDgp = cosPacket.GetByte(17);
		int element = cosPacket.GetByte(18);
		DoCosInfo(controllerId, cosPacket, _parentDgp, element);
		return Task.FromResult(_eventCosInfo);
	}
}
