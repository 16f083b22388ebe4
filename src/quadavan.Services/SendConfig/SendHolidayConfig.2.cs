/*
 * Sends the holiday definitions that belong to a controller, either one holiday or the whole set,
 * in a NAC or a legacy layout chosen by _nodeType. On Create, a device number of 0 means a full
 * reload: existing holidays are deleted, every holiday under the controller is sent, and NAC
 * models then get a download-complete notice. Any other number sends only that holiday, and
 * non-Create commands delete. Legacy records pass through the shared _payload buffer and
 * SendHolidayPayload, while NAC records go out directly as NAC commands.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;
using quadavan.Services.RetrieveConfig;
using quadavan.ServiceCommon.Shared;
using System.Text.Json;

namespace quadavan.Services.SendConfig
{
    [Config(DeviceType.HolidayDefinition)]
    internal class SendHolidayConfig : SendNacBaseConfig
    {
        /// <summary>
        /// Bytes per holiday record: record number, start day, month and year, end day, month and
        /// year, holiday types and flags.
        /// </summary>
        const byte _recordLength = 9;
        /// <summary>
        /// Buffer for legacy records that is kept across calls of SendHolidayDataToController and
        /// cleared after each send it triggers.
        /// </summary>
        List<byte> _payload = new List<byte>();

        public SendHolidayConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
        }

        public override async Task<ErrorCode> ExecuteCommandAsync()
        {
            var erc = ErrorCode.Success;

            if (_msg.ConfigCommand == ServiceCore.Messages.ConfigCommand.Create)
            {
                var recordNo = UidHelper.GetDeviceNumber(_msg.DeviceUid);
                if (recordNo == 0)
                {
                    // The results of the delete and of the completion notice are not returned. The
                    // notice is sent only when every holiday went out successfully.
                    await SendDeleteConfig(_msg.DeviceUid);
                    erc = await QueryAndSendHoidays(_controllerId, recordNo);

                    if (erc == ErrorCode.Success && TcUtility.IsNACModel(_nodeType))
                    {
                        await SendNacDownloadComplete(GalbevexProtocol.SubHeader.DownloadHolidaysNAC);
                    }
                }
                else
                {
                    erc = await QueryAndSendHoidays(_controllerId, recordNo);
                }
            }
            else
            {
                erc = await SendDeleteConfig(_msg.DeviceUid);
            }
            return erc;
        }

        protected override async Task<ErrorCode> SendDeleteConfig(string deviceUid)
        {
            ErrorCode erc;

            // NAC models get a holiday-specific delete with the UID's device number; all other
            // models use the base class delete.
            if (TcUtility.IsNACModel(_nodeType))
            {
                erc = await SendNacDeleteCommand(GalbevexProtocol.SubHeader.DeleteHolidaysNAC, UidHelper.GetDeviceNumber(deviceUid));
            }
            else
            {
                erc = await base.SendDeleteConfig(deviceUid);
            }

            return erc;
        }

        private async Task<ErrorCode> QueryAndSendHoidays(int controllerId, int recordNo)
        {
            var erc = ErrorCode.Success;

            // This is a left join of the controller's live child devices to their configs, so a
            // child with no config row still appears, with no config data.
            var holidayList = await _dbContext.Devices.Where(dev => dev.ParentDeviceId == controllerId && !dev.IsDeleted)
                                .GroupJoin(_dbContext.DeviceConfigs,
                                device => device.Id,
                                config => config.DeviceId,
                                (device, config) => new { Device = device, Config = config })
                                .SelectMany(deviceConfig => deviceConfig.Config.DefaultIfEmpty(),
                                (device, config) => new
                                {
                                    device.Device.Id,
                                    config.ConfigData,
                                    device.Device.DeviceUid,
                                    device.Device.Name
                                }).ToListAsync().ConfigureAwait(false);

            foreach (var result in holidayList)
            {
                var holidayNo = UidHelper.GetDeviceNumber(result.DeviceUid);
                // A child whose UID differs from the holiday UID rebuilt from its own number is
                // skipped, for example another device type under the same controller.
                if (result.DeviceUid != UidHelper.BuildDeviceUid(DeviceType.HolidayDefinition, controllerId, holidayNo))
                {
                    continue;
                }
                // A record number of 0 selects every holiday; any other number selects only the
                // matching one. Holidays with empty config data are skipped and are not treated as
                // errors.
                if (recordNo == 0 || recordNo == holidayNo)
                {
                    if (string.IsNullOrEmpty(result.ConfigData))
                    {
                        continue;
                    }

                    HolidayData holidayData = JsonSerializer.Deserialize<HolidayData>(result.ConfigData);

                    if (TcUtility.IsNACModel(_nodeType))
                    {
                        erc = await SendNacHolidayDataToController(holidayNo, holidayData);
                    }
                    else
                    {
                        erc = await SendHolidayDataToController(controllerId, holidayNo, result.Name, holidayData);
                        if (_payload.Count > 1 && erc == ErrorCode.Success)
                        {
                            erc = await SendHolidayPayload(_payload);
                        }
                    }

                    // The first failed send ends the loop and its code is returned; holidays
                    // already sent stay sent.
                    if(erc != ErrorCode.Success)
                    {
                        break;
                    }
                }
            }

            return erc;
        }

        private async Task<ErrorCode> SendHolidayDataToController(int controllerId, int recordNo, string name, HolidayData holidayData)
        {
            var erc = ErrorCode.Success;

            var deviceUid = UidHelper.BuildDeviceUid(DeviceType.HolidayDefinition, controllerId, recordNo);
            // The name is sent before the record, and its result is not checked.
            await SendEntityNameAsync(deviceUid, name);

            // Start and end years are cut to their low byte.
            _payload.Add((byte)(recordNo));
            _payload.Add(holidayData.StartDay);
            _payload.Add(holidayData.StartMonth);
            _payload.Add((byte)holidayData.StartYear);
            _payload.Add(holidayData.EndDay);
            _payload.Add(holidayData.EndMonth);
            _payload.Add((byte)holidayData.EndYear);
            _payload.Add(holidayData.HolidayTypes);
            _payload.Add(holidayData.Flags);

            // Each call adds one 9-byte record, so the buffer reaches the record length at once
            // and is sent and cleared in the same call.
            if (_payload.Count >= _recordLength)
            {
                erc = await SendHolidayPayload(_payload);
                _payload.Clear();
            }

            return erc;
        }

        private async Task<ErrorCode> SendHolidayPayload(List<byte> payload)
        {
            var sendData = new List<byte>();
            // A buffer holding more than one record gets a 0x7D prefix and the payload length plus
            // two. For a single 9-byte record, the packet is the holiday header, then 9, then the
            // nine record bytes, 11 bytes in all.
            if (_payload.Count > _recordLength)
            {
                // Holiday Multi Pkts
                sendData.Add((byte)0x7D);
                sendData.Add((byte)(payload.Count + 2));
            }

            sendData.Add((byte)quadavan.ServiceCore.Shared.TecomProtocol.Header.HolidayDefinition); // 18
            sendData.Add(_recordLength); // [9]
            sendData.AddRange(payload);
            return await SendPacketToController(sendData);
        }

        private async Task<ErrorCode> SendNacHolidayDataToController(int recordNo, HolidayData holidayData)
        {
            var payload = new List<byte>();

            // NAC records are sent one per packet, and the leading 9 counts the nine bytes that
            // follow it.
            payload.Add(9); // Length not include itself
            payload.Add((byte)recordNo);
            payload.Add(holidayData.StartDay);
            payload.Add(holidayData.StartMonth);
            payload.Add((byte)holidayData.StartYear);
            payload.Add(holidayData.EndDay);
            payload.Add(holidayData.EndMonth);
            payload.Add((byte)holidayData.EndYear);
            payload.Add(holidayData.HolidayTypes);
            payload.Add(holidayData.Flags);
            
            var erc = await SendPayload(GalbevexProtocol.Header.NacCommand, payload);

            return erc;
        }

        protected override int GetNacRecordSize()
        {
            return 1;
        }
    }
}
