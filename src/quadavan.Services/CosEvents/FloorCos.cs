/*
 * Turns floor access packets into events on the floor device. Byte 12 is the floor number and byte
 * 13 the lift number, and the device uid is built from the controller, lift and floor numbers.
 */
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.CosEvents;

[Event(CosType.FLOOR_CARD_OUT_OF_TIMEZONE_COS, EventCode.FloorCardOutOfTimezone)]
[Event(CosType.FLOOR_CARD_INVALID_PIN_COS, EventCode.FloorCardInvalidPin)]
[Event(CosType.FLOOR_ACCESS_GRANTED_COS, EventCode.AccessGranted)]
[Event(CosType.FLOOR_ACCESS_DENIED_INVALID_PIN_COS, EventCode.AccessDeniedInvalidPin)]
internal class FloorCos : BaseCosEvent, IEventCosHandler
{
	public FloorCos(EventCode eventCode)
	{
		_eventCode = eventCode;
		_deviceType = DeviceType.Floor;
	}

	public Task<EventCosInfo> ParseCosInfoAsync(int controllerId, byte[] cosPacket)
	{
		int deviceNo = cosPacket.GetByte(12);
		int liftNo = cosPacket.GetByte(13);

		// The cached lift type is used only for the label; it falls back to Lift when the cache
		// has no entry.
		var liftType = CachedManager.Instance.GetDoorLiftType(controllerId, liftNo);
		if (liftType == DeviceType.Unknown)
		{
			liftType = DeviceType.Lift;
		}

		var uid = GetDeviceUid(controllerId, liftNo, deviceNo);
		// The uid must be present in the cache, since deviceInfo.Name is read directly.
		var deviceInfo = CachedManager.Instance.GetDeviceInfo(uid);
		_eventCosInfo = new EventCosInfo
		{
			DeviceUid = uid,
			ControllerId = controllerId,
			RegionId = GetRegionId(deviceInfo!, controllerId),
			EventCode = this._eventCode,
			OccurredTime = TecomProtocol.ExtractCosDateTime(cosPacket),
			EventInfoData = new EventInfoData(),
			DeviceAddress = deviceNo,
			DeviceName = deviceInfo!.Name,
		};

		AddUserInfo(controllerId, cosPacket);
		AddAreaInfo(controllerId, cosPacket);
		// Set last, so the lift label, such as 'Lift 3', is what OtherInfo holds on return.
		_eventCosInfo.EventInfoData!.OtherInfo = $"{liftType} {liftNo}";
		return Task.FromResult(_eventCosInfo);
	}
}
