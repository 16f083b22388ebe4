/*
 * Turns a JSON configuration string into byte frames for two device types. The door encoder
 * produces a door frame from PackDoorConfigData and an event flag trigger frame from the inherited
 * PackDoorEventFlagTriggerData. The lift encoder reuses the door packer and then adds a lift
 * frame. Both packers read the device number from _msg.DeviceUid, so _msg must be set before
 * encoding starts. Deleting a door sends one frame built from a fixed byte table.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.ServiceCore.Shared;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.SendConfig;

[Config(DeviceType.PD171B)]
class SendV8DoorConfig : SendDoorEventFlagTriggerConfig
{
    public SendV8DoorConfig(ICommsConnection commsConnection) : base(commsConnection)
    {
    }

    protected override Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
    {
        // If the JSON holds the literal null, the result is null and encoding falls through to the
        // base class instead of producing the two door frames.
        var v8DoorData = JsonSerializer.Deserialize<V8DoorData>(configData);
        if (v8DoorData != null)
        {
            var lstConfigData = new List<byte[]>();
            // Frame order matters to the caller: the door frame comes first and the event flag
            // trigger frame second.
            lstConfigData.Add(PackDoorConfigData(v8DoorData));
            lstConfigData.Add(PackDoorEventFlagTriggerData(v8DoorData.EventFlagTriggerData));
            return Task.FromResult<IList<byte[]>>(lstConfigData);
        }
        return base.EncodeConfigDataAsync(configData);
    }

    /// <summary>
    /// Builds the payload byte by byte, puts a command byte and a length byte in front of it, and
    /// then lets TecomProtocol add the unit shell header addressed to the device's DGP number.
    /// </summary>
    protected byte[] PackDoorConfigData(V8DoorData v8DoorData)
    {
        var lstData = new List<byte>();

        var areaSysNr = UidHelper.GetDeviceNumber(_msg.DeviceUid);
        lstData.Add((byte)areaSysNr);

        // The alarm group is stored one lower than given, so 1 is written as 0 and 4 as 3; 0 or
        // less is written as 0.
        var alarmGroup = v8DoorData.AlarmGroup > 0 ? v8DoorData.AlarmGroup - 1 : 0;
        lstData.Add((byte)alarmGroup);
        lstData.Add(v8DoorData.AccessTime);
        lstData.Add(v8DoorData.ShuntTime);
        // A missing override timezone is written as 0xFF, while a missing egress timezone at the
        // next step is written as 0, so the two defaults differ.
        lstData.Add(v8DoorData.OverrideTimezone ?? 0xFF);
        lstData.Add(v8DoorData.EgressTimezone ?? 0);
        lstData.Add(v8DoorData.LowSecurityTimezone ?? 0xFF);

        // Update door options
        TcUtility.AddProtocolNum(lstData, v8DoorData.DoorOptions, 5);

        lstData.Add(v8DoorData.InRegion ?? 0xFF);
        lstData.Add(v8DoorData.CardFormat);
        lstData.Add(v8DoorData.OutRegion ?? 0xFF);
        lstData.Add(v8DoorData.RandomPercentage);

        // With no Areas, 13 zero bytes are written; a supplied array is copied whatever its
        // length, and that shifts every later field and changes the length byte.
        if (v8DoorData.Areas == null)
        {
            for (int i = 0; i < 13; i++)
            {
                lstData.Add(0);
            }
        }
        else
        {
            foreach (var area in v8DoorData.Areas)
            {
                lstData.Add(area);
            }
        }

        lstData.Add(v8DoorData.DoorInput);
        lstData.Add(v8DoorData.DOTLInput);
        lstData.Add(v8DoorData.EgressInput);
        lstData.Add(v8DoorData.LockRelay);
        TcUtility.AddUInt16(lstData, v8DoorData.ShuntInputs);
        TcUtility.AddUInt16(lstData, v8DoorData.InterlockInputs);
        lstData.Add(v8DoorData.ForcedRelay);
        lstData.Add(v8DoorData.DOTLRelay);
        lstData.Add(v8DoorData.FaultRelay);
        lstData.Add(v8DoorData.WarningRelay);
        lstData.Add(v8DoorData.WarningTime);
        lstData.Add(v8DoorData.ExtendedAccessTime);
        lstData.Add(v8DoorData.ExtendedShuntTime);
        lstData.Add(v8DoorData.AntiPassbackTime);
        lstData.Add(v8DoorData.AuthorisedRAS ?? 0xFF);

        // 16 bit door options update bytes
        for (var i = 5; i < 7; i++)
        {
            lstData.Add((byte)(v8DoorData.DoorOptions >> (i * 8)));
        }

        var lstConfigData = new List<byte>
        {
            0x28,
            (byte)lstData.Count
        };
        lstConfigData.AddRange(lstData);
        var receiverSystemNumber = TcUtility.CalculateDgpNo(UidHelper.GetDeviceNumber(_msg.DeviceUid));
        // The header is added after the command and length bytes are in place, so the length byte
        // does not include it.
        TecomProtocol.AddUnitShellHeader(lstConfigData, receiverSystemNumber);
        return lstConfigData.ToArray();
    }

    protected override async Task<ErrorCode> SendDeleteConfig(string deviceUid)
    {
        var lstConfigData = new List<byte[]>();

        var areaSysNr = UidHelper.GetDeviceNumber(deviceUid);
        // The device number goes first, then a fixed table; no command byte or length byte is
        // added, unlike the packed door frame.
        var lstData = new List<byte>
            {
                (byte)areaSysNr,
                TecomProtocol.PANEL_TYPE_32_NTP64,
                0x01, 
                0x01,
                0x00, 
                0x00, 
                0x00, 
                0x05, 
                0x05, 
                0x00, 
                0x00,
                0x00, 
                0x00, 
                0x00, 
                0x00, 
                0x00, 
                0x00, 
                0x00, 
                0x00, 
                0x00, 
                0x01, 
                0x00, 
                0x02, 
                0x00, 
                0x04, 
                0x00, 
                0x08, 
                0x00, 
                0x00, 
                0x0f, 
                0x00, 
                0x10,
                0x00, 
                0x00, 
                0x00, 
                0x00, 
                0x00, 
                0x20, 
                0x00, 
                0x00, 
                0x00, 
                0x64, 
                0x00,
                0x00, 
                0x00, 
                0x00, 
                0x00, 
                0x03, 
                0x6a, 
                0x03, 
                0x00, 
                0x00, 
                0xa4 
            };

         var dgpNo = TcUtility.CalculateDgpNo(areaSysNr);
         TecomProtocol.AddUnitShellHeader(lstData, dgpNo);
         lstConfigData.Add(lstData.ToArray());

        // Frames are sent in list order, and sending stops at the first one that does not return
        // NoError.
        foreach (var configData in lstConfigData)
        {
            // Each frame is sent as built; the first failure is returned.
            var error = await SendPacketToController(configData.ToList());
            if (error != ErrorCode.NoError)
            {
                return error;
            }
        }
        return ErrorCode.NoError;
    }
}

[Config(DeviceType.PD173B)]
class SendV8LiftConfig : SendV8DoorConfig
{
    public SendV8LiftConfig(ICommsConnection commsConnection) : base(commsConnection)
    {
    }

    protected override Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
    {
        // A literal null in the JSON yields an empty frame list here, rather than falling back to
        // the door encoding.
        var v8LiftData = JsonSerializer.Deserialize<V8LiftData>(configData);
        if (v8LiftData != null)
        {
            var lstConfigData = new List<byte[]>();

            // Only the two access times are copied. Every other door field keeps its default, so
            // nullable timezones and regions are written as their fallback bytes, and Areas
            // becomes 13 zero bytes.
            var v8DoorData = new V8DoorData()
            {
                AccessTime = (byte)v8LiftData.AccessTime,
                ExtendedAccessTime = (byte)v8LiftData.ExtendedAccessTime
            };
            lstConfigData.Add(PackDoorConfigData(v8DoorData));
            lstConfigData.Add(PackLiftConfigData(v8LiftData));
            return Task.FromResult<IList<byte[]>>(lstConfigData);
        }
        return Task.FromResult<IList<byte[]>>(new List<byte[]>());
    }

    protected byte[] PackLiftConfigData(V8LiftData v8LiftData)
    {
        var lstData = new List<byte>();

        var areaSysNr = UidHelper.GetDeviceNumber(_msg.DeviceUid);
        lstData.Add((byte)areaSysNr);

        lstData.Add(v8LiftData.OverrideGroup ?? 0);
        lstData.Add(v8LiftData.SecurityGroup ?? 0);
        lstData.Add(v8LiftData.SecurityKey ?? 0);
        lstData.Add(v8LiftData.LiftFlags);
        // Floor, relay and input numbers are written one lower than given, so StartFloor 3 becomes
        // 2; null or 0 becomes 0xFF.
        lstData.Add((byte)((v8LiftData.StartFloor != null && v8LiftData.StartFloor != 0) ? v8LiftData.StartFloor - 1 : 0xFF));
        lstData.Add((byte)((v8LiftData.LastFloor != null && v8LiftData.LastFloor != 0) ? v8LiftData.LastFloor - 1 : 0xFF));
        lstData.Add((byte)((v8LiftData.StartingRelay != null && v8LiftData.StartingRelay != 0) ? v8LiftData.StartingRelay - 1 : 0xFF));
        lstData.Add((byte)((v8LiftData.StartingInput != null && v8LiftData.StartingInput != 0) ? v8LiftData.StartingInput - 1 : 0xFF));
        lstData.Add(v8LiftData.LiftBank ?? 0);
        lstData.Add(v8LiftData.LiftCar ?? 0);

        // With no LandingFloors, 8 zero bytes are written; a supplied array is copied at its own
        // length, which moves TotalFloors and changes the length byte.
        if (v8LiftData.LandingFloors == null)
        {
            for (int i = 0; i < 8; i++)
            {
                lstData.Add(0);
            }
        }
        else
        {
            foreach (var landingFloor in v8LiftData.LandingFloors)
            {
                lstData.Add(landingFloor);
            }
        }

        lstData.Add(v8LiftData.TotalFloors);

        var lstConfigData = new List<byte>
        {
            0x29,
            (byte)lstData.Count
        };
        lstConfigData.AddRange(lstData);
        var receiverSystemNumber = TcUtility.CalculateDgpNo(UidHelper.GetDeviceNumber(_msg.DeviceUid));
        TecomProtocol.AddUnitShellHeader(lstConfigData, receiverSystemNumber);

        return lstConfigData.ToArray();
    }
}
