/*
 * Sends or deletes a door group for both NAC and non-NAC panels. A save reads the group's JSON
 * config from the database and encodes its assigned doors in one of two wire formats. NAC panels
 * get a single NACDoorGroup payload. Other panels get a DoorGroup payload followed by a
 * FloorDoorList payload, and on success the group's name is sent. A delete removes the door group
 * record and, for non-NAC panels, the floor group with the same controller and number.
 */
using TecomProtocol = quadavan.ServiceCore.Shared.TecomProtocol;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using quadavan.Entities;
using quadavan.ServiceCommon;
using quadavan.ServiceCommon.Shared;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.SendConfig
{
    using quadavan.Services.RetrieveConfig;
    using quadavan.ServiceCore.Messages;

    [Config(DeviceType.DoorGroup)]
    class SendDoorGroupConfig: SendNacBaseConfig
    {
        public SendDoorGroupConfig(ICommsConnection commsConnection)
           : base(commsConnection)
        {
        }

        /// <summary>
        /// Every command other than SaveConfig is treated as a delete.
        /// </summary>
        public override async Task<ErrorCode> ExecuteCommandAsync()
        {
            if (_msg.ConfigCommand == ConfigCommand.SaveConfig)
            {
                return await QueryAndSendDoorGroup();
            }

            // When delete door group
            // Remove group from floor and door record
            await SendDeleteConfig(_msg.DeviceUid);
            // Errors from these deletes are not checked; this path always returns NoError.
            if (!TcUtility.IsNACModel(_nodeType))
            {
                // Remove record for non-nac model
                await SendDeleteConfig(
                    UidHelper.BuildDeviceUid(
                        DeviceType.FloorGroup,
                        UidHelper.GetControllerId(_msg.DeviceUid),
                        UidHelper.GetDeviceNumber(_msg.DeviceUid)));
            }
            return ErrorCode.NoError;
        }

        /// <summary>
        /// NAC panels delete through a NAC command that takes the group's device number; other
        /// panels use the base delete for the UID.
        /// </summary>
        protected override async Task<ErrorCode> SendDeleteConfig(string deviceUid)
        {
            ErrorCode err;

            if (TcUtility.IsNACModel(_nodeType))
            {
                err = await SendNacDeleteCommand(TecomProtocol.SubHeader.NACDoorGroup, UidHelper.GetDeviceNumber(deviceUid));
            }
            else
            {
                err = await base.SendDeleteConfig(deviceUid);
            }
            return err;
        }

        private async Task<ErrorCode> QueryAndSendDoorGroup()
        {
            ErrorCode err = ErrorCode.NoError;
            // Joins each device to its config rows and takes the first non-deleted device whose
            // UID matches the message.
            var doors = await _dbContext.Devices
                .Join(_dbContext.DeviceConfigs,
                      dev => dev.Id,
                      cfg => cfg.DeviceId,
                      (dev, cfg) => new { dev, cfg })
                .Where(joined => joined.dev.DeviceUid == _msg.DeviceUid && !joined.dev.IsDeleted)
                .Select(joined => new
                {
                    joined.dev.Name,
                    joined.cfg.SubType,
                    joined.cfg.ConfigData
                }).FirstOrDefaultAsync();

            // A missing device or empty config sends nothing and returns NoError.
            if (doors != null && !string.IsNullOrEmpty(doors.ConfigData))
            {
                var doorData = JsonSerializer.Deserialize<DoorGroupData>(doors.ConfigData);
                if (doorData != null)
                {
                    var dataList = new List<byte>();
                    List<byte> doorListForIxridex = new();
                    int deviceNumber = UidHelper.GetDeviceNumber(_msg.DeviceUid);
                    // NAC packets start with the sub-header byte and a 16-bit device number, low
                    // byte first; device 300 gives 0x2C, 0x01. Non-NAC packets use one byte, and
                    // the floor door list starts with that same byte.
                    if (TcUtility.IsNACModel(_nodeType))
                    {
                        dataList.Add((byte)TecomProtocol.SubHeader.NACDoorGroup);
                        dataList.Add((byte)deviceNumber);
                        dataList.Add((byte)(deviceNumber >> 8));
                    }
                    else
                    {
                        dataList.Add((byte)deviceNumber);
                        doorListForIxridex.Add((byte)deviceNumber);
                    }
                    foreach (var door in doorData.AssignedDoors)
                    {
                        // Doors numbered 64 or lower go into the door group payload. Higher
                        // numbers go into doorListForIxridex, which is only sent for non-NAC
                        // panels.
                        if (door.ItemNo <= 64)
                        {
                            dataList.Add((byte)(door.ItemNo));
                            dataList.Add((byte)door.Timezone);
                            // NAC timezones take two bytes, low first; door 5 with timezone 260
                            // becomes 0x05, 0x04, 0x01. Non-NAC panels keep only the low byte.
                            if (TcUtility.IsNACModel(_nodeType))
                            {
                                dataList.Add((byte)(door.Timezone >> 8));
                            }
                        }
                        else
                        {
                            doorListForIxridex.Add((byte)(door.ItemNo));
                            doorListForIxridex.Add((byte)door.Timezone);
                        }

                    }
                    if (TcUtility.IsNACModel(_nodeType))
                    {
                        err = await SendPayload(TecomProtocol.Header.NACDoorGroup, dataList);
                    }
                    else
                    {
                        err = await SendPayload(TecomProtocol.Header.DoorGroup, dataList);
                        // The floor door list is sent only if the door group payload succeeded.
                        if (err == ErrorCode.NoError)
                        {
                            err = await SendPayload(TecomProtocol.Header.FloorDoorList, doorListForIxridex);
                        }
                    }
                    // The name is sent only when CheckErrorCodeAndContinue accepts the payload
                    // result. Any error from the name send is not returned.
                    if (ErrorCodeHelper.CheckErrorCodeAndContinue(err))
                    {
                        await SendEntityNameAsync(_msg.DeviceUid, doors.Name);
                    }
                    doorListForIxridex = null;
                }
            }
            return err;
        }

        protected override int GetNacRecordSize()
        {
            return 2;
        }
    }

}
