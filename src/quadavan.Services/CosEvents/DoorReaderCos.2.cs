/*
 * Builds events for card-reader tamper and bypass COS packets. When the device at byte 12 is a
 * controlled door or lift, the event is tied to the reader given by byte 18, and OtherInfo names
 * the door. Otherwise the generic door parse plus reader details is used. Both paths then add user
 * and area details.
 */
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.CosEvents
{
    [Event(CosType.CardReaderTamper, EventCode.ReaderTamper)]
    [Event(CosType.BypassCardReader, EventCode.ReaderBypassRequest)]
    internal class DoorReaderCos : DoorCos
    {
        private int _readerNo = 1;

        public DoorReaderCos(EventCode eventCode) : base(eventCode)
        {
        }

        public override EventCosInfo ParseCosInfo(int controllerId, byte[] cosPacket)
        {
            // The low nibble of byte 18 gives the reader number; for example, 0x12 gives 2.
            _readerNo = cosPacket.GetByte(18) & 0x0F;
            int deviceNo = cosPacket.GetByte(12);
            SetDoorType(controllerId, deviceNo);
            
            if (_deviceType == DeviceType.ControlledDoor || _deviceType == DeviceType.Lift)
            {
                DeviceType oldType = _deviceType;
                // _deviceType is switched to CardReader before GetDeviceUid so the uid is built as
                // a reader's. It stays CardReader until the next SetDoorType call, and the door
                // type is kept in oldType.
                _deviceType = DeviceType.CardReader;
                string readerUid = GetDeviceUid(controllerId, deviceNo, _readerNo);
                CachedInfo readerInfo = CachedManager.Instance.GetDeviceInfo(readerUid);

                _eventCosInfo = new EventCosInfo()
                {
                    DeviceUid = readerUid,
                    ControllerId = controllerId,
                    RegionId = GetRegionId(readerInfo, controllerId),
                    EventCode = _eventCode,
                    OccurredTime = cosPacket.ExtractCosDateTime(7),
                    EventInfoData = new EventInfoData(),
                    DeviceAddress = _readerNo,
                    DeviceName = readerInfo.Name
                };
                // Records the door that owns the reader, for example "Lift 3".
                _eventCosInfo.EventInfoData.OtherInfo = $"{oldType} {deviceNo}";

            }
            else
            {
                ParseCosInfo(controllerId, deviceNo, cosPacket);
                AddReaderInfo(controllerId, deviceNo, cosPacket);
            }

            // Both branches end by adding user and area details to whichever EventCosInfo was
            // built.
            AddUserInfo(controllerId, cosPacket);
            AddAreaInfo(controllerId, cosPacket);
            return _eventCosInfo;
        }
    }
}
