/*
 * Retrieves lift configuration by extending the door handler. Before its own request runs, it runs
 * a separate door handler in lift mode over the same message to collect door timing records. Each
 * lift reply is decoded into V8LiftData, and floor records are created for the floors the reply
 * covers. The oldest collected door record then supplies the access times before the result is
 * serialized. Door records are used up in order, one for each decoded lift reply.
 */
using TecomProtocol = quadavan.ServiceCore.Shared.TecomProtocol;
using quadavan.Entities;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using System.Text.Json;

namespace quadavan.Services.RetrieveConfig
{
    [Config(DeviceType.Lift)]
    class RetrieveV8LiftConfig : RetrieveV8DoorConfig
    {
        private List<V8DoorData> _doorDataFoLifts = new List<V8DoorData>();
        public RetrieveV8LiftConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
            _header = TecomProtocol.Header.V8LiftConfigRequest;
        }

        protected override string DecodePacket(byte[] packet)
        {
            var liftData = new V8LiftData();

            int i = 3;
            liftData.OverrideGroup = TcUtility.GetByte(packet, ref i, 0);
            liftData.SecurityGroup = TcUtility.GetByte(packet, ref i, 0);
            liftData.SecurityKey = TcUtility.GetByte(packet, ref i, 0);
            liftData.LiftFlags = TcUtility.GetByte(packet, ref i, 0);
            // Floors are stored one-based: wire value 0 becomes floor 1, while wire 0xff wraps to
            // 0 and is stored as null, meaning no floor.
            liftData.StartFloor = (byte)(TcUtility.GetByte(packet, ref i, 0) + 1);
            if ((int?)liftData.StartFloor == 0) liftData.StartFloor = null;
            liftData.LastFloor = (byte)(TcUtility.GetByte(packet, ref i, 0) + 1);
            if ((int?)liftData.LastFloor == 0) liftData.LastFloor = null;

            // With flag bit 0x2 clear, the floors form a contiguous range; for example, start 2
            // and last 4 create records for floors 2, 3 and 4. Excluding 0xff keeps the byte loop
            // counter from wrapping and looping forever.
            if ((liftData.LiftFlags & 0x2) == 0 && liftData.StartFloor != 0xff && liftData.LastFloor != 0xff && liftData.StartFloor > 0 && (liftData.LastFloor >= liftData.StartFloor))
            {
                for (byte currFloor = (byte)liftData.StartFloor; currFloor <= liftData.LastFloor; currFloor++)
                {
                    var recordNo = GetCurrentRecord(packet);
                    CheckAndCreateFloorsRecord(currFloor, recordNo);
                }
            }

            // The starting relay and starting input use the same one-based conversion, with 0xff
            // stored as null.
            liftData.StartingRelay = (byte)(TcUtility.GetByte(packet, ref i, 0) + 1);
            if ((int?)liftData.StartingRelay == 0) liftData.StartingRelay = null;
            liftData.StartingInput = (byte)(TcUtility.GetByte(packet, ref i, 0) + 1);
            if ((int?)liftData.StartingInput == 0) liftData.StartingInput = null;
            liftData.LiftBank = TcUtility.GetByte(packet, ref i, 0);
            liftData.LiftCar = TcUtility.GetByte(packet, ref i, 0);

            liftData.LandingFloors = new List<byte>();
            for (int j = 0; j < 8; j++)
            {
                var floor = TcUtility.GetByte(packet, ref i, 0);
                liftData.LandingFloors.Add(floor);

                // With flag bit 0x2 set, the 8 landing bytes form a bitmask of up to 64 floors:
                // bit k of byte j means floor j*8+1+k, so byte 1 holding 0x05 gives floors 9 and
                // 11.
                if ((liftData.LiftFlags & 0x2) != 0)
                {
                    int start = j * 8 + 1;
                    for (int k = 0; k < 8; k++)
                    {
                        if ((floor & (0x01 << k)) > 0)
                        {
                            var recordNo = GetCurrentRecord(packet);
                            CheckAndCreateFloorsRecord(start + k, recordNo);
                        }
                    }
                }
            }

            liftData.TotalFloors = TcUtility.GetByte(packet, ref i, 0);

            // Takes the access times from the oldest collected door record and then removes it, so
            // the next lift reply uses the next record; when no records are left, the access times
            // keep their defaults.
            if (_doorDataFoLifts.Count > 0 && _doorDataFoLifts[0] != null)
            {
                liftData.AccessTime = (ushort)_doorDataFoLifts[0].AccessTime;
                liftData.ExtendedAccessTime = (ushort)_doorDataFoLifts[0].ExtendedAccessTime;
                _doorDataFoLifts.RemoveAt(0);
            }

            return JsonSerializer.Serialize(liftData);
        }

        public override async Task<ErrorCode> ExecuteCommandAsync()
        {
            // This separate door handler, with ForLift set, collects door records instead of
            // returning JSON; ForLift must be set before it executes.
            RetrieveV8DoorConfig doorConfigHandler = new RetrieveV8DoorConfig(_commsConnection);
            await doorConfigHandler.SetParameterAsync(_msg);
            doorConfigHandler.ForLift = true;
            await doorConfigHandler.ExecuteCommandAsync();
            _doorDataFoLifts = doorConfigHandler.DoorDataFoLifts;

            // This handler's own request then runs, using the lift header and the lift
            // DecodePacket override.
            return await base.ExecuteCommandAsync();
        }
    }
}
