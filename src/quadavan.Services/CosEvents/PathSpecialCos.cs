/*
 * Reports comms path faults and restores for the panel or a DGP. Parsing reads the path number
 * from byte 16, the parent DGP from byte 17 and a sub-DGP from byte 18, builds the event in
 * DoCosInfo, then adds area details. DoCosInfo renames UltraSync paths and address-like path names
 * to readable labels. It then attaches DGP or sub-DGP details depending on whether the parent is
 * the panel.
 */
using System;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.CosEvents;

[Event(CosType.PATH_SPECIAL_UNDEFINED_COS, EventCode.PathUndefined)]
[Event(CosType.PATH_SPECIAL_FAULT_COS, EventCode.PathFault)]
[Event(CosType.PATH_SPECIAL_FAULT_RESTORED_COS, EventCode.PathFaultRestored)]
[Event(CosType.PATH_SPECIAL_LINE_MONITOR_COS, EventCode.PanelLineFault)]
[Event(CosType.PATH_SPECIAL_LINE_RESTORED_COS, EventCode.PanelLineFaultRestored)]
[Event(CosType.PATH_SPECIAL_ALTERNATE_FAULT_COS, EventCode.AlternatePathFault)]
[Event(CosType.PATH_SPECIAL_ALTERNATE_FAULT_RESTORED_COS, EventCode.AlternatePathFaultRestored)]
[Event(CosType.PATH_SPECIAL_ALTERNATE_LINE_MONITOR_COS, EventCode.AlternatePanelLineFault)]
[Event(CosType.PATH_SPECIAL_ALTERNATE_LINE_RESTORED_COS, EventCode.AlternatePanelLineFaultRestored)]
[Event(CosType.PATH_SPECIAL_ULTRASYNC_PATH_LOST_COS, EventCode.PathFail)]
[Event(CosType.PATH_SPECIAL_ULTRASYNC_PATH_RESTORED_COS, EventCode.PathRestored)]
[Event(CosType.PATH_SPECIAL_ULTRASYNC_ALTERNATE_PATH_LOST_COS, EventCode.AlternatePathFail)]
[Event(CosType.PATH_SPECIAL_ULTRASYNC_ALTERNATE_PATH_RESTORED_COS, EventCode.AlternatePathRestored)]
internal class PathSpecialCos : DgpCos
{
	private const int PanelDgp = 16;
	private const int UltrasyncPrimaryPath = 12;
	private const int UltrasyncAlternatePath = 13;

	public PathSpecialCos(EventCode eventCode)
		: base(eventCode)
	{
		// These defaults are overwritten by each ParseCosInfoAsync call, which reads _parentDgp
		// from the packet.
		_parentDgp = PanelDgp;
		_deviceType = DeviceType.CommsPath;
	}

	public override Task<EventCosInfo> ParseCosInfoAsync(int controllerId, byte[] cosPacket)
	{
		int deviceNo = cosPacket.GetByte(16);
		_parentDgp = cosPacket.GetByte(17);
		int element = cosPacket.GetByte(18);
		DoCosInfo(controllerId, deviceNo, element, cosPacket);
		AddAreaInfo(controllerId, cosPacket);
		return Task.FromResult(_eventCosInfo);
	}

	protected override void DoCosInfo(int controllerId, int deviceNo, int subDgpNo, byte[] cosPacket)
	{
		var uid = GetDeviceUid(controllerId, deviceNo);
		var deviceInfo = CachedManager.Instance.GetDeviceInfo(uid);
		bool isPanel = _parentDgp == PanelDgp;
		// A parent DGP of 16 is labelled 'Panel'; any other value gets the label for that DGP and
		// sub-DGP.
		var dgpName = isPanel ? "Panel" : GetDgpSubDgpLabel(controllerId, _parentDgp, subDgpNo);

		String pattern = @"\d+\.\d+\.\d+(\.\d+)*";

		String cName = deviceInfo.Name!;
		Regex regex = new Regex(pattern);

		// If the device is a DGP or a UltraSync path, set the device name
		if (deviceNo == UltrasyncPrimaryPath || deviceNo == UltrasyncAlternatePath)
		{
			cName = deviceNo == UltrasyncPrimaryPath
				? $"{dgpName} UltraSync preferred path"
				: $"{dgpName} UltraSync alternate path";
			// The new name is written onto the device info object from the cache as well as used
			// for the event.
			deviceInfo.Name = cName;
		}
		else if (!isPanel && !String.IsNullOrEmpty(cName) && regex.IsMatch(cName))
		{
			cName = $"{dgpName} Comm path {deviceNo}";
			deviceInfo.Name = cName;
		}

		_eventCosInfo = new EventCosInfo
		{
			DeviceUid = uid,
			ControllerId = controllerId,
			RegionId = GetRegionId(deviceInfo, controllerId),
			EventCode = this._eventCode,
			OccurredTime = TecomProtocol.ExtractCosDateTime(cosPacket),
			EventInfoData = new EventInfoData(),
			DeviceAddress = deviceNo,
			DeviceName = cName
		};

		// If the DGP is not a panel, add the DGP info
		// If the DGP is a panel, add the sub-DGP info for NAC controllers
		if (_parentDgp != PanelDgp)
		{
			AddDgpInfo(controllerId, _parentDgp);
		}
		else
		{
			// Sub-DGP details for a panel path are added only when byte 18 is non-zero and the
			// controller is NAC.
			if (subDgpNo > 0 && IsNacController(controllerId))
			{
				AddDgpSubDgpInfo(controllerId, _parentDgp, subDgpNo);
			}

		}
	}
}
