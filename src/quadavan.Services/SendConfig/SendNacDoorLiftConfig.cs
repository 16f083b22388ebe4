/*
 * Sends the configuration of a NAC door or lift to the panel and, on a send, replaces its readers.
 * EncodeConfigDataAsync deserializes the grouped JSON, and PackDoorOptions turns each section that
 * is present into its own packet. Each Pack method writes the shared _subHeader first, then the
 * door byte from AddDoorAddress, then the section's fields, and wraps the bytes with
 * DoNacDoorLiftPacket under Header.MultiSubCmd. Because _subHeader is a field that the Pack
 * methods read, it has to be set just before each call. Readers go through the reader handler from
 * SendConfigFactory: one delete for the door's readers, then a repeat send of the stored readers.
 */
using System.Text.Json;
using quadavan.Entities;
using quadavan.Services.RetrieveConfig;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using Microsoft.EntityFrameworkCore;
using static quadavan.ServiceCore.Shared.TecomProtocol;

namespace quadavan.Services.SendConfig;

/// <summary>
/// Registered for DeviceType.NacDoorLift. The door-lift number used throughout this class is the
/// device number taken from _msg.DeviceUid.
/// </summary>
[Config(DeviceType.NacDoorLift)]
internal class SendNacDoorLiftConfig : SendSubHeaderDeviceConfig
{
    public SendNacDoorLiftConfig(ICommsConnection commsConnection) : base(commsConnection)
    {
    }

    /// <summary>
    /// Readers are resent only if the door's own packets went through. On delete, the result of
    /// SendDeleteConfig is returned.
    /// </summary>
    public override async Task<ErrorCode> ExecuteCommandAsync()
    {
        ErrorCode erc = ErrorCode.Success;
        if (_msg.ConfigCommand == ConfigCommand.SendConfig)
        {
            erc = await SendDeviceConfigAsync(_msg.DeviceUid);
            if (ErrorCodeHelper.CheckErrorCodeAndContinue(erc))
            {
                erc = await SendSubDevices(DeviceType.NacDoorLiftReader);
            }
        }
        else
        {
            erc = await SendDeleteConfig(_msg.DeviceUid);
        }

        return erc;
    }

    /// <summary>
    /// Replaces this door's readers on the panel. It first runs a DeleteConfig with a reader UID
    /// for this door-lift whose device number is 0 (allUid). Only if that returns Success does it
    /// send the stored readers in one repeat run. It returns ParameterInvalid when the factory has
    /// no handler for the type.
    /// </summary>
    protected async Task<ErrorCode> SendSubDevices(DeviceType deviceType)
    {
        ErrorCode retValue = ErrorCode.ParameterInvalid;
        int doorLiftNo = UidHelper.GetDeviceNumber(_msg.DeviceUid);

        var handler = SendConfigFactory.Instance.GetSendConfigHandler(deviceType, _commsConnection);
        if (handler != null)
        {
            string allUid = UidHelper.BuildDeviceUid(deviceType, _controllerId, doorLiftNo, 0);
            var tempMsg = new SendConfigMsg
            {
                ConfigCommand = ConfigCommand.DeleteConfig,
                DeviceUid = allUid,
            };
            // The handler gets its message through SetParameterAsync before it runs. It is given a
            // new SendConfig message before SendRepeatConfig.
            await handler.SetParameterAsync(tempMsg);
            retValue = await handler.ExecuteCommandAsync();

            if (retValue == ErrorCode.Success)
            {
                // Selects this controller's stored readers that are not marked deleted and whose
                // UID begins with type.controller.doorLiftNo. The trailing dot keeps door 2 from
                // matching door 20: a prefix ending in ".5.2." does not match ".5.20.1". The
                // readers are ordered by Address so that the repeat send goes in address order.
                var query = _dbContext.Devices
                    .Where(dev => dev.ParentId == _controllerId &&
                    dev.Type == deviceType &&
                    dev.DeviceUid.StartsWith($"{(int)deviceType}.{_controllerId}.{doorLiftNo}.") &&
                    !dev.IsDeleted)
                    .OrderBy(dev => dev.Address)
                    .Select(dev => dev.DeviceUid);

                await handler.SetParameterAsync(new SendConfigMsg
                {
                    ConfigCommand = ConfigCommand.SendConfig,
                    DeviceUid = allUid,
                });
                // The query runs here, when ToList is called.
                retValue = await handler.SendRepeatConfig(query.ToList());
            }
        }

        return retValue;
    }

    /// <summary>
    /// Clears the database rows first and then sends the delete to the panel. The panel's result is
    /// returned, and the rows are already gone even when the send fails.
    /// </summary>
    protected async Task<ErrorCode> DeleteSubDevices(DeviceType deviceType)
    {
        await ClearSubDevices(deviceType);
        return await SendDeleteSubDevices(deviceType);        
    }

    private async Task ClearSubDevices(DeviceType deviceType)
    {
        int doorLiftNo = UidHelper.GetDeviceNumber(_msg.DeviceUid);
        string like = $"{(int)deviceType}.{_controllerId}.{doorLiftNo}.";
        // Removes the rows with raw SQL rather than setting IsDeleted. ExecuteSqlInterpolatedAsync
        // turns each interpolated value into a parameter, and the % appended to the prefix lets
        // LIKE match any reader number after it.
        await _dbContext.Database.ExecuteSqlInterpolatedAsync($"delete from UmsDevice where parentId = {_controllerId} and type = {(int)deviceType} and deviceUid like {like + "%"}");
    }

    /// <summary>
    /// Does the same delete step as SendSubDevices but without the resend. It returns
    /// ParameterInvalid when no handler exists.
    /// </summary>
    private async Task<ErrorCode> SendDeleteSubDevices(DeviceType deviceType)
    {
        ErrorCode retValue = ErrorCode.ParameterInvalid;
        int doorLiftNo = UidHelper.GetDeviceNumber(_msg.DeviceUid);

        var handler = SendConfigFactory.Instance.GetSendConfigHandler(deviceType, _commsConnection);
        if (handler != null)
        {
            string allUid = UidHelper.BuildDeviceUid(deviceType, _controllerId, doorLiftNo, 0);
            var tempMsg = new SendConfigMsg
            {
                ConfigCommand = ConfigCommand.DeleteConfig,
                DeviceUid = allUid,
            };
            await handler.SetParameterAsync(tempMsg);
            retValue = await handler.ExecuteCommandAsync();
        }

        return retValue;
    }

    /// <summary>
    /// Writes one door byte. On TC16NAC3DGP and TC16NAC6DGP panels this is the door-lift number
    /// from the UID itself. On other models it is the door index that TcUtility derives from that
    /// number and its DGP number. The byte cast keeps only the low 8 bits.
    /// </summary>
    protected void AddDoorAddress(List<byte> payload)
    {
        int doorLiftNo = UidHelper.GetDeviceNumber(_msg.DeviceUid);
        int dgpNumber = GetDgpNumberForNac(doorLiftNo);
        int doorIndex = TcUtility.GetDoorIndexForNac(doorLiftNo, dgpNumber);
        if (_nodeType == PanelModel.TC16NAC3DGP || _nodeType == PanelModel.TC16NAC6DGP)
        {
            payload.Add((byte)UidHelper.GetDeviceNumber(_msg.DeviceUid));
        }
        else
        {
            payload.Add((byte)doorIndex);
        }
    }

    /// <summary>
    /// Falls back to the base encoder when the JSON deserializes to null. Otherwise the section
    /// packets come first, and the event flag trigger packet is added last, but only when the UID's
    /// device type is NacDoorLift.
    /// </summary>
    protected override async Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
    {
        var multiPacket = JsonSerializer.Deserialize<NacDoorGroupedData>(configData);
        if (multiPacket != null)
        {
            IList<byte[]> packets = PackDoorOptions(multiPacket);
            if (UidHelper.GetDeviceType(_msg.DeviceUid) == DeviceType.NacDoorLift)
            {
                packets.Add(PackDoorEventFlagTriggerData(multiPacket.EventFlagTriggerData));
            }
            return packets;
        }

        return await base.EncodeConfigDataAsync(configData);
    }

    /// <summary>
    /// Sections are packed in a fixed order: access options, shunt/passback/egress, hardware, alarm
    /// control, override timezone, then low-security timezone. A null section produces no packet,
    /// so the list holds zero to six packets.
    /// </summary>
    private IList<byte[]> PackDoorOptions(NacDoorGroupedData nacDoorGroupedData)
    {
        var packets = new List<byte[]>();

        var accessOptionsData = nacDoorGroupedData.AccessOptionsData;
        if (accessOptionsData != null)
        {
            // Set before packing because the Pack method writes _subHeader as its first byte.
            // Without this step the packet would carry the previous section's sub-header.
            _subHeader = SubHeader.AccessOptions;
            packets.Add(PackAccessOptionsData(accessOptionsData));
        }

        var shuntPassbackEgressData = nacDoorGroupedData.ShuntPassbackEgressData;
        if (shuntPassbackEgressData != null)
        {
            _subHeader = SubHeader.ShuntPassbackEgress;
            packets.Add(PackShuntPassbackEgressData(shuntPassbackEgressData));
        }

        var hardwareOptionsData = nacDoorGroupedData.HardwareOptionsData;
        if (hardwareOptionsData != null)
        {
            _subHeader = SubHeader.HardwareOptions;
            packets.Add(PackHardwareOptionsData(hardwareOptionsData));
        }

        var alarmControlData = nacDoorGroupedData.AlarmControlData;
        if (alarmControlData != null)
        {
            _subHeader = SubHeader.AlarmControl;
            packets.Add(PackAlarmControlData(alarmControlData));
        }

        var overrideTimezonedData = nacDoorGroupedData.OverrideTzSegments;
        if (overrideTimezonedData != null)
        {
            // Both timezone sections use PackTzData, so the sub-header set here is what tells them
            // apart.
            _subHeader = SubHeader.OverrideTz;
            packets.Add(PackTzData(overrideTimezonedData));
        }

        var lowSecurityData = nacDoorGroupedData.LowSecurityTzSegments;
        if (lowSecurityData != null)
        {
            _subHeader = SubHeader.LowSecurityTz;
            packets.Add(PackTzData(lowSecurityData));
        }

        return packets;
    }

    protected byte[] PackAccessOptionsData(NacDoorAccessOptionsData accessOptionsPacket)
    {
        var payload = new List<byte>();
        payload.Add((byte)_subHeader);
        AddDoorAddress(payload);

        // The mode byte is 0 when the UID's type is NacDoorLift and 1 for any other type.
        int mode = UidHelper.GetDeviceType(_msg.DeviceUid) == DeviceType.NacDoorLift? 0: 1;
        payload.Add((byte)mode);

        payload.AddUInt16(accessOptionsPacket.AccessTime);
        payload.AddUInt16(accessOptionsPacket.ExtendedAccessTime);
        // AccessOptions is spread across the packet. It is written here through AddProtocolNum
        // with width 2, and bits 16–23 and 24–31 are added as single bytes further on. For
        // 0x12345678, those later bytes are 0x34 and 0x12.
        payload.AddProtocolNum(accessOptionsPacket.AccessOptions, 2);
        payload.AddUInt16(accessOptionsPacket.DualCustodyTime);
        payload.AddUInt16(accessOptionsPacket.CardPinTime);
        payload.AddUInt16(accessOptionsPacket.RollerDoorUpTime);
        payload.AddUInt16(accessOptionsPacket.RollerDoorDownTime);
        payload.AddUInt16(accessOptionsPacket.PreLockTime);
        payload.AddUInt16(accessOptionsPacket.PostLockTime);
        payload.Add((byte)(accessOptionsPacket.AccessOptions >> 16));
        // A null timezone is sent as 0xFFFF, and so is a null LowSecurityTimezone below.
        payload.AddUInt16(accessOptionsPacket.OverrideTimezone ?? 0xFFFF);
        payload.Add(accessOptionsPacket.RandomPercentage);
        payload.AddUInt16(accessOptionsPacket.RandomLockoutTime);
        payload.AddUInt16(accessOptionsPacket.LowSecurityTimezone ?? 0xFFFF);
        // The device name is written with AddString at length 30.
        payload.AddString(GetDeviceName(), 30);
        payload.Add((byte)(accessOptionsPacket.AccessOptions >> 24));

        return DoNacDoorLiftPacket(payload, Header.MultiSubCmd).ToArray();
    }

    private byte[] PackShuntPassbackEgressData(NacDoorShuntPassbackEgressData shuntPassbackEgressPacket)
    {
        var payload = new List<byte>();
        payload.Add((byte)_subHeader);
        AddDoorAddress(payload);

        payload.Add(shuntPassbackEgressPacket.ShuntType);
        payload.AddUInt16(shuntPassbackEgressPacket.ShuntTime);
        payload.AddUInt16(shuntPassbackEgressPacket.ExtendedShuntTime);
        payload.AddUInt16(shuntPassbackEgressPacket.WarningTime);
        payload.Add(shuntPassbackEgressPacket.ShuntOptions);
        payload.Add(shuntPassbackEgressPacket.Antipassback);

        // Null regions are sent as 0xFF, while a null EgressTimezone below is sent as 0.
        payload.Add(shuntPassbackEgressPacket.NacInRegion ?? 0xFF);
        payload.Add(shuntPassbackEgressPacket.NacOutRegion ?? 0xFF);
        payload.AddUInt16(shuntPassbackEgressPacket.AntipassbackTime);
        payload.AddUInt16(shuntPassbackEgressPacket.EgressTimezone ?? 0);
        payload.Add(shuntPassbackEgressPacket.EgressType);
        payload.Add(shuntPassbackEgressPacket.EgressOptions);
        payload.Add(shuntPassbackEgressPacket.AntipassbackOptions);

        return DoNacDoorLiftPacket(payload, Header.MultiSubCmd).ToArray();
    }

    private byte[] PackHardwareOptionsData(NacDoorHardwareOptionsData hardwareOptionsPacket)
    {
        var payload = new List<byte>();
        payload.Add((byte)_subHeader);
        AddDoorAddress(payload);

        // After the lock type come eleven I/O mappings in a fixed order. Each is written as bus
        // address, sub-address and a 16-bit device number, with a null sub-address or device
        // number sent as 0. LocalInterlocks sits between the egress input and the three external
        // interlock inputs.
        payload.Add(hardwareOptionsPacket.LockType);
        var mapping = hardwareOptionsPacket.LockRelay1;
        payload.Add(mapping.BusAddress);
        payload.Add(mapping.SubAddress ?? 0);
        payload.AddUInt16(mapping.DeviceNumber ?? 0);
        mapping = hardwareOptionsPacket.LockRelay2;
        payload.Add(mapping.BusAddress);
        payload.Add(mapping.SubAddress ?? 0);
        payload.AddUInt16(mapping.DeviceNumber ?? 0);
        var inputMapping = hardwareOptionsPacket.DoorInput1;
        payload.Add(inputMapping.BusAddress);
        payload.Add(inputMapping.SubAddress ?? 0);
        payload.AddUInt16(inputMapping.DeviceNumber ?? 0);
        inputMapping = hardwareOptionsPacket.DoorInput2;
        payload.Add(inputMapping.BusAddress);
        payload.Add(inputMapping.SubAddress ?? 0);
        payload.AddUInt16(inputMapping.DeviceNumber ?? 0);
        mapping = hardwareOptionsPacket.ForceRelay;
        payload.Add(mapping.BusAddress);
        payload.Add(mapping.SubAddress ?? 0);
        payload.AddUInt16(mapping.DeviceNumber ?? 0);
        mapping = hardwareOptionsPacket.WarningRelay;
        payload.Add(mapping.BusAddress);
        payload.Add(mapping.SubAddress ?? 0);
        payload.AddUInt16(mapping.DeviceNumber ?? 0);
        mapping = hardwareOptionsPacket.DOTLRelay;
        payload.Add(mapping.BusAddress);
        payload.Add(mapping.SubAddress ?? 0);
        payload.AddUInt16(mapping.DeviceNumber ?? 0);
        inputMapping = hardwareOptionsPacket.EgressInput;
        payload.Add(inputMapping.BusAddress);
        payload.Add(inputMapping.SubAddress ?? 0);
        payload.AddUInt16(inputMapping.DeviceNumber ?? 0);
        payload.Add(hardwareOptionsPacket.LocalInterlocks);
        inputMapping = hardwareOptionsPacket.ExternalInterlockInput1;
        payload.Add(inputMapping.BusAddress);
        payload.Add(inputMapping.SubAddress ?? 0);
        payload.AddUInt16(inputMapping.DeviceNumber ?? 0);
        inputMapping = hardwareOptionsPacket.ExternalInterlockInput2;
        payload.Add(inputMapping.BusAddress);
        payload.Add(inputMapping.SubAddress ?? 0);
        payload.AddUInt16(inputMapping.DeviceNumber ?? 0);
        inputMapping = hardwareOptionsPacket.ExternalInterlockInput3;
        payload.Add(inputMapping.BusAddress);
        payload.Add(inputMapping.SubAddress ?? 0);
        payload.AddUInt16(inputMapping.DeviceNumber ?? 0);

        return DoNacDoorLiftPacket(payload, Header.MultiSubCmd).ToArray();
    }

    private byte[] PackAlarmControlData(NacDoorAlarmControlData alarmControlPacket)
    {
        var payload = new List<byte>();
        payload.Add((byte)_subHeader);
        AddDoorAddress(payload);

        payload.Add(alarmControlPacket.InReadersAlarmControlMode);
        payload.Add(alarmControlPacket.OutReadersAlarmControlMode);
        payload.AddUInt16(alarmControlPacket.MultiBadgeTime);
        // A null AuthorisedRAS is sent as 0xFF.
        payload.Add(alarmControlPacket.AuthorisedRAS ?? 0xFF);
        payload.Add(alarmControlPacket.AlarmControlOption);

        // Each level list is written as a one-byte count followed by its entries; for example, 3
        // levels give 03 and then three level bytes. The count cast keeps only the low 8 bits.
        payload.Add((byte)alarmControlPacket.InAlarmControlLevels.Count);
        foreach (var level in alarmControlPacket.InAlarmControlLevels)
        {
            payload.Add(level);
        }

        payload.Add((byte)alarmControlPacket.OutAlarmControlLevels.Count);
        foreach (var level in alarmControlPacket.OutAlarmControlLevels)
        {
            payload.Add(level);
        }

        payload.Add(alarmControlPacket.AlarmControlOption2);

        return DoNacDoorLiftPacket(payload, Header.MultiSubCmd).ToArray();
    }

    /// <summary>
    /// Writes six-byte segments after the sub-header and door byte: start hour and minute, end hour
    /// and minute, days, and holiday types.
    /// </summary>
    private byte[] PackTzData(IList<TimezoneSegment> tzPacket)
    {
        var payload = new List<byte>();
        payload.Add((byte)_subHeader);
        AddDoorAddress(payload);

        int index = 0;
        const int SegmentCount = 8;
        const int PartSize = 6;
        foreach (var tz in tzPacket)
        {
            payload.Add(tz.StartHour);
            payload.Add(tz.StartMinute);
            payload.Add(tz.EndHour);
            payload.Add(tz.EndMinute);
            payload.Add(tz.SegmentDays);
            payload.Add(tz.HolidayTypes);
            index++;
            if (index > SegmentCount)
            {
                break;
            }
        }

        // Fill the rest with zero if necessary
        if (tzPacket.Count < SegmentCount)
        {
            // Pads the payload to eight segments. With 3 segments given, i runs from 3 to 7 and
            // adds 5 × 6 = 30 zero bytes, for 48 segment bytes in all.
            for (int i = tzPacket.Count; i < SegmentCount; i++)
            {
                for (int j = 0; j < PartSize; j++)
                {
                    payload.Add(0);
                }
            }
        }

        return DoNacDoorLiftPacket(payload, Header.MultiSubCmd).ToArray();
    }
}
