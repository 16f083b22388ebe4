/*
 * Retrieves RAS device configuration, including its name and event flag trigger data. Name updates
 * are also copied to a standard or lift door with the same record number. DecodePacket turns the
 * config packet into RasData JSON, and UpdateDoorEventFlagTriggerData merges trigger data into the
 * RasData already stored for the device.
 */
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.ServiceCore.Api;

namespace quadavan.Services.RetrieveConfig
{
    [ConfigAttribute((byte)DeviceType.Ras)]
    internal class RetrieveRasConfig : RetrieveCommonConfig
    {
        public RetrieveRasConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
            _header = GalbevexProtocol.Header.RasConfig;
            // Both switches are base-class properties and are turned on for RAS devices.
            RetrieveName = true;
            RetrieveEventFlagTrigger = true;
        }

        protected override async Task UpdateEntityName(byte[] packet, int recordNo)
        {
            //Store in the database for future reference...
            await base.UpdateEntityName(packet, recordNo);

            //We need to query any existing STD and LIFT devices with the same name and provisioned device number...
            //Any update to the name in the ras device config will also update the STD and LIFT config if required...

            var stdDoorUid = UidHelper.BuildDeviceUid(DeviceType.StandardDoor, _controllerData.Id, recordNo);
            // These UIDs share the RAS record number, and the first non-deleted row matching
            // either one takes the RAS name. The base call above has already stored the name on
            // the RAS device itself.
            var stdLiftUid = UidHelper.BuildDeviceUid(DeviceType.LiftDoor, _controllerData.Id, recordNo);

            //Update the STD and LIFT name if required...
            var stdDoor = _dbContext.Devices.FirstOrDefault(item => (item.DeviceUid == stdDoorUid || item.DeviceUid == stdLiftUid) && !item.IsDeleted);
            if (stdDoor != null)
            {
                // The name is read with length at packet[2] and text from offset 3. The cache is
                // cleared only when the door is actually renamed.
                var name = TcUtility.GetName(packet, 3, packet[2]);
                if (IsNameDifferent(stdDoor.Name, name))
                {
                    stdDoor.Name = name;
                    _dbContext.Devices.Update(stdDoor);
                    _dbContext.SaveChanges();

                    //Refresh cache for this device...
                    await EventServiceClient.ClearDeviceCacheAsync(stdDoor.DeviceUid);
                }
            }
        }

        protected override string DecodePacket(byte[] packet)
        {
            var data = new RasData();
            var index = 3;

            data.AlarmGroup = TcUtility.GetByte(packet, ref index, 0);
            // Both alarm group bytes are stored one higher than received, so a raw 0 is saved as
            // 1.
            data.AlarmGroup++;
            data.MenuAlarmGroup = TcUtility.GetByte(packet, ref index, 0);
            data.MenuAlarmGroup++;
            data.DoorEvent = TcUtility.GetByte(packet, ref index, 0);
            data.RasOutput = TcUtility.GetUInt16(packet, ref index);
            // Flags keep the low 24 bits of a 32-bit read, and index then moves on 3 bytes.
            // Sixteen LED bytes and a 16-bit model follow.
            data.Flags = TcUtility.GetUInt32(packet, index) & 0x00FFFFFF;
            index += 3;

            data.Leds = new List<byte>();
            for (int i = 0; i < 16; i++)
            {
                data.Leds.Add(TcUtility.GetByte(packet, ref index, 0));
            }
            data.Model = TcUtility.GetUInt16(packet, ref index);

            //Return to the caller...
            return JsonSerializer.Serialize(data);
        }

        protected override void UpdateDoorEventFlagTriggerData(DoorEventFlagTriggerData doorEventFlagTrigerData, int recordNo)
        {
            // This UID is built with DeviceType.Ras, so the join below matches only the RAS
            // device's own config rows.
            var stdDoorUid = UidHelper.BuildDeviceUid(DeviceType.Ras, _controllerData.Id, recordNo);

            //Retrieve device configuration...
            var rasConfig = _dbContext
                .Devices
                .Join(
                    _dbContext.DeviceConfigs,
                    dev => dev.Id,
                    cfg => cfg.DeviceId,
                    (dev, cfg) => new { dev, cfg })
                .Where(h => h.dev.DeviceUid == stdDoorUid && h.cfg.SubType == 0 && !h.dev.IsDeleted)
                .Select(h => new { cfg = h.cfg }).Any()
                ? _dbContext
                .Devices
                .Join(
                    _dbContext.DeviceConfigs,
                    dev => dev.Id,
                    cfg => cfg.DeviceId,
                    (dev, cfg) => new { dev, cfg })
                .Where(h => h.dev.DeviceUid == stdDoorUid && h.cfg.SubType == 0 && !h.dev.IsDeleted)
                .Select(h => new { cfg = h.cfg })
                .FirstOrDefault().cfg
                : null;

            // Trigger data is written only into an existing, non-empty SubType 0 config, and all
            // other stored RasData fields keep their values. With no such config the data is
            // dropped, yet SaveChanges still runs.
            if (rasConfig != null && !string.IsNullOrEmpty(rasConfig.ConfigData))
            {
                var current = JsonSerializer.Deserialize<RasData>(rasConfig.ConfigData);
                current!.EventFlagTriggerData = doorEventFlagTrigerData;

                rasConfig.ConfigData = JsonSerializer.Serialize(current);
                _dbContext.DeviceConfigs.Update(rasConfig);
            }
            _dbContext.SaveChanges();
        }
    }
}
