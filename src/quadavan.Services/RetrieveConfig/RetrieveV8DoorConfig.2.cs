/*
 * Retrieves door configuration by sending a door request addressed to the DGP that owns the door,
 * then decoding each reply into a V8DoorData record. Normally each record is returned as JSON.
 * When ForLift is set, decoded records are appended to DoorDataFoLifts and null is returned, so a
 * lift retrieval can gather door timings first. The constructor switches on name and
 * event-flag-trigger retrieval, and event-flag-trigger results are merged into the stored JSON
 * config of the matching door device.
 */
using TecomProtocol = quadavan.ServiceCore.Shared.TecomProtocol;
using quadavan.Entities;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using System.Text.Json;

namespace quadavan.Services.RetrieveConfig
{
    [Config(DeviceType.Door)]
    class RetrieveV8DoorConfig : RetrieveCommonConfig
    {
        /// <summary>
        /// Filled only while ForLift is true; the lift handler reads this list after running a door
        /// handler.
        /// </summary>
        public List<V8DoorData> DoorDataFoLifts = new List<V8DoorData>();
        public bool ForLift { get; set; }
        public RetrieveV8DoorConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
            _header = TecomProtocol.Header.V8DoorConfigRequest;
            RetrieveName = true;
            RetrieveEventFlagTrigger = true;
        }

        protected override void AddUnitShellHeader(List<byte> packet)
        {
            // Replaces the base header entirely: the door's device number is mapped to its DGP
            // number, and that number addresses the unit shell.
            int dgpNo = TcUtility.CalculateDgpNo(UidHelper.GetDeviceNumber(_msg.StartUid));
            TecomProtocol.AddUnitShellHeader(packet, dgpNo);
        }

        protected override string DecodePacket(byte[] packet)
        {
            var doorData = new V8DoorData();
            // Door fields start at offset 3 and are read in strict sequence through i.
            int i = 3;
            // The wire alarm group is zero-based, so adding 1 turns wire value 0 into group 1.
            doorData.AlarmGroup = (byte)(TcUtility.GetByte(packet, ref i, 0) + 1);
            doorData.AccessTime = TcUtility.GetByte(packet, ref i, 0);
            doorData.ShuntTime = TcUtility.GetByte(packet, ref i, 0);
            byte b = TcUtility.GetByte(packet, ref i, 0);
            // A wire value of 0xff means no timezone and is stored as null; the low-security
            // timezone and the in and out regions follow the same rule.
            doorData.OverrideTimezone = (b != 0xff) ? b : null;
            doorData.EgressTimezone = TcUtility.GetByte(packet, ref i, 0);
            b = TcUtility.GetByte(packet, ref i, 0);
            doorData.LowSecurityTimezone = (b != 0xff) ? b : null;

            // DoorOptions is built from three pieces: these 4 bytes give bits 0–31, the next byte
            // gives bits 32–39, and a 16-bit value near the end gives bits 40–55. This overload
            // takes i by value, so i has to be advanced by 4 by hand.
            doorData.DoorOptions = TcUtility.GetUInt32(packet, i); i += 4;
            ulong u = TcUtility.GetByte(packet, ref i, 0);
            doorData.DoorOptions |= u << 32;

            b = TcUtility.GetByte(packet, ref i, 0);
            doorData.InRegion = (b != 0xff) ? b : null;
            doorData.CardFormat = TcUtility.GetByte(packet, ref i, 0);
            b = TcUtility.GetByte(packet, ref i, 0);
            doorData.OutRegion = (b != 0xff) ? b : null;
            doorData.RandomPercentage = TcUtility.GetByte(packet, ref i, 0);

            doorData.Areas = new List<byte>();
            // Exactly 13 area bytes follow, in order.
            for (int n = 0; n < 13; n++) doorData.Areas.Add(TcUtility.GetByte(packet, ref i, 0));

            doorData.DoorInput = TcUtility.GetByte(packet, ref i, 0);
            doorData.DOTLInput = TcUtility.GetByte(packet, ref i, 0);
            doorData.EgressInput = TcUtility.GetByte(packet, ref i, 0);
            doorData.LockRelay = TcUtility.GetByte(packet, ref i, 0);
            doorData.ShuntInputs = TcUtility.GetUInt16(packet, ref i);
            doorData.InterlockInputs = TcUtility.GetUInt16(packet, ref i);
            doorData.ForcedRelay = TcUtility.GetByte(packet, ref i, 0);
            doorData.DOTLRelay = TcUtility.GetByte(packet, ref i, 0);
            doorData.FaultRelay = TcUtility.GetByte(packet, ref i, 0);
            doorData.WarningRelay = TcUtility.GetByte(packet, ref i, 0);
            doorData.WarningTime = TcUtility.GetByte(packet, ref i, 0);
            doorData.ExtendedAccessTime = TcUtility.GetByte(packet, ref i, 0);
            doorData.ExtendedShuntTime = TcUtility.GetByte(packet, ref i, 0);
            doorData.AntiPassbackTime = TcUtility.GetByte(packet, ref i, 0);
            doorData.AuthorisedRAS = TcUtility.GetByte(packet, ref i, 0);
            // This 16-bit value fills bits 40–55 of DoorOptions; for example, 0x0001 sets bit 40.
            ulong u2 = TcUtility.GetUInt16(packet, ref i);
            doorData.DoorOptions |= u2 << 40;

            // In lift mode the record is queued for the lift handler instead of being serialized,
            // so the caller gets null.
            if (ForLift)
            {
                DoorDataFoLifts.Add(doorData);
                return null;
            }
            return JsonSerializer.Serialize(doorData);
        }

        protected override void UpdateDoorEventFlagTriggerData(DoorEventFlagTriggerData doorEventFlagTrigerData, int recordNo)
        {
            // The door's device UID is built from this controller and the record number, and the
            // trigger data is merged into that door's stored config.
            var deviceUid = UidHelper.BuildDeviceUid(DeviceType.Door, _controllerData.Id, recordNo);

            var configs = (from dev in this._dbContext.Devices
                           join cfg in this._dbContext.DeviceConfigs on dev.Id equals cfg.DeviceId
                           where dev.DeviceUid == deviceUid && !dev.IsDeleted
                           select new
                           {
                               cfg = cfg
                           });

            // If no non-deleted door device with a config exists, nothing is updated, but
            // SaveChanges below still runs.
            if (configs.Any())
            {
                var config = configs.FirstOrDefault().cfg;

                if (config != null && !string.IsNullOrEmpty(config.ConfigData))
                {
                    var currentDoorConfig = JsonSerializer.Deserialize<V8DoorData>(config.ConfigData);
                    // Only EventFlagTriggerData is replaced; every other stored door setting is
                    // kept.
                    currentDoorConfig.EventFlagTriggerData = doorEventFlagTrigerData;
                    config.ConfigData = JsonSerializer.Serialize(currentDoorConfig);
                    _dbContext.DeviceConfigs.Update(config);
                }
            }

            _dbContext.SaveChanges();
        }
    }
}
