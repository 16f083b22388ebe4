/*
 * Decodes standard door records (StandardDevice header, Door subheader) into JSON, reading fields
 * in sequence from index 4. It also sets _deviceEnabled from the first data byte. StoreRecord
 * reads that same byte before handing over to base.StoreRecord, so the flag is already set when
 * the record is stored. Event flag trigger data is merged into the door's stored subtype 0 config
 * instead of being decoded here.
 */
using System.Text.Json;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;
using quadavan.Entities;

namespace quadavan.Services.RetrieveConfig;

[Config(DeviceType.StandardDoorConfig)]
class RetrieveStandardDoorConfig : RetrieveSubHeaderDeviceConfig
{
    public RetrieveStandardDoorConfig(ICommsConnection commsConnection) : base(commsConnection, true)
    {
        _header = Header.StandardDevice;
        _subHeader = SubHeader.Door;
        RetrieveEventFlagTrigger = true;
    }

    /// <summary>
    /// The UID is built from the given device type, this controller's id and the record number.
    /// </summary>
    protected override string GetDeviceUid(DeviceType deviceType, int recordNo)
    {
        return UidHelper.BuildDeviceUid(deviceType, _controllerData.Id, recordNo);
    }

    protected override string DecodePacket(byte[] packet)
    {
        StandardDoorData standardDoorData = new ();
        // Each GetByte or GetUInt16 call advances i by 1 or 2. The field order must match the
        // packet layout exactly, or every later field is misread.
        int i = 4; //start from 5th byte (index 4) as first 4 bytes are header
        _deviceEnabled = TcUtility.GetByte(packet, ref i) > 0;
        standardDoorData.AccessTime = TcUtility.GetUInt16(packet, ref i);
        standardDoorData.PreLockTime = TcUtility.GetUInt16(packet, ref i);
        standardDoorData.PostLockTime = TcUtility.GetUInt16(packet, ref i);
        byte overTZ = TcUtility.GetByte(packet, ref i);
        // 0xFF means no override timezone and is stored as null. Any other byte is kept as the
        // timezone number.
        standardDoorData.OverrideTimezone = overTZ != 0xFF ? overTZ : null;
        standardDoorData.OverrideReportingOptions = TcUtility.GetByte(packet, ref i);
        standardDoorData.ShuntType = TcUtility.GetByte(packet, ref i);
        standardDoorData.ShuntTime = TcUtility.GetUInt16(packet, ref i);
        standardDoorData.WarningTime = TcUtility.GetUInt16(packet, ref i);
        standardDoorData.ShuntEgressOptions = TcUtility.GetByte(packet, ref i);
        standardDoorData.EgressTimezone = TcUtility.GetByte(packet, ref i);
        standardDoorData.DoorType = TcUtility.GetByte(packet, ref i);
        standardDoorData.DoorInput = TcUtility.GetUInt16(packet, ref i);
        standardDoorData.EgressInput = TcUtility.GetUInt16(packet, ref i);
        standardDoorData.DOTLInput = TcUtility.GetUInt16(packet, ref i);
        standardDoorData.LockRelay = TcUtility.GetUInt16(packet, ref i);
        standardDoorData.WarningRelay = TcUtility.GetUInt16(packet, ref i);
        standardDoorData.AlarmGroup = TcUtility.GetByte(packet, ref i);
        // Converts the 0-based wire alarm group to 1-based, so 0 becomes 1.
        standardDoorData.AlarmGroup += 1;
        standardDoorData.ReaderAlarmControl = TcUtility.GetByte(packet, ref i);
        standardDoorData.AlarmControlOptions = TcUtility.GetByte(packet, ref i);
        standardDoorData.MultiBadgeTime = TcUtility.GetUInt16(packet, ref i);
        standardDoorData.ReaderLocation = TcUtility.GetByte(packet, ref i);
        return JsonSerializer.Serialize(standardDoorData);
    }

    /// <summary>
    /// Uses the same lookup as the RAS path, keyed by the door UID. The stored JSON is
    /// deserialized, given the new trigger data and re-serialized. SaveChanges runs whether or not
    /// a row was found.
    /// </summary>
    protected override void UpdateDoorEventFlagTriggerData(DoorEventFlagTriggerData doorEventFlagTrigerData, int recordNo)
    {
        string deviceUid = UidHelper.BuildDeviceUid(DeviceType.StandardDoorConfig, _controllerData.Id, recordNo);
        var query = _dbContext.Devices
            .Join(_dbContext.DeviceConfigs,
                dev => dev.Id,
                cfg => cfg.DeviceId,
                (dev, cfg) => new { dev, cfg })
            .Where(h => h.dev.DeviceUid == deviceUid && h.cfg.SubType == 0 && h.dev.IsDeleted == false)
            .Select(h => new { cfg = h.cfg });

        if (query.Any())
        {
            var config = query.FirstOrDefault()?.cfg;

            if (config != null && !string.IsNullOrEmpty(config.ConfigData))
            {
                StandardDoorData standardDoorData = JsonSerializer.Deserialize<StandardDoorData>(config.ConfigData);
                standardDoorData.EventFlagTriggerData = doorEventFlagTrigerData;
                config.ConfigData = JsonSerializer.Serialize(standardDoorData);
                _dbContext.DeviceConfigs.Update(config);
            }
        }

        _dbContext.SaveChanges();
    }

    /// <summary>
    /// Reads only the enabled byte at index 4 without decoding the rest, so _deviceEnabled is
    /// current before the base class stores the record.
    /// </summary>
    protected override Task StoreRecord(byte[] packet, int recordNo)
    {
        int i = 4; //start from 5th byte (index 4) as first 4 bytes are header
        _deviceEnabled = TcUtility.GetByte(packet, i) > 0;
        return base.StoreRecord(packet, recordNo);
    }
}
