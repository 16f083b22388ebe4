/*
 * Sends one device's area-group configuration to the controller, or a delete when the command is
 * not a query. For a query it loads the device name and its stored JSON, sends the name, then
 * packs the assigned areas into five 13-byte bitmaps after the device number and sends them as one
 * framed packet. The request comes from the inherited _msg and the database is read through the
 * inherited _dbContext.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.Entities;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.ServiceCore.Messages;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.SendConfig
{
    [Config((DeviceType)107)]
    internal class SendAreaGroupConfig : SendBaseConfig
    {
        /// <summary>
        /// 13 bytes give 104 bits, enough for areas 1 to 99 with one bit each.
        /// </summary>
        private const int BIT_ARRAY_SIZE = 13;

        public SendAreaGroupConfig(ICommsConnection commsConnection) : base(commsConnection) { }  

        /// <summary>
        /// Execute query send config command ..
        /// </summary>
        public override async Task<ErrorCode> ExecuteCommandAsync()
        {
            // Any command other than QueryConfig falls through to the delete path, which always
            // reports OkCompleted.
            if (_msg.ConfigCommand == ConfigCommand.QueryConfig)
            {
                return await QueryAndSendAreaGroup();
            }

            //delete config..
            await SendDeleteConfig(_msg.DeviceUid);
            return ErrorCode.OkCompleted;
        }

        private async Task<ErrorCode> QueryAndSendAreaGroup()
        {
            ErrorCode result = ErrorCode.OkCompleted;

            // The inner join means a device without a config row gives null, just like an unknown
            // or deleted device. Null leaves the result at OkCompleted and nothing is sent.
            var query = await (from dev in _dbContext.Devices
                               join cfg in _dbContext.DeviceConfigs on dev.Id equals cfg.DeviceId
                               where dev.DeviceUid == _msg.DeviceUid && !dev.IsDeleted
                               select new { dev.Name, cfg.ConfigData })
                               .FirstOrDefaultAsync();

            if (query != null)
            {
                var payload = new List<byte>();

                //send entitiy name..
                await SendEntityNameAsync(_msg.DeviceUid, query.Name);

                //send payload..
                if (!string.IsNullOrEmpty(query.ConfigData))
                {
                    // Malformed JSON throws from Deserialize and is not caught here. An empty
                    // string or a null result sends only the entity name and keeps OkCompleted.
                    var cfgData = JsonSerializer.Deserialize<AreaGroupData>(query.ConfigData);
                    if (cfgData != null)
                    {
                        byte[] maskField = new byte[BIT_ARRAY_SIZE];
                        byte[] armField = new byte[BIT_ARRAY_SIZE];
                        byte[] disarmField = new byte[BIT_ARRAY_SIZE];
                        byte[] resetField = new byte[BIT_ARRAY_SIZE];
                        byte[] timedField = new byte[BIT_ARRAY_SIZE];

                        // The mask marks every accepted area, and the other four bitmaps set the
                        // same bit only when their flag is on. Duplicate entries do no harm
                        // because bits are ORed.
                        foreach (var area in cfgData.AssignedAreas)
                        {
                            // Areas outside 1 to 99 are skipped without any error.
                            if (area.Area > 0 && area.Area <= 99)
                            {
                                // Area n maps to bit (n-1)%8 of byte (n-1)/8. For example, area 10
                                // sets bit 1 of byte 1 (0x02), and area 99 sets bit 2 of byte 12.
                                int byteIndex = (area.Area - 1) / 8;
                                int bitIndex = (area.Area - 1) % 8;

                                maskField[byteIndex] |= (byte)(1 << bitIndex);

                                if (area.Arm)
                                    armField[byteIndex] |= (byte)(1 << bitIndex);

                                if (area.Disarm)
                                    disarmField[byteIndex] |= (byte)(1 << bitIndex);

                                if (area.Reset)
                                    resetField[byteIndex] |= (byte)(1 << bitIndex);

                                if (area.Timed)
                                    timedField[byteIndex] |= (byte)(1 << bitIndex);
                            }
                        }

                        int devNo = UidHelper.GetDeviceNumber(_msg.DeviceUid);
                        // The cast keeps only the low 8 bits of the device number.
                        payload.Add((byte)devNo);
                        // The bitmaps follow in a fixed order: mask, arm, disarm, reset, timed.
                        // The payload is always 1 + 5*13 = 66 bytes.
                        payload.AddRange(maskField);
                        payload.AddRange(armField);
                        payload.AddRange(disarmField);
                        payload.AddRange(resetField);
                        payload.AddRange(timedField);

                        // The controller's send status replaces OkCompleted as the method's
                        // result.
                        var status = await SendAreaGroupPayload(payload);
                        result = status;
                    }
                }
            }

            return result;
        }

        private async Task<ErrorCode> SendAreaGroupPayload(List<byte> payload)
        {
            var data = new List<byte>();

            //add header
            data.Add((byte)0x70);
            // The length byte counts only the payload, not the two header bytes, so it is 66 here.
            data.Add((byte)payload.Count);
            data.AddRange(payload);

            var result = await SendPacketToController(data);

            return result;
        }       
    }    
}
