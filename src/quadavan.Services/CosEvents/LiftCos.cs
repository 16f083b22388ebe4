/*
 * Handles lift access-granted packets with the door pipeline, but reads the lift number from byte
 * 13 and appends floor details from the packet.
 */
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.CosEvents;

[Event(CosType.LIFT_ACCESS_GRANTED_COS, EventCode.LiftAccessGranted)]
internal class LiftCos : DoorCos, IEventCosHandler
{
	public LiftCos(EventCode eventCode)
		: base(eventCode)
	{ }

	public override Task<EventCosInfo> ParseCosInfoAsync(int controllerId, byte[] cosPacket)
	{
		int deviceNo = cosPacket.GetByte(13);
		SetLiftType(controllerId, deviceNo);
		ParseCosInfo(controllerId, deviceNo, cosPacket);
		AddUserInfo(controllerId, cosPacket);
		AddAreaInfo(controllerId, cosPacket);
		AddFloorInfo(cosPacket);

		return Task.FromResult(_eventCosInfo);
	}

	/// <summary>
	/// Same lookup as SetDoorType but starting from Lift, so a lift with no cache entry is still
	/// reported as a lift.
	/// </summary>
	protected virtual void SetLiftType(int controllerId, int deviceNo)
	{
		_deviceType = DeviceType.Lift;

		// If the door is in the lift cache, set the device type to Lift.
		var deviceType = CachedManager.Instance.GetDoorLiftType(controllerId, deviceNo);
		if (deviceType != DeviceType.Unknown)
		{
			_deviceType = deviceType;
		}
	}
}
