/*
 * Encodes a V8 lift configuration as a minimal door parameter packet followed by a lift parameter
 * packet. The door packet reuses PackDoorConfigData with only the access times filled in, so every
 * other door field takes its default. PackLiftConfigData turns 1-based floor, relay and input
 * numbers into 0-based bytes, using 255 for "none". A JSON "null" yields a null list rather than
 * falling back to the door encoder.
 */
using TecomProtocol = quadavan.ServiceCore.Shared.TecomProtocol;
using System.Text.Json;
using quadavan.Services.RetrieveConfig;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using DeviceType = quadavan.ServiceCommon.DeviceType;

namespace quadavan.Services.SendConfig;

[Config(DeviceType.TecomV8Lift)]
internal class SendV8LiftConfig : SendV8DoorConfig
{
    public SendV8LiftConfig(ICommsConnection commsConnection) : base(commsConnection)
    {
    }
    
    protected override Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
    {
        var v8LiftData = JsonSerializer.Deserialize<V8LiftData>(configData);
        if (v8LiftData != null)
        {
            var ret = new List<byte[]>();
            
            // v8 lift msg will include door msg
            var v8DoorData = new V8DoorData()
            {
                AccessTime = (byte)v8LiftData.AccessTime,
                ExtendedAccessTime = (byte)v8LiftData.ExtendedAccessTime,
            };
            // The door packet comes first; its Areas and optional timezones are unset, so it
            // carries 13 zero area bytes and the default timezone values.
            ret.Add(PackDoorConfigData(v8DoorData));
            ret.Add(PackLiftConfigData(v8LiftData));
            
            return Task.FromResult<IList<byte[]>>(ret);
        }

        return Task.FromResult<IList<byte[]>>(null);
    }
    
    protected byte[] PackLiftConfigData(V8LiftData v8LiftData)
    {
        var buf = new List<byte>();
        
        var doorNo = UidHelper.GetDeviceNumber(_msg.DeviceUid);
        buf.Add((byte)doorNo);   // DoorNo
        // Missing group, key, bank and car values are sent as 0.
        buf.Add(v8LiftData.OverrideGroup ?? 0);   // OverrideGroup
        buf.Add(v8LiftData.SecurityGroup ?? 0);   // SecurityGroup
        buf.Add(v8LiftData.SecurityKey ?? 0);   // SecurityKey
        buf.Add(v8LiftData.LiftFlags);   // LiftFlags
        // Null or 0 means "not set" and becomes 255; otherwise 1-based numbers shift down:
        // StartFloor 1 gives 0 and 10 gives 9.
        buf.Add((byte)  (v8LiftData.StartFloor == null || v8LiftData.StartFloor == 0 ? 255 : v8LiftData.StartFloor - 1 ));   // StartFloor
        buf.Add((byte)(v8LiftData.LastFloor == null || v8LiftData.LastFloor == 0 ? 255 : v8LiftData.LastFloor - 1 ));   // LastFloor
        buf.Add((byte)(v8LiftData.StartingRelay == null || v8LiftData.StartingRelay == 0 ? 255 : v8LiftData.StartingRelay - 1 ));   // StartingRelay
        buf.Add((byte)(v8LiftData.StartingInput == null || v8LiftData.StartingInput == 0 ? 255 : v8LiftData.StartingInput - 1 ));   // StartingInput
        buf.Add(v8LiftData.LiftBank ?? 0);   // LiftBank
        buf.Add(v8LiftData.LiftCar ?? 0);   // LiftCar
        
        // With no LandingFloors, 8 zero bytes fill the slot; otherwise each given byte is copied,
        // so TotalFloors moves with its length.
        if (v8LiftData.LandingFloors == null)
        {
            for (int i = 0; i < 8; i++)
            {
                buf.Add(0);
            }
        }
        else
        {
            foreach (var area in v8LiftData.LandingFloors)
            {
                buf.Add(area);
            }
        }
        
        buf.Add(v8LiftData.TotalFloors);   // TotalFloors
        
        var msg = new List<byte>() { (byte)Cmd.CI_DG_LIFT_PARAS, (byte)buf.Count };
        msg.AddRange(buf);

        int dgpNo = TcUtility.CalculateDgpNo(UidHelper.GetDeviceNumber(_msg.DeviceUid));
        // Framed the same way as the door packet: command, length, body, then the unit shell
        // header for this device's dgp number.
        TecomProtocol.AddUnitShellHeader(msg, dgpNo);
        
        return msg.ToArray();
    }
}
