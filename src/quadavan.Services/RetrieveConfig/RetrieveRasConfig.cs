/*
 * Decodes RAS configuration records from controller packets into JSON, and keeps related database
 * rows in step with them. When a record's name is retrieved, it also renames a non-deleted
 * standard door or lift device that has the same controller and record number, then saves and
 * clears that device's cache in the event service. Event flag trigger data that arrives later is
 * merged into the stored RAS config JSON rather than decoded from the packet.
 */
using System.Text.Json;
using System.Collections.Generic;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;
using quadavan.Entities;
using quadavan.ServiceCore.Api;

namespace quadavan.Services.RetrieveConfig;

[Config(DeviceType.RasConfig)]
class RetrieveRasConfig : RetrieveCommonConfig
{
    public RetrieveRasConfig(ICommsConnection commsConnection) : base(commsConnection)
    {
        _header = Header.RasConfig;
        RetrieveName = true;
        RetrieveEventFlagTrigger = true;
    }

    /// <summary>
    /// The base name update runs first. The name is then read from the packet, with its length at
    /// index 2 and its text from index 3, and copied to the linked door or lift device when it
    /// differs.
    /// </summary>
    protected override async Task UpdateEntityName(byte[] packet, int recordNo)
    {
        await base.UpdateEntityName(packet, recordNo);

        string stdDoorUid = UidHelper.BuildDeviceUid(DeviceType.StandardDoorConfig, _controllerData.Id, recordNo);
        string stdLiftUid = UidHelper.BuildDeviceUid(DeviceType.StandardLiftConfig, _controllerData.Id, recordNo);

        // The door and lift UIDs share the RAS record number. If both devices exist, only the
        // first row returned is renamed.
        var entity = _dbContext.Devices.FirstOrDefault(item => (item.DeviceUid == stdDoorUid || item.DeviceUid == stdLiftUid) && item.IsDeleted == false);
        if (entity != null)
        {
            string name = TcUtility.GetName(packet, 3, packet[2]);
            if (IsNameDifferent(entity.Name, name))
            {
                entity.Name = name;
                _dbContext.Devices.Update(entity);
                //Save changes
                _dbContext.SaveChanges();

                //Clear the device cache
                await EventServiceClient.ClearDeviceCacheAsync(entity.DeviceUid);
            }
        }
    }

    protected override string DecodePacket(byte[] packet)
    {
        RasData rasData = new RasData();
        // The fields are read in wire order, and each read advances i, so changing the order
        // shifts every later field.
        int i = 3; //start from 4th byte (index 3) as first 3 bytes are header
        rasData.AlarmGroup = TcUtility.GetByte(packet, ref i);
        // Alarm groups arrive 0-based and are stored 1-based, so a wire byte of 0 becomes group 1.
        rasData.AlarmGroup += 1;
        rasData.MenuAlarmGroup = TcUtility.GetByte(packet, ref i);
        rasData.MenuAlarmGroup += 1;
        rasData.DoorEvent = TcUtility.GetByte(packet, ref i);
        rasData.RasOutput = TcUtility.GetUInt16(packet, ref i);
        // Four bytes are read from i without advancing it, and only the low 24 bits of the value
        // are kept. For example, 0x12345678 becomes 0x00345678. The next line then moves i past
        // only three bytes.
        rasData.Flags = TcUtility.GetUInt32(packet, i) & 0x00ffffff; // first byte is ignored
        i += 3;
        rasData.Leds = new List<byte>();
        for (int j = 0; j < 16; j++)
        {
            rasData.Leds.Add(TcUtility.GetByte(packet, ref i));
        }
        rasData.Model = TcUtility.GetUInt16(packet, ref i);
        return JsonSerializer.Serialize(rasData);
    }

    /// <summary>
    /// Finds the subtype 0 config row of the non-deleted RAS device, deserializes its JSON,
    /// replaces EventFlagTriggerData and writes it back. SaveChanges runs even when no row matches
    /// or the stored JSON is empty.
    /// </summary>
    protected override void UpdateDoorEventFlagTriggerData(DoorEventFlagTriggerData doorEventFlagTrigerData, int recordNo)
    {
        string deviceUid = UidHelper.BuildDeviceUid(DeviceType.RasConfig, _controllerData.Id, recordNo);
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
                RasData rasData = JsonSerializer.Deserialize<RasData>(config.ConfigData);
                rasData.EventFlagTriggerData = doorEventFlagTrigerData;
                config.ConfigData = JsonSerializer.Serialize(rasData);
                _dbContext.DeviceConfigs.Update(config);
            }
        }

        _dbContext.SaveChanges();
    }
}
