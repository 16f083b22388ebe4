/*
 * Decodes a door configuration reply into V8DoorData, treating 255 as "not set" for the optional
 * timezone and region bytes. It assembles a 56-bit door options value from three separate places
 * in the packet. When ForLift is set, each decoded record is collected in DoorDataFoLifts instead
 * of being returned, which is how the lift retriever obtains door timings. A separate method
 * writes event flag trigger data into the stored config of a door chosen by record number.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using quadavan.Entities;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;

namespace quadavan.Services.RetrieveConfig
{
    [Config(DeviceType.Door)]

    internal class RetrieveV8DoorConfig : RetrieveCommonConfig
    {
        /// <summary>
        /// When true, DecodePacket appends to DoorDataFoLifts and returns null instead of JSON.
        /// </summary>
        public bool ForLift { get; set; }
        /// <summary>
        /// Holds decoded door records in the order their packets were decoded.
        /// </summary>
        public List<V8DoorData> DoorDataFoLifts;

        public RetrieveV8DoorConfig(ICommsConnection commsConnection)
            : base(commsConnection)
        {
            _header = Header.RetrieveV8DoorConfig;
            RetrieveName = true;
            RetrieveEventFlagTrigger = true;
            DoorDataFoLifts = new List<V8DoorData>();
        }

        protected override void AddUnitShellHeader(List<byte> packet)
        {
            // The device number from the UID goes through CalculateDgpNo, and the header is
            // written here directly rather than through the base implementation.
            var deviceNumber = TcUtility.CalculateDgpNo(UidHelper.GetDeviceNumber(_msg.StartUid));

            TecomProtocol.AddUnitShellHeader(packet, deviceNumber);
        }

        protected override string DecodePacket(byte[] packet)
        {
            // Door fields start at offset 3.
            var idx = 3;
            var configData = new V8DoorData();

            // The wire value is zero-based and is shifted to one-based; a raw 255 wraps to 0
            // through the byte cast.
            configData.AlarmGroup = (byte)(packet.GetByte(ref idx) + 1);
            configData.AccessTime = packet.GetByte(ref idx);
            configData.ShuntTime = packet.GetByte(ref idx);

            var temp_p1 = packet.GetByte(ref idx);
            configData.OverrideTimezone = temp_p1 != 255 ? temp_p1 : null;

            configData.EgressTimezone = packet.GetByte(ref idx);

            var temp_p2 = packet.GetByte(ref idx);
            configData.LowSecurityTimezone = temp_p2 != 255 ? temp_p2 : null;

            // This overload takes idx by value, so it cannot move the index; the manual += 4 below
            // is what keeps the later fields aligned.
            configData.DoorOptions = packet.GetUInt32(idx);

            idx += 4;

            var door_options = packet.GetByte(ref idx);
            // This byte fills bits 32–39 of DoorOptions.
            configData.DoorOptions |= ((ulong)door_options) << 32;

            var inRegion = packet.GetByte(ref idx);
            configData.InRegion = inRegion != 255 ? inRegion : null;

            configData.CardFormat = packet.GetByte(ref idx);

            var outRegion = packet.GetByte(ref idx);
            configData.OutRegion = outRegion != 255 ? outRegion : null;

            configData.RandomPercentage = packet.GetByte(ref idx);

            configData.Areas = new List<byte>();
            // The packet always carries 13 area bytes here.
            for (var i = 0; i < 13; i++)
            {
                configData.Areas.Add(packet.GetByte(ref idx));
            }

            configData.DoorInput = packet.GetByte(ref idx);
            configData.DOTLInput = packet.GetByte(ref idx);
            configData.EgressInput = packet.GetByte(ref idx);
            configData.LockRelay = packet.GetByte(ref idx);
            configData.ShuntInputs = packet.GetUInt16(ref idx);
            configData.InterlockInputs = packet.GetUInt16(ref idx);
            configData.ForcedRelay = packet.GetByte(ref idx);
            configData.DOTLRelay = packet.GetByte(ref idx);
            configData.FaultRelay = packet.GetByte(ref idx);
            configData.WarningRelay = packet.GetByte(ref idx);
            configData.WarningTime = packet.GetByte(ref idx);
            configData.ExtendedAccessTime = packet.GetByte(ref idx);
            configData.ExtendedShuntTime = packet.GetByte(ref idx);
            configData.AntiPassbackTime = packet.GetByte(ref idx);
            configData.AuthorisedRAS = packet.GetByte(ref idx);

            var door_options_upper_bytes = packet.GetUInt16(ref idx);
            // These 16 bits fill bits 40–55. For example, low part 0x00000001, middle byte 0x02
            // and upper 0x0003 give 0x0003_02_00000001.
            configData.DoorOptions |= ((ulong)door_options_upper_bytes) << 40;

            if (ForLift)
            {
                DoorDataFoLifts.Add(configData);
                return null;
            }

            return JsonSerializer.Serialize(configData);
        }

        /// <summary>
        /// Builds the door UID from the controller id and record number, then replaces only
        /// EventFlagTriggerData in that door's stored JSON and leaves the other fields as stored.
        /// </summary>
        protected override void UpdateDoorEventFlagTriggerData(
    DoorEventFlagTriggerData doorEventFlagTrigerData,
    int recordNo)
        {
            var deviceUid = UidHelper.BuildDeviceUid(
                DeviceType.Door,
                _controllerData.Id,
                recordNo);

            var config = (
                from dev in _dbContext.Devices
                join cfg in _dbContext.DeviceConfigs
                    on dev.Id equals cfg.DeviceId
                where dev.DeviceUid == deviceUid
                    && dev.IsDeleted == false
                select new
                {
                    cfg
                })
                .FirstOrDefault();

            if (config?.cfg != null && !string.IsNullOrEmpty(config.cfg.ConfigData))
            {
                var configData = JsonSerializer.Deserialize<V8DoorData>(config.cfg.ConfigData);

                configData.EventFlagTriggerData = doorEventFlagTrigerData;

                config.cfg.ConfigData = JsonSerializer.Serialize(configData);
                _dbContext.DeviceConfigs.Update(config.cfg);
            }

            // Changes are saved even when no matching config was found.
            _dbContext.SaveChanges();
        }
    }
}
