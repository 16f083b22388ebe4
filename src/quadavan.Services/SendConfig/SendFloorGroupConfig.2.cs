/*
 * Builds and sends one floor group's configuration to a controller over the comms connection,
 * choosing a NAC layout or an access-controller layout from _nodeType. ExecuteCommandAsync routes
 * Create to QueryAndSendFloorGroup and sends every other command to SendDeleteConfig.
 * QueryAndSendFloorGroup reads the device name and JSON config from the database, encodes the
 * assigned floors and sends them. NAC models receive the floors as numbered sub-packets of at most
 * 96 floor bytes each. Other models receive a single packet followed by the group's name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using quadavan.Entities;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.ServiceCore.Messages;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.SendConfig
{
    [Config(DeviceType.FloorGroup)]
    internal class SendFloorGroupConfig : SendNacBaseConfig
    {
        public SendFloorGroupConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
        }

        /// <summary>
        /// Create queries the floor group and sends it; every other command is treated as a delete.
        /// The delete result is returned to the caller.
        /// </summary>
        public override async Task<ErrorCode> ExecuteCommandAsync()
        {
            var erc = ErrorCode.Success;

            if (_msg.ConfigCommand == ConfigCommand.Create)
            {
                erc = await QueryAndSendFloorGroup();
            }
            else
            {
                erc = await SendDeleteConfig(_msg.DeviceUid);
            }
            return erc;
        }

        /// <summary>
        /// NAC models get a dedicated floor-group delete that carries only the device number taken
        /// from the UID; every other model falls back to the base class delete.
        /// </summary>
        protected override async Task<ErrorCode> SendDeleteConfig(string deviceUid)
        {
            ErrorCode erc;

            if (TcUtility.IsNACModel(_nodeType))
            {
                erc = await SendNacDeleteCommand(GalbevexProtocol.SubHeader.DeleteFloorGroupNAC, UidHelper.GetDeviceNumber(deviceUid));
            }
            else
            {
                erc = await base.SendDeleteConfig(deviceUid);
            }

            return erc;
        }

        /// <summary>
        /// Returns Success without sending anything when no live device matches the UID, when its
        /// config is empty, or when the JSON deserializes to null; otherwise it returns the result
        /// of the last send attempted.
        /// </summary>
        private async Task<ErrorCode> QueryAndSendFloorGroup()
        {
            var erc = ErrorCode.Success;

            // This is an inner join, so a device with no config row counts as not found, and only
            // the first match is used.
            var fgData = await (from dev in _dbContext.Devices
                                join cfg in _dbContext.DeviceConfigs on dev.Id equals cfg.DeviceId
                                where dev.DeviceUid == _msg.DeviceUid && !dev.IsDeleted
                                select new
                                {
                                    dev.Name,
                                    cfg.SubType,
                                    cfg.ConfigData
                                }).FirstOrDefaultAsync();

            if (fgData != null && !string.IsNullOrEmpty(fgData.ConfigData))
            {
                var data = JsonSerializer.Deserialize<FloorGroupData>(fgData.ConfigData);
                if (data != null)
                {
                    var sendData = new List<byte>();
                    var deviceNumber = UidHelper.GetDeviceNumber(_msg.DeviceUid);
                    if (TcUtility.IsNACModel(_nodeType))
                    {
                        sendData.Add((byte)GalbevexProtocol.FloorGroupSubType.DownloadFloorGroup);
                        sendData.Add((byte)deviceNumber);
                        sendData.Add((byte)(deviceNumber >> 8));
                    }
                    else
                    {
                        // Only the low byte of the device number fits here, so the non-NAC layout
                        // is one device-number byte followed by two-byte floor pairs.
                        sendData.Add((byte)deviceNumber);
                    }

                    var sendData2 = new List<byte>();
                    foreach (var floor in data.AssignedFloors)
                    {
                        // NAC entries are three bytes each, the item number then a little-endian
                        // timezone, and are collected separately so they can be split into
                        // sub-packets.
                        if (TcUtility.IsNACModel(_nodeType))
                        {
                            sendData2.Add((byte)floor.ItemNo);
                            sendData2.Add((byte)floor.Timezone);
                            sendData2.Add((byte)(floor.Timezone >> 8));
                        }
                        else
                        {
                            // Floors numbered above 64 are left out of the non-NAC packet, and
                            // only the low byte of the timezone is sent.
                            if (floor.ItemNo <= 64)
                            {
                                sendData.Add((byte)floor.ItemNo);
                                sendData.Add((byte)floor.Timezone);
                            }
                        }
                    }

                    // For NAC model is not support to make payload too long, need to split to 96 bytes.
                    if (TcUtility.IsNACModel(_nodeType))
                    {
                        // Sub-packet numbers start at 0 and rise by one for each packet sent.
                        var subPktNo = 0;
                        while (true)
                        {
                            // The header is rebuilt for every sub-packet: subtype, little-endian
                            // device number, then the sub-packet number. For example, 40 floors
                            // give 120 entry bytes, which go out as sub-packet 0 with 96 bytes (32
                            // floors) and sub-packet 1 with 24 bytes (8 floors). With no assigned
                            // floors, one sub-packet holding only the four header bytes is still
                            // sent.
                            sendData.Clear();
                            sendData.Add((byte)GalbevexProtocol.FloorGroupSubType.SupplyFloorGroup);
                            sendData.Add((byte)deviceNumber);
                            sendData.Add((byte)(deviceNumber >> 8));
                            sendData.Add((byte)subPktNo++);
                            if (sendData2.Count > 96)
                            {
                                sendData.AddRange(sendData2.GetRange(0, 96));
                            }
                            else
                            {
                                sendData.AddRange(sendData2);
                            }

                            // A failed sub-packet stops the loop and its result is returned.
                            // No entity name is sent on NAC models.
                            erc = await SendPayload(GalbevexProtocol.Header.NacCommand, sendData);
                            if (erc != ErrorCode.Success)
                            {
                                break;
                            }
                            // Removing the chunk just sent lets the loop end once the entry list
                            // is empty.
                            if (sendData2.Count > 96)
                            {
                                sendData2.RemoveRange(0, 96);
                            }
                            else
                            {
                                sendData2.Clear();
                            }

                            if (sendData2.Count <= 0)
                            {
                                break;
                            }
                        };
                    }
                    else
                    {
                        // The name is sent only after the config send succeeds, and the name's
                        // result does not change the returned code.
                        erc = await SendPayload(GalbevexProtocol.Header.AccessController, sendData);
                        if (erc == ErrorCode.Success)
                        {
                            await SendEntityNameAsync(_msg.DeviceUid, fgData.Name);
                        }
                    }
                }
            }

            return erc;
        }

        /// <summary>
        /// Floor groups report a NAC record size of 2 to the base class.
        /// </summary>
        protected override int GetNacRecordSize()
        {
            return 2;
        }
    }
}
