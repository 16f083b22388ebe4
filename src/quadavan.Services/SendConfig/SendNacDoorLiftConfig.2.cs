/*
 * Sends a NAC door-lift's configuration to the panel and manages the reader sub-devices under it.
 * ExecuteCommandAsync either sends the door-lift's own settings and then its readers, or sends a
 * delete. Grouped door JSON becomes one framed packet per section that is present. Each packet
 * starts with the sub-header held in the shared _subHeader field, which is set just before that
 * section is packed, followed by the door address from AddDoorAddress. Readers go through the
 * handler for the reader type: first a ChangeRoute to the whole reader group, then either a repeat
 * send of each stored reader or, for deletes, removal of the stored rows.
 */
using TecomProtocol = quadavan.ServiceCore.Shared.TecomProtocol;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using quadavan.Entities.Enums;
using quadavan.Services.RetrieveConfig;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.ServiceCore.Messages;
using static quadavan.ServiceCore.Shared.TecomProtocol;

namespace quadavan.Services.SendConfig;

[Config(DeviceType.NacDoorLift)]
class SendNacDoorLiftConfig : SendSubHeaderDeviceConfig
{
    public SendNacDoorLiftConfig(ICommsConnection commsConnection) : base(commsConnection) { }
    
   
    
    /// <summary>
    /// SendConfig sends the door-lift itself and then its readers, but the readers only if
    /// CheckErrorCodeAndContinue accepts the first result. Any other command sends a delete for the
    /// same uid. The delete's result is not kept, so that branch returns NoError.
    /// </summary>
    public override async Task<ErrorCode> ExecuteCommandAsync()
    {
        ErrorCode erc = ErrorCode.NoError;
        if (_msg.ConfigCommand == ConfigCommand.SendConfig)
        {
            erc = await SendDeviceConfigAsync(_msg.DeviceUid);
            if (ErrorCodeHelper.CheckErrorCodeAndContinue(erc)) erc = await SendSubDevices(DeviceType.NacDoorLiftReader);
        }
        else await SendDeleteConfig(_msg.DeviceUid);
        return erc;
    }

    /// <summary>
    /// Sends every stored reader of this door-lift in two steps through the reader handler. Returns
    /// ResourceLoadingFail when the factory has no handler for deviceType, or the ChangeRoute
    /// result when that result is not NoError.
    /// </summary>
    protected async Task<ErrorCode> SendSubDevices(DeviceType deviceType)
    {
        ErrorCode erc = ErrorCode.ResourceLoadingFail;

        // The door-lift number from this device's uid selects which reader group is addressed and
        // queried.
        int doorLiftNo = UidHelper.GetDeviceNumber(_msg.DeviceUid);
        ISendConfigCommand? concreteHandler = SendConfigFactory.Instance.GetSendConfigHandler(deviceType, _commsConnection);
        if (concreteHandler != null)
        {
            //set all device into changeRoute        
            string allUid = UidHelper.BuildDeviceUid(deviceType, _controllerId, doorLiftNo, 0);
            // A sub-number of 0 in allUid addresses the whole reader group under this controller
            // and door-lift. The handler is given each message through SetParameterAsync before
            // the call that acts on it.
            SendConfigMsg changeRouteMsg = new SendConfigMsg()
            {
                ConfigCommand = ConfigCommand.ChangeRoute,
                DeviceUid = allUid
            };
            await concreteHandler.SetParameterAsync(changeRouteMsg);
            erc = await concreteHandler.ExecuteCommandAsync();
            if (erc == ErrorCode.NoError)
            {
                //send repeat                               
                var uids = _dbContext.Devices.Where(dev => dev.ParentId == _controllerId && dev.Type == (int)deviceType && dev.DeviceUid.StartsWith(string.Format("{0}.{1}.{2}.", (int)deviceType, _controllerId, doorLiftNo)) && !dev.IsDeleted)
                    .OrderBy(dev => dev.Address).Select(dev => dev.DeviceUid);
                //set back it                
                SendConfigMsg changeRouteBackMsg = new SendConfigMsg()
                {
                    ConfigCommand = ConfigCommand.SendConfig,
                    DeviceUid = allUid
                };
                // The reader query is only built above and runs at ToList. It keeps non-deleted
                // readers of this controller whose uid starts with type.controller.doorLift.
                // including the trailing dot, ordered by Address. For type T, controller 3 and
                // door-lift 2, the prefix T.3.2. matches T.3.2.5 but not T.3.21.5. The handler is
                // switched back to SendConfig on allUid before the repeat send.
                await concreteHandler.SetParameterAsync(changeRouteBackMsg);
                erc = await concreteHandler.SendRepeatConfig(uids.ToList());
            }
        }
        return erc;
    }
    
    /// <summary>
    /// Removes the stored readers first and then sends the group ChangeRoute, returning that send's
    /// result. The rows are already gone if the send fails.
    /// </summary>
    protected async Task<ErrorCode> DeleteSubDevices(DeviceType deviceType)
    {
        await ClearSubDevices(deviceType);
        return await SendDeleteSubDevices(deviceType);
    }

    private async Task ClearSubDevices(DeviceType deviceType)
    {
        int deviceNumber = UidHelper.GetDeviceNumber(_msg.DeviceUid);
        string uid = $"{(int)deviceType}.{_controllerId}.{deviceNumber}.";
        string uidPattern = uid + "%";
        // Hard-deletes rows from UmsDevice instead of setting IsDeleted. The interpolated values
        // become SQL parameters. The dot before % keeps door-lift 2 from matching door-lift 21:
        // for type T and controller 3 the pattern is T.3.2.%.
        await _dbContext.Database.ExecuteSqlInterpolatedAsync($"delete from UmsDevice where parentId = {_controllerId} and type = {(int)deviceType} and deviceUid like {uidPattern}");
    }

    /// <summary>
    /// Same group ChangeRoute as the first step of SendSubDevices, without the repeat send. Returns
    /// ResourceLoadingFail when no handler exists.
    /// </summary>
    private async Task<ErrorCode> SendDeleteSubDevices(DeviceType deviceType)
    {
        ErrorCode erc = ErrorCode.ResourceLoadingFail;
        int doorLiftNo = UidHelper.GetDeviceNumber(_msg.DeviceUid);
        ISendConfigCommand? concreteHandler = SendConfigFactory.Instance.GetSendConfigHandler(deviceType, _commsConnection);
        if (concreteHandler != null)
        {
            //set all device into changeRoute
            string allUid = UidHelper.BuildDeviceUid(deviceType, _controllerId, doorLiftNo, 0);
            SendConfigMsg changeRouteMsg = new SendConfigMsg()
            {
                ConfigCommand = ConfigCommand.ChangeRoute,
                DeviceUid = allUid
            };
            await concreteHandler.SetParameterAsync(changeRouteMsg);
            erc = await concreteHandler.ExecuteCommandAsync();
        }
        return erc;
    }
    
    /// <summary>
    /// Writes a one-byte door address. Nac1500 and NacDoorLift panels get the raw device number
    /// from the uid, and other panels get the door index worked out from the device number and its
    /// DGP number. The byte casts keep only the low 8 bits.
    /// </summary>
    protected void AddDoorAddress(List<byte> payload)
    {
        int deviceNumber = UidHelper.GetDeviceNumber(_msg.DeviceUid);
        int dgpNumber = GetDgpNumberForNac(deviceNumber);
        int doorIndex = TcUtility.GetDoorIndexForNac(deviceNumber, dgpNumber);

        if (_nodeType == PanelModel.Nac1500 || _nodeType == PanelModel.NacDoorLift)
            payload.Add((byte)UidHelper.GetDeviceNumber(_msg.DeviceUid));
        else
            payload.Add((byte)doorIndex);
    }

    /// <summary>
    /// Returns one packet per section in the order PackDoorOptions builds them. The event-flag
    /// trigger packet goes last when this uid's type is NacDoorLift. A JSON literal null falls back
    /// to the base encoder, and malformed JSON makes JsonSerializer throw.
    /// </summary>
    protected override async Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
    {
        NacDoorGroupedData? nacDoorGroupedData = JsonSerializer.Deserialize<NacDoorGroupedData>(configData);
        if (nacDoorGroupedData != null)
        {
            IList<byte[]> result = PackDoorOptions(nacDoorGroupedData);
            if (UidHelper.GetDeviceType(_msg.DeviceUid) == DeviceType.NacDoorLift)
                //---- lift trigger data
                result.Add(PackDoorEventFlagTriggerData(nacDoorGroupedData.EventFlagTriggerData));

            return result;
        }
        else return await base.EncodeConfigDataAsync(configData);
    }

    /// <summary>
    /// Each section sets _subHeader right before its Pack call, because every Pack method writes
    /// _subHeader as its first byte. Null sections add no packet, so an empty group gives an empty
    /// list. The override and low-security timezones share PackTzData and differ only in
    /// sub-header.
    /// </summary>
    private IList<byte[]> PackDoorOptions(NacDoorGroupedData nacDoorGroupedData)
    {
        IList<byte[]> payload = new List<byte[]>();
        NacDoorAccessOptionsData? accessOptionsData = nacDoorGroupedData.AccessOptionsData;
        if (accessOptionsData != null)
        {
            _subHeader = TecomProtocol.SubHeader.NacDoorAccessOptions;
            payload.Add(PackAccessOptionsData(accessOptionsData));
        }

        NacDoorShuntPassbackEgressData? shuntPassbackEgressData = nacDoorGroupedData.ShuntPassbackEgressData;
        if (shuntPassbackEgressData != null)
        {
            _subHeader = TecomProtocol.SubHeader.NacDoorShuntPassbackEgress;
            payload.Add(PackShuntPassbackEgressData(shuntPassbackEgressData));
        }

        NacDoorHardwareOptionsData? hardwareOptionsData = nacDoorGroupedData.HardwareOptionsData;
        if (hardwareOptionsData != null)
        {
            _subHeader = TecomProtocol.SubHeader.NacDoorHardwareOptions;
            payload.Add(PackHardwareOptionsData(hardwareOptionsData));
        }

        NacDoorAlarmControlData? alarmControlData = nacDoorGroupedData.AlarmControlData;
        if (alarmControlData != null)
        {
            _subHeader = TecomProtocol.SubHeader.NacDoorAlarmControl;
            payload.Add(PackAlarmControlData(alarmControlData));
        }

        IList<TimezoneSegment>? overrideTzSegments = nacDoorGroupedData.OverrideTzSegments;
        if (overrideTzSegments != null)
        {
            _subHeader = TecomProtocol.SubHeader.NacDoorOverride;
            payload.Add(PackTzData(overrideTzSegments));
        }

        overrideTzSegments = nacDoorGroupedData.LowSecurityTzSegments;
        if (overrideTzSegments != null)
        {
            _subHeader = TecomProtocol.SubHeader.NacDoorLowSecurity;
            payload.Add(PackTzData(overrideTzSegments));
        }

        return payload;
    }

    /// <summary>
    /// After the sub-header and door address comes a qualifier byte: 0x00 for a NacDoorLift uid,
    /// 0x01 otherwise. AccessOptions is split across the packet: the low 16 bits go through
    /// AddProtocolNum, bits 16 to 23 follow PostLockTime, and bits 24 to 31 come last after the
    /// name. For 0x0A0B0C0D this puts 0x0C0D early, 0x0B in the middle and 0x0A at the end.
    /// </summary>
    protected byte[] PackAccessOptionsData(NacDoorAccessOptionsData accessOptionsPacket)
    {
        List<byte> payload = new List<byte>();
        payload.Add((byte) _subHeader);
        AddDoorAddress(payload);

        int qualifier = UidHelper.GetDeviceType(_msg.DeviceUid) == DeviceType.NacDoorLift ? 0x00 : 0x01;
        payload.Add((byte) qualifier);

        TcUtility.AddUInt16(payload, accessOptionsPacket.AccessTime);
        TcUtility.AddUInt16(payload, accessOptionsPacket.ExtendedAccessTime);
        TcUtility.AddProtocolNum(payload, (ulong)accessOptionsPacket.AccessOptions, 2);
        TcUtility.AddUInt16(payload, accessOptionsPacket.DualCustodyTime);
        TcUtility.AddUInt16(payload, accessOptionsPacket.CardPinTime);
        TcUtility.AddUInt16(payload, accessOptionsPacket.RollerDoorUpTime);
        TcUtility.AddUInt16(payload, accessOptionsPacket.RollerDoorDownTime);
        TcUtility.AddUInt16(payload, accessOptionsPacket.PreLockTime);
        TcUtility.AddUInt16(payload, accessOptionsPacket.PostLockTime);

        payload.Add((byte) (accessOptionsPacket.AccessOptions >> 16));
        // A missing override or low-security timezone is sent as 0xFFFF.
        TcUtility.AddUInt16(payload, accessOptionsPacket.OverrideTimezone ?? 0xFFFF);

        payload.Add(accessOptionsPacket.RandomPercentage);

        TcUtility.AddUInt16(payload, accessOptionsPacket.RandomLockoutTime);
        TcUtility.AddUInt16(payload, accessOptionsPacket.LowSecurityTimezone ?? 0xFFFF);
        TcUtility.AddString(payload, GetDeviceName(), 30);

        payload.Add((byte) (accessOptionsPacket.AccessOptions >> 24));

        return DoNacDoorLiftPacket(payload, TecomProtocol.Header.NAC).ToArray();
    }

    /// <summary>
    /// Missing NAC in and out regions are sent as 0xFF, but a missing egress timezone is sent as 0,
    /// so these absent values encode differently.
    /// </summary>
    private byte[] PackShuntPassbackEgressData(NacDoorShuntPassbackEgressData shuntPassbackEgressPacket)
    {
        List<byte> payload = new List<byte>();
        payload.Add((byte) _subHeader);

        AddDoorAddress(payload);

        payload.Add(shuntPassbackEgressPacket.ShuntType);
        TcUtility.AddUInt16(payload, shuntPassbackEgressPacket.ShuntTime);
        TcUtility.AddUInt16(payload, shuntPassbackEgressPacket.ExtendedShuntTime);
        TcUtility.AddUInt16(payload, shuntPassbackEgressPacket.WarningTime);
        payload.Add(shuntPassbackEgressPacket.ShuntOptions);
        payload.Add(shuntPassbackEgressPacket.Antipassback);
        payload.Add(shuntPassbackEgressPacket.NacInRegion ?? 0xFF);
        payload.Add(shuntPassbackEgressPacket.NacOutRegion ?? 0xFF);
        TcUtility.AddUInt16(payload, shuntPassbackEgressPacket.AntipassbackTime);
        TcUtility.AddUInt16(payload, shuntPassbackEgressPacket.EgressTimezone ?? 0);
        payload.Add(shuntPassbackEgressPacket.EgressType);
        payload.Add(shuntPassbackEgressPacket.EgressOptions);
        payload.Add(shuntPassbackEgressPacket.AntipassbackOptions);

        return DoNacDoorLiftPacket(payload, TecomProtocol.Header.NAC).ToArray();
    }

    /// <summary>
    /// Each of the eleven mappings is written as bus address, sub address and a UInt16 device
    /// number, with a null sub address or device number sent as 0. Every mapping object must be
    /// present, since each one is read directly. LocalInterlocks sits between the egress input and
    /// the three external interlock inputs.
    /// </summary>
    private byte[] PackHardwareOptionsData(NacDoorHardwareOptionsData hardwareOptionsPacket)
    {
        List<byte> payload = new List<byte>();
        payload.Add((byte) _subHeader);

        AddDoorAddress(payload);

        payload.Add(hardwareOptionsPacket.LockType);

        NacMappingData nacMappingData = hardwareOptionsPacket.LockRelay1;
        payload.Add(nacMappingData.BusAddress);
        payload.Add(nacMappingData.SubAddress ?? 0);
        TcUtility.AddUInt16(payload, nacMappingData.DeviceNumber ?? 0);

        nacMappingData = hardwareOptionsPacket.LockRelay2;
        payload.Add(nacMappingData.BusAddress);
        payload.Add(nacMappingData.SubAddress ?? 0);
        TcUtility.AddUInt16(payload, nacMappingData.DeviceNumber ?? 0);

        NacMappingData nacMappingData2 = hardwareOptionsPacket.DoorInput1;
        payload.Add(nacMappingData2.BusAddress);
        payload.Add(nacMappingData2.SubAddress ?? 0);
        TcUtility.AddUInt16(payload, nacMappingData2.DeviceNumber ?? 0);

        nacMappingData2 = hardwareOptionsPacket.DoorInput2;
        payload.Add(nacMappingData2.BusAddress);
        payload.Add(nacMappingData2.SubAddress ?? 0);
        TcUtility.AddUInt16(payload, nacMappingData2.DeviceNumber ?? 0);

        nacMappingData = hardwareOptionsPacket.ForceRelay;
        payload.Add(nacMappingData.BusAddress);
        payload.Add(nacMappingData.SubAddress ?? 0);
        TcUtility.AddUInt16(payload, nacMappingData.DeviceNumber ?? 0);

        nacMappingData = hardwareOptionsPacket.WarningRelay;
        payload.Add(nacMappingData.BusAddress);
        payload.Add(nacMappingData.SubAddress ?? 0);
        TcUtility.AddUInt16(payload, nacMappingData.DeviceNumber ?? 0);

        nacMappingData = hardwareOptionsPacket.DOTLRelay;
        payload.Add(nacMappingData.BusAddress);
        payload.Add(nacMappingData.SubAddress ?? 0);
        TcUtility.AddUInt16(payload, nacMappingData.DeviceNumber ?? 0);

        nacMappingData2 = hardwareOptionsPacket.EgressInput;
        payload.Add(nacMappingData2.BusAddress);
        payload.Add(nacMappingData2.SubAddress ?? 0);
        TcUtility.AddUInt16(payload, nacMappingData2.DeviceNumber ?? 0);

        payload.Add(hardwareOptionsPacket.LocalInterlocks);

        nacMappingData2 = hardwareOptionsPacket.ExternalInterlockInput1;
        payload.Add(nacMappingData2.BusAddress);
        payload.Add(nacMappingData2.SubAddress ?? 0);
        TcUtility.AddUInt16(payload, nacMappingData2.DeviceNumber ?? 0);

        nacMappingData2 = hardwareOptionsPacket.ExternalInterlockInput2;
        payload.Add(nacMappingData2.BusAddress);
        payload.Add(nacMappingData2.SubAddress ?? 0);
        TcUtility.AddUInt16(payload, nacMappingData2.DeviceNumber ?? 0);

        nacMappingData2 = hardwareOptionsPacket.ExternalInterlockInput3;
        payload.Add(nacMappingData2.BusAddress);
        payload.Add(nacMappingData2.SubAddress ?? 0);
        TcUtility.AddUInt16(payload, nacMappingData2.DeviceNumber ?? 0);

        return DoNacDoorLiftPacket(payload, TecomProtocol.Header.NAC).ToArray();
    }

    /// <summary>
    /// Each level list is preceded by its count as one byte, so each list must hold 0 to 255
    /// levels. A missing AuthorisedRAS is sent as 0xFF.
    /// </summary>
    private byte[] PackAlarmControlData(NacDoorAlarmControlData alarmControlPacket)
    {
        List<byte> payload = new List<byte>();
        payload.Add((byte) _subHeader);

        AddDoorAddress(payload);
        payload.Add(alarmControlPacket.InReadersAlarmControlMode);
        payload.Add(alarmControlPacket.OutReadersAlarmControlMode);

        TcUtility.AddUInt16(payload, alarmControlPacket.MultiBadgeTime);
        payload.Add(alarmControlPacket.AuthorisedRAS ?? 0xFF);
        payload.Add(alarmControlPacket.AlarmControlOption);

        payload.Add((byte) alarmControlPacket.InAlarmControlLevels.Count);
        foreach (byte level in alarmControlPacket.InAlarmControlLevels)
            payload.Add(level);

        payload.Add((byte) alarmControlPacket.OutAlarmControlLevels.Count);
        foreach (byte level in alarmControlPacket.OutAlarmControlLevels)
            payload.Add(level);

        payload.Add(alarmControlPacket.AlarmControlOption2);

        return DoNacDoorLiftPacket(payload, TecomProtocol.Header.NAC).ToArray();
    }

    /// <summary>
    /// After the sub-header and door address, each segment takes six bytes in this order: start
    /// hour, start minute, end hour, end minute, days, holiday types.
    /// </summary>
    private byte[] PackTzData(IList<TimezoneSegment> tzPacket)
    {
        List<byte> payload = new List<byte>();
        payload.Add((byte) _subHeader);

        AddDoorAddress(payload);

        int index = 0;
        int size = 8;
        int segmentLength = 6;
        foreach (var segment in tzPacket)
        {
            payload.Add(segment.StartHour);
            payload.Add(segment.StartMinute);
            payload.Add(segment.EndHour);
            payload.Add(segment.EndMinute);
            payload.Add(segment.SegmentDays);
            payload.Add(segment.HolidayTypes);

            // List는 8개까지만 생성가능함. index를 안쓰니깐 break 기능 넣음
            if (++index > size)
                break;
        }

        // Example: with 3 segments, 18 bytes are written above and 5 × 6 = 30 zero bytes follow,
        // giving 48 bytes of segment data. An empty list gives 48 zero bytes.
        if (tzPacket.Count < size)
        {
            // 설정된 개수만큼만 UI 표시, 나머지 데이터는 0으로 채움
            for (int i = tzPacket.Count; i < 8; i++)
            {
                for (int j = 0; j < segmentLength; j++)
                {
                    payload.Add(0);
                }
            }
        }

        return DoNacDoorLiftPacket(payload, TecomProtocol.Header.NAC).ToArray();
    }
}
