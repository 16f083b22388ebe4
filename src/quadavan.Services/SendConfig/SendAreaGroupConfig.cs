/*
 * On a Send command, reads the device's name and stored JSON config, sends the name, then packs
 * the assigned areas into five 13-byte bitmasks and sends them behind the device number in one
 * framed packet; any other command sends a delete for the device. The returned code comes from the
 * last send made. A missing device returns NoError without sending anything, and an empty or null
 * config returns the result of the name send.
 */
using System.Text.Json;
using quadavan.Entities;
using quadavan.Services.RetrieveConfig;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCore.Interfaces;
using Microsoft.EntityFrameworkCore;


namespace quadavan.Services.SendConfig
{
    [Config(DeviceType.AreaGroup)]
    class SendAreaGroupConfig : SendBaseConfig
    {
        // Bit-packed fields are 13 bytes each, one bit per area.
        private const int BIT_ARRAY_SIZE = 13;

        public SendAreaGroupConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
        }

        /// <summary>
        /// Custom send that bit-packs area memberships into 13-byte arrays.
        /// </summary>
        public override async Task<ErrorCode> ExecuteCommandAsync()
        {
            // Only Send builds a packet here; every other config command falls through to
            // SendDeleteConfig.
            if (_msg.ConfigCommand == ServiceCore.Messages.ConfigCommand.Send)
            {
                return await QueryAndSendAreaGroup();
            }
            return await SendDeleteConfig(_msg.DeviceUid);
        }

        private async Task<ErrorCode> QueryAndSendAreaGroup()
        {
            ErrorCode error = ErrorCode.NoError;

            // Deleted devices are filtered out, so their lookup yields null and nothing is sent.
            var response = await (from dev in _dbContext.Devices
                                  join cfg in _dbContext.DeviceConfigs on dev.Id equals cfg.DeviceId
                                  where dev.DeviceUid == _msg.DeviceUid && !dev.IsDeleted
                                  select new { dev.Name, cfg.ConfigData }).FirstOrDefaultAsync();

            if (response != null)
            {
                List<byte> payload = new List<byte>();

                // The primary key and friendly name are separate. The device
                // number must continue to address the device on the bus.
                error = await SendEntityNameAsync(_msg.DeviceUid, response.Name);

                if (!string.IsNullOrEmpty(response.ConfigData))
                {
                    var data = JsonSerializer.Deserialize<AreaGroupData>(response.ConfigData);
                    if (data != null)
                    {
                        // Thirteen bytes give 104 bits, enough for areas 1 to 99, and all five
                        // masks share the same bit layout.
                        byte[] adMask = new byte[BIT_ARRAY_SIZE];
                        byte[] armMask = new byte[BIT_ARRAY_SIZE];
                        byte[] disarmMask = new byte[BIT_ARRAY_SIZE];
                        byte[] resetMask = new byte[BIT_ARRAY_SIZE];
                        byte[] timedMask = new byte[BIT_ARRAY_SIZE];

                        foreach (var assigned in data.AssignedAreas)
                        {
                            // Valid areas are 1-99, mapped to bit indexes 0-98
                            if (assigned.Area > 0 && assigned.Area <= 99)
                            {
                                // Area 10 gives index 9, so byte 1, bit 1, setting that byte to
                                // 0x02; areas outside 1 to 99 are skipped silently, and a
                                // duplicate area just sets the same bit again.
                                int byteIndex = (assigned.Area - 1) / 8;
                                int bitIndex = (assigned.Area - 1) % 8;

                                // Every valid assigned area sets its bit here; the other four
                                // masks set it only where the matching flag is true.
                                adMask[byteIndex] |= (byte)(1 << bitIndex);

                                if (assigned.Arm) armMask[byteIndex] |= (byte)(1 << bitIndex);
                                if (assigned.Disarm) disarmMask[byteIndex] |= (byte)(1 << bitIndex);
                                if (assigned.Reset) resetMask[byteIndex] |= (byte)(1 << bitIndex);
                                if (assigned.Timed) timedMask[byteIndex] |= (byte)(1 << bitIndex);
                            }
                        }

                        // Convert the global UID to the 1-63 device number for the wire
                        int deviceNumber = UidHelper.GetDeviceNumber(_msg.DeviceUid);
                        payload.Add((byte)deviceNumber);

                        // Mask order on the wire is fixed as assigned, arm, disarm, reset, timed,
                        // giving 1 + 5 × 13 = 66 payload bytes.
                        payload.AddRange(adMask);
                        payload.AddRange(armMask);
                        payload.AddRange(disarmMask);
                        payload.AddRange(resetMask);
                        payload.AddRange(timedMask);

                        error = await SendAreaGroupPayload(payload);
                    }
                }
            }
            return error;
        }

        private async Task<ErrorCode> SendAreaGroupPayload(List<byte> payload)
        {
            List<byte> response = new List<byte>();
            // Area Group Config command code
            response.Add(0x70);
            // The length byte counts the payload only, which is 66 for an area group packet.
            response.Add((byte)payload.Count);
            response.AddRange(payload);

            return await SendPacketToController(response);
        }




    }
}
