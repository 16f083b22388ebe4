/*
 * Decodes lift configuration replies into V8LiftData and makes sure a floor record exists for each
 * floor the lift serves. Those floors come from a start/last range or from landing-floor bitmaps,
 * depending on bit 1 of LiftFlags. Before its own retrieval, ExecuteCommandAsync runs a door
 * retriever in ForLift mode on the same message. Each decoded lift record then takes its access
 * times from the next collected door record, in order.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;

namespace quadavan.Services.RetrieveConfig
{
    [Config(DeviceType.Lift)]

    internal class RetrieveV8LiftConfig : RetrieveV8DoorConfig
    {
        /// <summary>
        /// Consumed from the front, one entry per decoded lift packet, so door and lift replies
        /// pair up by position.
        /// </summary>
        private List<V8DoorData> _doorDataFoLifts;

        public RetrieveV8LiftConfig(ICommsConnection commsConnection)
            : base(commsConnection)
        {
            _header = Header.RetrieveV8LiftConfig;
            _doorDataFoLifts = new List<V8DoorData>();
        }

        protected override string DecodePacket(byte[] packet)
        {
            var idx = 3;

            var configData = new V8LiftData();

            configData.OverrideGroup = packet.GetByte(ref idx);
            configData.SecurityGroup = packet.GetByte(ref idx);
            configData.SecurityKey = packet.GetByte(ref idx);
            configData.LiftFlags = packet.GetByte(ref idx);

            // The raw value is zero-based; raw 4 gives floor 5, and raw 255 wraps to 0, which
            // becomes null.
            configData.StartFloor = (byte)(packet.GetByte(ref idx) + 1);
            if (configData.StartFloor == 0) {
                configData.StartFloor = null;
            }

            configData.LastFloor = (byte)(packet.GetByte(ref idx) + 1);
            if (configData.LastFloor == 0)
            {
                configData.LastFloor = null;
            }

            // Bit 1 clear selects range mode; set selects the bitmap handling in the landing-floor
            // loop below.
            if ((configData.LiftFlags & 2) == 0)
            {
                // The range is used only when both ends are set, neither is 255, the start is at
                // least 1 and the last floor is not below the start; raw start 0 and raw last 3
                // give floors 1 to 4, so four floor checks.
                if ((int?)configData.StartFloor != 0xFF && (int?)configData.LastFloor != 0xFF && (int?)configData.StartFloor > 0 && (int?)configData.LastFloor >= (int?)configData.StartFloor)
                {
                    for (var i = configData.StartFloor ?? 0; i <= configData.LastFloor; i++)
                    {
                        var recordNo = GetCurrentRecord(packet);

                        CheckAndCreateFloorsRecord(i, recordNo);
                    }
                }
            }

            configData.StartingRelay = (byte)(packet.GetByte(ref idx) + 1);

            if (configData.StartingRelay == 0)
            {
                configData.StartingRelay = null;
            }

            configData.StartingInput = (byte)(packet.GetByte(ref idx) + 1);

            if (configData.StartingInput == 0)
            {
                configData.StartingInput = null;
            }

            configData.LiftBank = packet.GetByte(ref idx);
            configData.LiftCar = packet.GetByte(ref idx);

            configData.LandingFloors = new List<byte>();
            for (var i = 0; i < 8; i++)
            {
                var rawFlags = packet.GetByte(ref idx);

                configData.LandingFloors.Add(rawFlags);

                // In bitmap mode, byte i covers floors i*8+1 to i*8+8, with bit j marking floor
                // base+j; byte 1 holding 0x05 marks floors 9 and 11.
                if ((configData.LiftFlags & 2) != 0)
                {
                    var baseFloor = (i * 8) + 1;

                    for (var j = 0; j < 8; j++)
                    {
                        if ((rawFlags & (1 << j)) > 0)
                        {
                            var recordNo = GetCurrentRecord(packet);

                            CheckAndCreateFloorsRecord(baseFloor + j, recordNo);
                        }
                    }
                }
            }

            configData.TotalFloors = packet.GetByte(ref idx);

            // Without a collected door record, AccessTime and ExtendedAccessTime keep their
            // defaults.
            if (_doorDataFoLifts.Count > 0 && _doorDataFoLifts[0] != null)
            {
                configData.AccessTime = (ushort)_doorDataFoLifts[0].AccessTime;
                configData.ExtendedAccessTime = (ushort)_doorDataFoLifts[0].ExtendedAccessTime;
                _doorDataFoLifts.RemoveAt(0);
            }
            return JsonSerializer.Serialize(configData);
        }

        public override async Task<ErrorCode> ExecuteCommandAsync()
        {
            // The door pass must run before the lift pass so that door timings are ready when lift
            // packets are decoded.
            var doorHandler = new RetrieveV8DoorConfig(_commsConnection);

            await doorHandler.SetParameterAsync(_msg);

            doorHandler.ForLift = true;

            await doorHandler.ExecuteCommandAsync();

            // This replaces the empty list created in the constructor with the door handler's
            // collected records.
            _doorDataFoLifts = doorHandler.DoorDataFoLifts;
            return await base.ExecuteCommandAsync();
        }
    }
}
