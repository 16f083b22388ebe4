/*
 * Sends year holidays to a controller, either one holiday record or the whole set, and deletes
 * them. For the all-records entry it first issues one delete covering every holiday, then sends
 * each linked holiday in turn. On NAC models it then sends a download-complete marker, but only
 * once all the sends have succeeded. Each holiday is deserialized from JSON and encoded either as
 * one NAC config frame or as a holiday command packet preceded by its entity name. Sending stops
 * at the first failed record.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using quadavan.Services.RetrieveConfig;
using System.Text.Json;

namespace quadavan.Services.SendConfig;

[Config(DeviceType.Holiday)]
class SendHolidayConfig : SendNacBaseConfig
{
    /// <summary>
    /// Length in bytes of one encoded non-NAC holiday record: record number, start day, month and
    /// year, end day, month and year, holiday types and flags.
    /// </summary>
    private const byte _recordLength = 9;
    /// <summary>
    /// Buffer for the non-NAC record being built. Each record fills it to exactly the record
    /// length, so it is sent and cleared within the same call.
    /// </summary>
    private List<Byte> _payload = new List<Byte>();

    public SendHolidayConfig(ICommsConnection commsConnection)
        : base(commsConnection)
    {
    }

    public override async Task<ErrorCode> ExecuteCommandAsync()
    {
        var erc = ErrorCode.NoError;
        if (_msg.ConfigCommand == ConfigCommand.Update)
        {
            var recordNo = UidHelper.GetDeviceNumber(_msg.DeviceUid);
            // The result of the bulk delete is not checked, so the new holidays are sent even if
            // the delete failed.
            if (recordNo == GalbevexProtocol.AllRecordsEntry)
            {
                // send one delete config command for all holidays
                await SendDeleteConfig(_msg.DeviceUid);

                // send new holidays
                erc = await QueryAndSendHoidays(_controllerId, GalbevexProtocol.AllRecordsEntry);
                if (erc == ErrorCode.NoError)
                {
                    // send completed command for nac panel
                    if (TcUtility.IsNACModel(_nodeType))
                    {
                        await SendNacDownloadComplete(GalbevexProtocol.SubHeader.Holidays);
                    }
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
        if (TcUtility.IsNACModel(_nodeType))
        {
            erc = await SendNacDeleteCommand(GalbevexProtocol.SubHeader.Holidays, UidHelper.GetDeviceNumber(deviceUid));
        }
        else
        {
            erc = await base.SendDeleteConfig(deviceUid);
        }

        return erc;
    }


    private async Task<ErrorCode> QueryAndSendHoidays(int controllerId, int recordNo)
    {
        var erc = ErrorCode.NoError;
        // Loads the non-deleted year holidays linked to this controller, all of them or only the one
        // in the record asked for. Each is sent with the record number of its link.
        var holidays = await (from dev in _dbContext.Devices
                join cfg in _dbContext.DeviceConfigs on dev.Id equals cfg.DeviceId
                join link in _dbContext.TimezoneHolidayLinks on dev.Id equals link.DeviceId
                where (int)dev.Type == (int)DeviceType.Holiday &&
                      (cfg.SubType ?? 0) == (byte)HolidayType.YearHoliday &&
                      dev.IsDeleted != true &&
                      link.ControllerId == controllerId &&
                      (recordNo == GalbevexProtocol.AllRecordsEntry || link.RecordNo == recordNo)
                select new
                {
                    configData = cfg.ConfigData,
                    Name = dev.Name,
                    link.RecordNo
                })
            .ToListAsync();

        // Rows with empty config data, or JSON that deserializes to null, are skipped without
        // changing the result. The first failed send ends the loop, and its error is returned.
        foreach (var holidayGroup in holidays)
        {
            if (!string.IsNullOrEmpty(holidayGroup.configData))
            {
                var holidayData = JsonSerializer.Deserialize<HolidayData>(holidayGroup.configData);
                if (holidayData != null)
                {
                    if (TcUtility.IsNACModel(_nodeType))
                    {
                        erc = await SendNacHolidayDataToController(holidayGroup.RecordNo, holidayData);
                    }
                    else
                    {
                        erc = await SendHolidayDataToController(controllerId, holidayGroup.RecordNo, holidayGroup.Name, holidayData);
                    }

                    if (erc != ErrorCode.NoError)
                    {
                        break;
                    }
                }
            }
        }

        return erc;
    }


    /*
     * Sends holiday data to the controller. The record is added to the payload,
     * and the payload is sent as soon as it holds a full holiday record.
     */

    async Task<ErrorCode> SendHolidayDataToController(int controllerId, int recordNo, string name,
        HolidayData holidayData)
    {
        var erc = ErrorCode.NoError;
        // The name is sent under a UID rebuilt from the controller and the link record number, and
        // its result is not checked before the record is added.
        var deviceUid = UidHelper.BuildDeviceUid(DeviceType.Holiday, controllerId, recordNo);
        await SendEntityNameAsync(deviceUid, name);
        _payload.Add((byte)recordNo);
        _payload.Add(holidayData.StartDay);
        _payload.Add(holidayData.StartMonth);
        // Only the low byte of each year is kept, as for the record number.
        _payload.Add((byte)holidayData.StartYear);
        _payload.Add(holidayData.EndDay);
        _payload.Add(holidayData.EndMonth);
        _payload.Add((byte)holidayData.EndYear);
        _payload.Add(holidayData.HolidayTypes);
        _payload.Add(holidayData.Flags);
        // Starting from an empty buffer, the nine bytes added above always pass this test. The
        // buffer is cleared whether or not the send succeeds.
        if (_payload.Count >= _recordLength)
        {
            erc = await SendHolidayPayload(_payload);
            _payload.Clear();
        }

        return erc;
    }

    async Task<ErrorCode> SendHolidayPayload(List<byte> payload)
    {
        var packet = new List<byte>();
        // The prefix check reads the count of the held buffer. With one nine-byte record the count
        // is not greater than the record length, so the packet is CmdHoliday, 9, then the nine
        // record bytes: eleven bytes in all.
        if (_payload.Count > _recordLength)
        {
            packet.Add(GalbevexProtocol.ApplicationCommand);
            packet.Add((byte)(payload.Count + 2));
        }

        packet.Add(GalbevexProtocol.CmdHoliday);
        packet.Add(_recordLength);
        packet.AddRange(payload);
        return await SendPacketToController(packet);
    }

    async Task<ErrorCode> SendNacHolidayDataToController(int recordNo, HolidayData holidayData)
    {
        // The NAC frame puts the sub-header ahead of the same nine fields, giving ten bytes in one
        // frame per holiday, with the record number and years cut to their low byte.
        var payload = new List<byte>
        {
            (byte)GalbevexProtocol.SubHeader.Holidays,
            (byte)recordNo,
            holidayData.StartDay,
            holidayData.StartMonth,
            (byte)holidayData.StartYear,
            holidayData.EndDay,
            holidayData.EndMonth,
            (byte)holidayData.EndYear,
            holidayData.HolidayTypes,
            holidayData.Flags
        };

        return await SendPayload(GalbevexProtocol.Header.CmdNacConfig, payload);
    }

    protected override int GetNacRecordSize()
    {
        return 1;
    }
}
