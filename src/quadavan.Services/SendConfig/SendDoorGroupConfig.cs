/*
 * Sends a door group's configuration, read from the database, to the controller, using one of two
 * encodings chosen by node type. An Add reads the group's name and config JSON and packs each
 * assigned door with its timezone. NAC models get one generic config record. Other models get a
 * door group packet followed by a range-expansion packet for doors numbered above 64. On an
 * accepted result, the group name is sent next. Any other command deletes the group, and on
 * non-NAC models also deletes the floor group with the same controller and number.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using quadavan.ServiceCore.Shared;
using quadavan.Services.Common;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.SendConfig
{
    [Config(DeviceType.DoorGroup)]
    class SendDoorGroupConfig : SendNacBaseConfig
    {
        public SendDoorGroupConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
        }

        public override async Task<ErrorCode> ExecuteCommandAsync()
        {
            // Every command other than Add is handled as a delete. Delete results are not checked,
            // so that path always returns NoError.
            if (_msg.ConfigCommand == ServiceCore.Messages.ConfigCommand.Add)
                return await QueryAndSendDoorGroup();
            else
            {
                await SendDeleteConfig(_msg.DeviceUid);
                if (!TcUtility.IsNACModel(_nodeType))
                {
                    // for Spectra, delete confirmsd with the first door also
                    await SendDeleteConfig(UidHelper.BuildDeviceUid(DeviceType.FloorGroup, UidHelper.GetControllerId(_msg.DeviceUid), UidHelper.GetDeviceNumber(_msg.DeviceUid)));
                }
            }

            return ErrorCode.NoError;
        }

        protected override async Task<ErrorCode> SendDeleteConfig(string deviceUid)
        {
            ErrorCode ec;
            // NAC models delete by sub-header and device number, while other models hand the uid
            // to the base delete.
            if (TcUtility.IsNACModel(_nodeType))
                ec = await SendNacDeleteCommand(GalbevexProtocol.SubHeader.NACDoorGroups, UidHelper.GetDeviceNumber(deviceUid));
            else
                ec = await base.SendDeleteConfig(deviceUid);
            return ec;
        }

        async Task<ErrorCode> QueryAndSendDoorGroup()
        {
            var ec = ErrorCode.NoError;
            // Only a non-deleted device with a matching uid is used, and the first joined config
            // row is taken. If there is no row or the config data is empty, nothing is sent and
            // NoError is returned.
            var doorGroup = await (from dev in _dbContext.Devices
                                   join cfg in _dbContext.DeviceConfigs on dev.Id equals cfg.DeviceId
                                   where dev.DeviceUid == _msg.DeviceUid && !dev.IsDeleted
                                   select new { Name = dev.Name, SubType = cfg.SubType, ConfigData = cfg.ConfigData }).FirstOrDefaultAsync();
            if (doorGroup != null && !string.IsNullOrEmpty(doorGroup.ConfigData))
            {
                var doorGroupData = JsonSerializer.Deserialize<DoorGroupData>(doorGroup.ConfigData);
                if (doorGroupData != null)
                {
                    List<byte> body = [];
                    List<byte> excessList = [];
                    var deviceNr = UidHelper.GetDeviceNumber(_msg.DeviceUid);
                    // On NAC models the body starts with the sub-header and a little-endian 16-bit
                    // device number, so 300 (0x12C) gives 0x2C then 0x01. Other models use a
                    // single byte, which also starts the expansion list.
                    if (TcUtility.IsNACModel(_nodeType))
                    {
                        body.Add((byte)GalbevexProtocol.SubHeader.NACDoorGroups);
                        body.Add((byte)deviceNr);
                        body.Add((byte)(deviceNr >> 8));
                    }
                    else
                    {
                        body.Add((byte)deviceNr);
                        excessList.Add((byte)deviceNr);
                    }

                    foreach (var door in doorGroupData.AssignedDoors)
                    {
                        // Doors numbered 64 or less go into the main body. That is 3 bytes per
                        // door on NAC models, because of the extra timezone high byte, and 2 bytes
                        // per door elsewhere. Higher numbers go to the expansion list.
                        if (door.ItemNo <= 64)
                        {
                            body.Add((byte)door.ItemNo);
                            body.Add((byte)door.Timezone);
                            if (TcUtility.IsNACModel(_nodeType))
                            {
                                body.Add((byte)(door.Timezone >> 8));
                            }
                        }
                        else
                        {
                            excessList.Add((byte)door.ItemNo);
                            excessList.Add((byte)(door.Timezone));
                        }
                    }

                    if (TcUtility.IsNACModel(_nodeType))
                    {
                        ec = await SendPayload(GalbevexProtocol.Header.NACConfigGeneric, body);
                    }
                    else
                    {
                        // The expansion packet is sent only if the main packet succeeded. It is
                        // sent even when no door is above 64, and then it carries just the group
                        // number.
                        ec = await SendPayload(GalbevexProtocol.Header.DoorGroup, body);

                        // send groups with index greater than 64
                        if (ec == ErrorCode.NoError)
                        {
                            ec = await SendPayload(GalbevexProtocol.Header.DoorRangeExpansion, excessList);
                        }
                    }

                    // The name is sent when CheckErrorCodeAndContinue accepts ec. The name send's
                    // own result does not change the returned code.
                    if (ErrorCodeHelper.CheckErrorCodeAndContinue(ec))
                    {
                        await SendEntityNameAsync(_msg.DeviceUid, doorGroup.Name);
                    }
                }
            }

            return ec;
        }

        /// <summary>
        /// Door group records use a NAC record size of 2.
        /// </summary>
        protected override int GetNacRecordSize()
        {
            return 2;
        }
    }
}
