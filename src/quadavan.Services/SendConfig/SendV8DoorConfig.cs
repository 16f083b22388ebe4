/*
 * Turns a JSON door configuration into Tecom protocol packets for a V8 door and builds the packet
 * that clears that door's settings. EncodeConfigDataAsync deserializes the JSON and returns two
 * packets in order: the door parameter packet from PackDoorConfigData, then the event flag trigger
 * packet built by the base class. PackDoorConfigData lays out fixed fields, fills defaults for
 * missing optional values, and wraps the body in a unit shell header. The door number for both the
 * body and the header comes from the shared _msg.DeviceUid, so _msg must be set before either
 * packet is built.
 */
using TecomProtocol = quadavan.ServiceCore.Shared.TecomProtocol;
using System.Text.Json;
using quadavan.Services.RetrieveConfig;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using DeviceType = quadavan.ServiceCommon.DeviceType;

namespace quadavan.Services.SendConfig;

[Config(DeviceType.TecomV8Door)]
internal class SendV8DoorConfig : SendDoorEventFlagTriggerConfig
{
    /// <summary>
    /// Only forwards the connection; all state used here (_msg, _config) lives in the base classes.
    /// </summary>
    public SendV8DoorConfig(ICommsConnection commsConnection) : base(commsConnection)
    {
    }
    
    /// <summary>
    /// JSON "null" yields a null object and falls through to the base encoder; malformed JSON makes
    /// the deserializer throw instead.
    /// </summary>
    protected override Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
    {
        var v8DoorData = JsonSerializer.Deserialize<V8DoorData>(configData);
        if (v8DoorData != null)
        {
            var ret = new List<byte[]>();
            ret.Add(PackDoorConfigData(v8DoorData));
            // Added second, so the door parameters always come before the event flag trigger data
            // in the returned list.
            ret.Add(PackDoorEventFlagTriggerData(v8DoorData.EventFlagTriggerData));
            return Task.FromResult<IList<byte[]>>(ret);
        }
        
        return base.EncodeConfigDataAsync(configData);
    }

    protected byte[] PackDoorConfigData(V8DoorData v8DoorData)
    {
        var buf = new List<byte>();
        
        var doorNo = UidHelper.GetDeviceNumber(_msg.DeviceUid);
        buf.Add((byte)doorNo);   // DoorNo
        
        // Converts a 1-based alarm group to the 0-based value on the wire: 3 becomes 2, while 0 or
        // a negative value is sent as 0.
        var alarmGroup = v8DoorData.AlarmGroup > 0 ? v8DoorData.AlarmGroup - 1 : 0;
        buf.Add((byte)alarmGroup);   // AlarmGroup
        buf.Add(v8DoorData.AccessTime);   // AccessTime
        buf.Add(v8DoorData.ShuntTime);   // ShuntTime

        // Missing timezones default to 255, except EgressTimezone, which defaults to 0.
        buf.Add(v8DoorData.OverrideTimezone ?? 255);   // OverrideTimezone
        buf.Add(v8DoorData.EgressTimezone ?? 0);   // EgressTimezone
        buf.Add(v8DoorData.LowSecurityTimezone ?? 255);   // LowSecurityTimezone
        // Writes the first part of DoorOptions; bytes 5 and 6 of the same value are appended near
        // the end of the body.
        TcUtility.AddProtocolNum(buf, v8DoorData.DoorOptions, 5);   // DoorOptions
        
        buf.Add(v8DoorData.InRegion ?? 255);   // InRegion
        buf.Add(v8DoorData.CardFormat);   // CardFormat
        buf.Add(v8DoorData.OutRegion ?? 255);   // OutRegion
        buf.Add(v8DoorData.RandomPercentage);   // RandomPercentage

        // With no Areas, 13 zero bytes hold the slot; otherwise every byte in Areas is copied as
        // given, so the body length, and every later field's offset, follows its count.
        if (v8DoorData.Areas == null)
        {
            for (int i = 0; i < 13; i++)
            {
                buf.Add(0);
            }
        }
        else
        {
            foreach (var area in v8DoorData.Areas)
            {
                buf.Add(area);
            }
        }
        
        buf.Add(v8DoorData.DoorInput);   // DoorInput
        buf.Add(v8DoorData.DOTLInput);   // DOTLInput
        buf.Add(v8DoorData.EgressInput);   // EgressInput
        buf.Add(v8DoorData.LockRelay);   // LockRelay
        // Each 16-bit input mask takes two bytes, written by AddUInt16.
        TcUtility.AddUInt16(buf, v8DoorData.ShuntInputs);   // ShuntInputs
        TcUtility.AddUInt16(buf, v8DoorData.InterlockInputs);   // InterlockInputs
        buf.Add(v8DoorData.ForcedRelay);   // ForcedRelay
        buf.Add(v8DoorData.DOTLRelay);   // DOTLRelay
        buf.Add(v8DoorData.FaultRelay);   // FaultRelay
        buf.Add(v8DoorData.WarningRelay);   // WarningRelay
        buf.Add(v8DoorData.WarningTime);   // WarningTime
        buf.Add(v8DoorData.ExtendedAccessTime);   // ExtendedAccessTime
        buf.Add(v8DoorData.ExtendedShuntTime);   // ExtendedShuntTime
        buf.Add(v8DoorData.AntiPassbackTime);   // AntiPassbackTime
        buf.Add(v8DoorData.AuthorisedRAS ?? 255);   // AuthorisedRAS
        
        // Appends bytes 5 and 6 of DoorOptions (shifts of 40 and 48 bits) after AuthorisedRAS.
        for (int i = 5; i < 7; i++)
        {
            buf.Add((byte)(v8DoorData.DoorOptions >> (i * 8)));   // DoorOptions
        }
        
        // The length byte is taken after the body is complete; a body over 255 bytes would not fit
        // in it.
        var msg = new List<byte>() { (byte)Cmd.CI_DG_PARAMETERS, (byte)buf.Count };
        msg.AddRange(buf);
        
        int dgpNo = TcUtility.CalculateDgpNo(UidHelper.GetDeviceNumber(_msg.DeviceUid));
        // The unit shell header goes on last, around the command, length and body, and addresses
        // the dgp number derived from the door number.
        TecomProtocol.AddUnitShellHeader(msg, dgpNo);
        
        return msg.ToArray();
    }

    /// <summary>
    /// A CI_DG_PARAMETERS command with length 0 and no body tells the unit to drop this door's
    /// parameters.
    /// </summary>
    protected override async Task<ErrorCode> SendDeleteConfig(string deviceUid)
    {
        var buf = new List<byte>() { (byte)Cmd.CI_DG_PARAMETERS, (byte)0 };
        int dgpNo = TcUtility.CalculateDgpNo(UidHelper.GetDeviceNumber(_msg.DeviceUid));
        TecomProtocol.AddUnitShellHeader(buf, dgpNo);

        var retList = new List<byte[]>();
        retList.Add(buf.ToArray());
        
        ErrorCode retCode = ErrorCode.SUCCESS;
        // Packets go out in list order, and the first result other than SUCCESS stops the loop and
        // is returned.
        foreach (var msg in retList)
        {
            retCode = await _config.SendTecomPackage(msg);
            if (retCode != ErrorCode.SUCCESS)
            {
                break;
            }
        }

        return retCode;
    }
}
