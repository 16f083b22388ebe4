/*
 * Four handlers for RAS events that carry an extra value after the RAS number; each one turns that
 * value into a single OtherInfo text. Every handler reads the DGP from byte 12 and the RAS number
 * from byte 13, then resolves _deviceType. It fills the shared _eventCosInfo through DoCosInfo,
 * AddAreaInfo and, for a non-zero DGP, AddDgpInfo. Three handlers read a 16-bit number at byte 15,
 * build a UID for it and take its name from the cache. The install menu handler reads a menu byte
 * and an item number instead.
 */
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using System.Threading.Tasks;

namespace quadavan.Services.CosEvents
{
    /// <summary>
    /// Unlike the base path, this adds no user info and does not rename the cached device.
    /// </summary>
    [EventAttribute(CosType.RasDoorGroupAdded, EventCode.RasDoorGroupAdded)]
    class RasCosDoorGroupAdded : RasCos
    {
        public RasCosDoorGroupAdded(EventCode eventCode) : base(eventCode)
        {
        }

        /// <summary>
        /// Runs synchronously and wraps the filled _eventCosInfo in an already completed task.
        /// </summary>
        public override Task<EventCosInfo> ParseCosInfoAsync(int controllerId, byte[] cosPacket)
        {
            var deviceNo = cosPacket[13];
            byte dgpNumber = cosPacket[12];

            // Device type is resolved before DoCosInfo, in the same order as the base class.
            GetDeviceType(controllerId, deviceNo, dgpNumber);

            DoCosInfo(controllerId, dgpNumber, deviceNo, cosPacket);

            AddAreaInfo(controllerId, cosPacket);

            if (dgpNumber != 0)
            {
                AddDgpInfo(controllerId, dgpNumber);
            }

            // The group number is 16 bits at bytes 15–16 and gets its own device UID, separate
            // from the RAS.
            var doorGroupNumber = TcUtility.GetUInt16(cosPacket, 15);
            // The key uses the door group type, not the RAS type, together with the controller and
            // the group number read above.
            var deviceUid = UidHelper.BuildDeviceUid(DeviceType.RasDoorGroup,controllerId, doorGroupNumber);
            var doorGroupInfo = CachedManager.Instance.GetDeviceInfo(deviceUid);
            // The label is built from the cached door group name and its number, in the same way
            // that RAS labels are built.
            var doorGroupLabel = GetDeviceLabelForCos(controllerId, doorGroupInfo.Name, DeviceType.RasDoorGroup, doorGroupNumber);
            // Built from DeviceName as DoCosInfo left it, because this path never calls
            // GetEventCosInfo and so never adds the OtherInfo prefix. It also needs _deviceType,
            // which is already resolved above.
            _rasLabel = GetDeviceLabelForCos(controllerId, _eventCosInfo.DeviceName, _deviceType, deviceNo);
            // Resulting text is "<RAS label> <door group label> added".
            _eventCosInfo.EventInfoData.OtherInfo = $"{_rasLabel} {doorGroupLabel} added";

            return Task.FromResult(_eventCosInfo);
        }

    }

    /// <summary>
    /// Same layout as the door group event, looked up as a floor group.
    /// </summary>
    [EventAttribute(CosType.RasFloorGroupAdded, EventCode.RasFloorGroupAdded)]
    class RasCosFloorGroupAdded : RasCos
    {
        public RasCosFloorGroupAdded(EventCode eventCode) : base(eventCode)
        {
        }

        public override Task<EventCosInfo> ParseCosInfoAsync(int controllerId, byte[] cosPacket)
        {
            var deviceNo = cosPacket[13];
            byte dgpNumber = cosPacket[12];

            // Resolved first because the RAS label built near the end of this method is passed
            // _deviceType.
            GetDeviceType(controllerId, deviceNo, dgpNumber);

            DoCosInfo(controllerId, dgpNumber, deviceNo, cosPacket);

            AddAreaInfo(controllerId, cosPacket);

            if (dgpNumber != 0)
            {
                AddDgpInfo(controllerId, dgpNumber);
            }

            var floorGroupNumber = TcUtility.GetUInt16(cosPacket, 15);
            // Keyed by the floor group type with the same controller and number, so the name comes
            // from the floor group's cached entry.
            var deviceUid = UidHelper.BuildDeviceUid(DeviceType.RasFloorGroup, controllerId, floorGroupNumber);
            var floorGroupInfo = CachedManager.Instance.GetDeviceInfo(deviceUid);
            var floorGroupLabel = GetDeviceLabelForCos(controllerId, floorGroupInfo.Name, DeviceType.RasFloorGroup, floorGroupNumber);
            // Built after the floor group label from the unprefixed DeviceName. The OtherInfo text
            // below puts the RAS label first.
            _rasLabel = GetDeviceLabelForCos(controllerId, _eventCosInfo.DeviceName, _deviceType, deviceNo);
            _eventCosInfo.EventInfoData.OtherInfo = $"{_rasLabel} {floorGroupLabel} added";

            return Task.FromResult(_eventCosInfo);
        }

    }

    /// <summary>
    /// Same layout as the door group event, with the 16-bit number at bytes 15–16 looked up as a
    /// holiday.
    /// </summary>
    [EventAttribute(CosType.RasHolidayAdded, EventCode.RasHolidayAdded)]
    class RasCosHolidayAdded : RasCos
    {
        public RasCosHolidayAdded(EventCode eventCode) : base(eventCode)
        {
        }

        public override Task<EventCosInfo> ParseCosInfoAsync(int controllerId, byte[] cosPacket)
        {
            var deviceNo = cosPacket[13];
            byte dgpNumber = cosPacket[12];

            GetDeviceType(controllerId, deviceNo, dgpNumber);

            DoCosInfo(controllerId, dgpNumber, deviceNo, cosPacket);

            AddAreaInfo(controllerId, cosPacket);

            if (dgpNumber != 0)
            {
                AddDgpInfo(controllerId, dgpNumber);
            }

            var holidayNumber = TcUtility.GetUInt16(cosPacket, 15);
            // Keyed by the holiday type, so the cached entry and the label below belong to the
            // holiday.
            var deviceUid = UidHelper.BuildDeviceUid(DeviceType.RasHoliday, controllerId, holidayNumber);
            // Despite its name, this holds the cached entry for the holiday UID built above.
            var doorGroupInfo = CachedManager.Instance.GetDeviceInfo(deviceUid);
            var holidayLabel = GetDeviceLabelForCos(controllerId, doorGroupInfo.Name, DeviceType.RasHoliday, holidayNumber);
            _rasLabel = GetDeviceLabelForCos(controllerId, _eventCosInfo.DeviceName, _deviceType, deviceNo);
            _eventCosInfo.EventInfoData.OtherInfo = $"{_rasLabel} {holidayLabel} added";

            return Task.FromResult(_eventCosInfo);
        }

    }

    [EventAttribute(CosType.RasInstallMenuEntered, EventCode.RasInstallMenuEntered)]
    class RasCosInstallMenuEntered : RasCos
    {
        public RasCosInstallMenuEntered(EventCode eventCode) : base(eventCode)
        {
        }

        public override Task<EventCosInfo> ParseCosInfoAsync(int controllerId, byte[] cosPacket)
        {
            var deviceNo = cosPacket[13];
            byte dgpNumber = cosPacket[12];

            GetDeviceType(controllerId, deviceNo, dgpNumber);

            DoCosInfo(controllerId, dgpNumber, deviceNo, cosPacket);

            AddAreaInfo(controllerId, cosPacket);

            if (dgpNumber != 0)
            {
                AddDgpInfo(controllerId, dgpNumber);
            }

            // Menu is one byte at 15 and the item is 16 bits at 16–17, e.g. menu 2 item 14 gives
            // "Install menu 2 item 14".
            var menuNumber = TcUtility.GetByte(cosPacket, 15);
            // Read from byte 16 because the menu number takes only byte 15. The group events read
            // their 16-bit value starting at byte 15.
            var itemNo = TcUtility.GetUInt16(cosPacket, 16);

            // Built without an area, group or holiday lookup; only the RAS name, the device type
            // and the RAS number feed this label.
            _rasLabel = GetDeviceLabelForCos(controllerId, _eventCosInfo.DeviceName, _deviceType, deviceNo);
            _eventCosInfo.EventInfoData.OtherInfo = $"{_rasLabel} Install menu {menuNumber} item {itemNo}";

            return Task.FromResult(_eventCosInfo);
        }

    }
}
