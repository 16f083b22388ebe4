/*
 * Turns one standard-door record from a device-options response into StandardDoorData JSON, and
 * attaches door event-flag trigger data to the door's stored configuration. The constructor sets
 * the header and sub-header pair that the base class uses to build range requests and to check
 * responses. Both DecodePacket and StoreRecord read the enabled byte at offset 4 into the shared
 * _deviceEnabled field, outside the serialized data. Door UIDs leave out the parent unit number
 * that the base class would insert.
 */
using System.Text.Json;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;
using quadavan.ServiceCommon.Shared;

namespace quadavan.Services.RetrieveConfig
{
    /// <summary>
    /// Retrieve the Standard Door configuration
    /// </summary>
    [Config(DeviceType.StandardDoor)]
    internal class RetrieveStandardDoorConfig : RetrieveSubHeaderDeviceConfig
    {
        /// <summary>
        /// Passes cleanUp true, which the base constructor would also use by default.
        /// </summary>
        public RetrieveStandardDoorConfig(ICommsConnection commsConnection)
            : base(commsConnection, true) 
        {
            _header = Header.DeviceOptions;
            _subHeader = SubHeader.StandardDoor;
            RetrieveEventFlagTrigger = true;
        }

        /// <summary>
        /// Builds the UID from device type, controller id and record number only, without the unit
        /// number from StartUid that the base override adds.
        /// </summary>
        protected override string GetDeviceUid(DeviceType deviceType, int recordNo)
        {
            return UidHelper.BuildDeviceUid(deviceType, _controllerData.Id, recordNo);
        }

        protected override string DecodePacket(byte[] packet)
        {
            var data = new StandardDoorData();
            // Offsets 0 and 2 hold the header and sub-header, and offset 3 holds the record
            // number, so door fields start at 4; each ref read moves opIndex past the field it
            // reads.
            var opIndex = 4;

            // Any non-zero byte counts as enabled, for example 0x01 or 0x80.
            _deviceEnabled = (TcUtility.GetByte(packet, ref opIndex)) > 0;
            data.AccessTime = TcUtility.GetUInt16(packet, ref opIndex);
            data.PreLockTime = TcUtility.GetUInt16(packet, ref opIndex);
            data.PostLockTime = TcUtility.GetUInt16(packet, ref opIndex);

            var overrideTimezone = TcUtility.GetByte(packet, ref opIndex);
            // 0xFF marks no override timezone and becomes null, so 0x05 gives 5 and 0xFF gives
            // null.
            data.OverrideTimezone = (overrideTimezone != 0xFF) ? overrideTimezone : null;

            data.OverrideReportingOptions = TcUtility.GetByte(packet, ref opIndex);
            data.ShuntType = TcUtility.GetByte(packet, ref opIndex);
            data.ShuntTime = TcUtility.GetUInt16(packet, ref opIndex);
            data.WarningTime = TcUtility.GetUInt16(packet, ref opIndex);
            data.ShuntEgressOptions = TcUtility.GetByte(packet, ref opIndex);
            data.EgressTimezone = TcUtility.GetByte(packet, ref opIndex);
            data.DoorType = TcUtility.GetByte(packet, ref opIndex);
            data.DoorInput = TcUtility.GetUInt16(packet, ref opIndex);
            data.EgressInput = TcUtility.GetUInt16(packet, ref opIndex);
            data.DOTLInput = TcUtility.GetUInt16(packet, ref opIndex);
            data.LockRelay = TcUtility.GetUInt16(packet, ref opIndex);
            data.WarningRelay = TcUtility.GetUInt16(packet, ref opIndex);
            // The wire value is shifted up by one, so 0 becomes group 1; the byte cast makes 255
            // wrap to 0.
            data.AlarmGroup = (byte)(TcUtility.GetByte(packet, ref opIndex) + 1);
            data.ReaderAlarmControl = TcUtility.GetByte(packet, ref opIndex);
            data.AlarmControlOptions = TcUtility.GetByte(packet, ref opIndex);
            data.MultiBadgeTime = TcUtility.GetUInt16(packet, ref opIndex);
            data.ReaderLocation = TcUtility.GetByte(packet, ref opIndex);

            return JsonSerializer.Serialize(data);
        }

        /// <summary>
        /// Finds the non-deleted device with this door's UID, joined to its configuration with
        /// SubType 0. It then replaces only EventFlagTriggerData inside the stored JSON, and the
        /// other door fields stay as they were.
        /// </summary>
        protected override void UpdateDoorEventFlagTriggerData(DoorEventFlagTriggerData doorEventFlagTrigerData, int recordNo)
        {
            var deviceUid = UidHelper.BuildDeviceUid(DeviceType.StandardDoor, _controllerData.Id, recordNo);
            var device = _dbContext.Devices.Join(_dbContext.DeviceConfigs, dev => dev.Id, cfg => cfg.DeviceId, (dev, cfg) => new {dev, cfg })
                .Where(h => h.dev.DeviceUid == deviceUid && h.cfg.SubType == 0 && h.dev.IsDeleted == false)
                .Select(cfg => new { cfg.cfg});

            if (device.Any())
            {
                // If more than one configuration matches, only the first is changed.
                var config = device.FirstOrDefault().cfg;
                // A configuration with no stored JSON is left unchanged, because there is no door
                // data to merge the trigger data into.
                if (config != null && !string.IsNullOrEmpty(config.ConfigData))
                {
                    var data = JsonSerializer.Deserialize<StandardDoorData>(config.ConfigData);
                    data.EventFlagTriggerData = doorEventFlagTrigerData;
                    config.ConfigData = JsonSerializer.Serialize(data);
                    _dbContext.DeviceConfigs.Update(config);
                }
            }
            // Runs whether or not a configuration matched.
            _dbContext.SaveChanges();
        }


        protected override Task StoreRecord(byte[] packet, int recordNo)
        {
            var opIndex = 4;
            // Reads the enabled byte without moving the index, so the flag comes from this packet
            // before the base store runs.
            _deviceEnabled = (TcUtility.GetByte(packet, opIndex) > 0);
            return base.StoreRecord(packet, recordNo);
        }
    }
}
