/*
 * Handles the door-family COS packets listed in the Event attributes, each paired with the event
 * code passed to the constructor. Parsing reads the door number from byte 12 and picks the device
 * type from the lift cache. It then fills the shared event fields and appends user and area data,
 * plus reader data for two codes only. Subclasses override ParseCosInfoAsync and reuse SetDoorType
 * and the base helpers, relying on _eventCode and _deviceType being set before ParseCosInfo runs.
 */
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.CosEvents;

[Event(CosType.DOOR_ACCESS_GRANTED_COS, EventCode.DoorAccessGranted)]
[Event(CosType.DOOR_ACCESS_DENIED_INVALID_PIN_COS, EventCode.DoorAccessDeniedInvalidPin)]
[Event(CosType.DOOR_ACCESS_DENIED_LO_PIN_COS, EventCode.DoorAccessDeniedLoPin)]
[Event(CosType.DOOR_ACCESS_DENIED_HI_PIN_COS, EventCode.DoorAccessDeniedHiPin)]
[Event(CosType.DOOR_ALWAYS_IN_COS, EventCode.DoorHeldOpen)]
[Event(CosType.DOOR_ALWAYS_OUT_COS, EventCode.DoorForcedOpen)]
[Event(CosType.DOOR_CODED_COS, EventCode.DoorCodedEvent)]
[Event(CosType.DOOR_RELOCKED_COS, EventCode.DoorCodedEventRestored)]
[Event(CosType.DOOR_KEYPRESSED_COS, EventCode.DoorKeyPressed)]
[Event(CosType.DOOR_KEYPRESSED_COS2, EventCode.DoorKeyPressed2)]
[Event(CosType.DOOR_UNLOCKED_COS, EventCode.DoorOutput)]
[Event(CosType.DOOR_UNLOCKED_COS2, EventCode.DoorOutput2)]
[Event(CosType.DOOR_LOCKED_COS, EventCode.DoorOutputRestored)]
[Event(CosType.DOOR_LOCKED_COS2, EventCode.DoorOutput2Restored)]
[Event(CosType.DOOR_ACCESSDENIED_SLAVE_READER_DOOR_CLOSED_COS, EventCode.DoorSlaveReaderDoorClosed)] // 154,
[Event(CosType.DOOR_ACCESSDENIED_SLAVE_READER_DOOR_FORCED_COS, EventCode.AccessDeniedSlaveReaderDoorForced)] // 175,
[Event(CosType.DOOR_ACCESSDENIED_MASTER_READER_DOOR_CLOSED_COS, EventCode.AccessDeniedMasterReaderDoorClosed)] // 218,
[Event(CosType.DOOR_ACCESSDENIED_MASTER_READER_DOOR_FORCED_COS, EventCode.AccessDeniedMasterReaderDoorForced)] // 219,
[Event(CosType.DOOR_AUTO_RELOCK_DISABLED_COS, EventCode.AutoRelockDisabled)]
[Event(CosType.DOOR_AUTO_RELOCK_RESTORED_COS, EventCode.AutoRelockRestored)]
[Event(CosType.DOOR_LOCK_FAULT_COS, EventCode.DoorLockFault)]
[Event(CosType.DOOR_LOCK_FAULT_RESTORED_COS, EventCode.DoorLockFaultRestored)]
[Event(CosType.DOOR_CARD_REDUNDANCY_FAIL_COS, EventCode.DoorCardRedundancyFail)]
[Event(CosType.DOOR_CARD_REDUNDANCY_RECOVERY_COS, EventCode.DoorCardRedundancyRecovery)]
internal class DoorCos : BaseCosEvent, IEventCosHandler
{
	public DoorCos(EventCode eventCode)
	{
		_eventCode = eventCode;
	}

	// Starts from Door and replaces it with any type the cache holds for this controller and door
	// number, so a known lift is reported with its own type.
	protected virtual void SetDoorType(int controllerId, int deviceNo)
	{
		_deviceType = DeviceType.Door;

		// If the door is in the lift cache, set the device type to Lift.
		var deviceType = CachedManager.Instance.GetDoorLiftType(controllerId, deviceNo);
		if (deviceType != DeviceType.Unknown)
		{
			_deviceType = deviceType;
		}
	}

	public virtual Task<EventCosInfo> ParseCosInfoAsync(int controllerId, byte[] cosPacket)
	{
		int deviceNo = cosPacket.GetByte(12);
		// SetDoorType must run before ParseCosInfo so the resolved _deviceType is in place before
		// the shared fields are filled.
		SetDoorType(controllerId, deviceNo);
		ParseCosInfo(controllerId, deviceNo, cosPacket);
		AddUserInfo(controllerId, cosPacket);
		AddAreaInfo(controllerId, cosPacket);
		// Only these two codes get reader details; the other reader-denied codes registered above
		// skip AddReaderInfo here.
		if (_eventCode == EventCode.DoorSlaveReaderDoorClosed ||
			_eventCode == EventCode.AccessDeniedMasterReaderDoorForced)
		{
			AddReaderInfo(controllerId, deviceNo, cosPacket);
		}
		return Task.FromResult(_eventCosInfo);
	}
}
