/*
 * Reports reader tamper and tamper-restore packets, taking the reader number from the low nibble
 * of byte 18 and the door number from byte 12. Readers known to the cache get an event of their
 * own; other devices go through the normal door parse plus reader details.
 */
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.CosEvents;

[Event(CosType.DOOR_CARD_READER_TAMPER_RESTORED_COS, EventCode.DoorReaderTamperRestored)]
[Event(CosType.READER_TAMPER_COS, EventCode.DoorReaderTamper)]
internal class DoorReaderCos : DoorCos
{
	private int _readerNo = 1;
	public DoorReaderCos(EventCode eventCode)
	: base(eventCode)
	{ }

	public override Task<EventCosInfo> ParseCosInfoAsync(int controllerId, byte[] cosPacket)
	{
		_readerNo = cosPacket.GetByte(18) & 0x0f;
		int deviceNo = cosPacket.GetByte(12);
		SetDoorType(controllerId, deviceNo);
		// For reader devices, the uid is built from the controller, door and reader numbers, and
		// DeviceAddress is the reader number. OtherInfo records the original type and the door
		// number, for example 'Reader 4'. Byte 18 = 0x24 gives reader 4.
		if (_deviceType == DeviceType.Reader || _deviceType == DeviceType.ReaderKeypad)
		{
			var dt = _deviceType;
			_deviceType = DeviceType.ReaderTamper;
			var uid = GetDeviceUid(controllerId, deviceNo, _readerNo);
			var deviceInfo = CachedManager.Instance.GetDeviceInfo(uid);
			_eventCosInfo = new EventCosInfo
			{
				DeviceUid = uid,
				ControllerId = controllerId,
				RegionId = GetRegionId(deviceInfo!, controllerId),
				EventCode = this._eventCode,
				OccurredTime = TecomProtocol.ExtractCosDateTime(cosPacket),
				EventInfoData = new EventInfoData(),
				DeviceAddress = _readerNo,
				DeviceName = deviceInfo!.Name,
			};
			_eventCosInfo.EventInfoData!.OtherInfo = $"{dt} {deviceNo}";
		}
		else
		{
			ParseCosInfo(controllerId, deviceNo, cosPacket);
			AddReaderInfo(controllerId, deviceNo, cosPacket);
		}
		AddUserInfo(controllerId, cosPacket);
		AddAreaInfo(controllerId, cosPacket);

		return Task.FromResult(_eventCosInfo);
	}
}
