/*
 * Sends one timezone's configuration to a controller, or deletes it, using either the NAC framing
 * or the older record-block framing depending on the panel model. ExecuteCommandAsync branches on
 * the command: a send for timezone number 0 deletes, then queries and sends with 0, and on NAC
 * models ends with a download-complete marker; a send for any other number only queries and sends
 * that number; any other command deletes. BuildTimezoneSegments turns the JSON config into segment
 * bytes, and both the NAC and non-NAC senders wrap those bytes in their own header and address
 * layout.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Abp.Collections.Extensions;
using Microsoft.Extensions.Logging;
using quadavan.DataProvider.Entity;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.Services.RetrieveConfig;
using static quadavan.ServiceCore.Shared.TecomProtocol;

namespace quadavan.Services.SendConfig
{
    [Config(DeviceType.Timezone)]
    partial class SendTimezoneConfig : SendNacBaseConfig
    {
        public SendTimezoneConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
        }

        public override async Task<ErrorCode> ExecuteCommandAsync()
        {
            var erc = ErrorCode.Ok;
            if (_msg.ConfigCommand == ServiceCore.Messages.ConfigCommand.Send)
            {                
                var timezoneNo = UidHelper.GetDeviceNumber(_msg.DeviceUid);                               
                // Number 0 takes the reset path: the delete is awaited before the query starts,
                // and the download-complete marker goes out only on NAC models and only when the
                // query returned Ok.
                if (timezoneNo == 0)
                {                    
                    await SendDeleteConfig(_msg.DeviceUid);
                    erc = await QueryAndSendTimezones(_controllerId, 0);
                    if (erc == ErrorCode.Ok && TcUtility.IsNACModel(_nodeType))
                    {                        
                        await SendNacDownloadComplete(SubHeader.Timezone);
                    }
                }
                else
                {                   
                    erc = await QueryAndSendTimezones(_controllerId, timezoneNo);
                }
            }
            else
            {
                await SendDeleteConfig(_msg.DeviceUid);
            }
            return erc;
        }

        /// <summary>
        /// NAC models get a NAC delete for the timezone number. Other models go through the base
        /// delete, which receives a uid rebuilt when the number falls in the soft timezone range.
        /// </summary>
        protected override async Task<ErrorCode> SendDeleteConfig(string deviceUid)
        {
            var erc = ErrorCode.Ok;
            if (TcUtility.IsNACModel(_nodeType))
            {               
                erc = await SendNacDeleteCommand(SubHeader.Timezone, UidHelper.GetDeviceNumber(deviceUid));
            }
            else
            {
                var timezoneNo = UidHelper.GetDeviceNumber(deviceUid);
                if (TcUtility.IsSoftTimezoneRange(timezoneNo))
                {
                    // The rebuilt uid keeps the controller and number but carries the SoftTimezone
                    // device type in place of the original type.
                    deviceUid = UidHelper.BuildDeviceUid(DeviceType.SoftTimezone, _controllerId, timezoneNo);
                }
                erc = await base.SendDeleteConfig(deviceUid);
            }
            return erc;
        }

        private async Task<ErrorCode> SendNacTimezoneController(TimezoneQueryData timezoneQueryData)
        {
            var timezoneSegments = BuildTimezoneSegments(timezoneQueryData);
            var erc = ErrorCode.Ok;
            // With no segment bytes nothing is sent and Ok is returned.
            if (!timezoneSegments.IsNullOrEmpty())
            {
                // The address follows the sub-header low byte first, so address 0x0203 is written
                // as 0x03 then 0x02.
                var data = new List<byte>()
                {
                    (byte)SubHeader.Timezone,
                    (byte)timezoneQueryData.Address,
                    (byte)(timezoneQueryData.Address >> 8)
                };
                data.AddRange(timezoneSegments);               
                erc = await SendPayload(Header.DATA_RECORD_BLOCK_WITHOUT_STARTING_ONLINE, data);
            }
            return erc;
        }

        /// <summary>
        /// Each segment adds six bytes in this order: start hour, start minute, end hour, end
        /// minute, days, holiday types. A null or empty ConfigData logs a warning and returns an
        /// empty list. Null Segments returns an empty list without a warning.
        /// </summary>
        private List<byte> BuildTimezoneSegments(TimezoneQueryData timezoneQueryData)
        {
            var timezoneSegmentData = new List<byte>();
            var segmentCount = 0;
            if (!string.IsNullOrEmpty(timezoneQueryData.ConfigData))
            {
                var timezoneData = JsonSerializer.Deserialize<TimezoneData>(timezoneQueryData.ConfigData);
                if (timezoneData.Segments != null)
                {
                    foreach (var segment in timezoneData.Segments)
                    {
                        timezoneSegmentData.Add(segment.StartHour);
                        timezoneSegmentData.Add(segment.StartMinute);
                        timezoneSegmentData.Add(segment.EndHour);
                        timezoneSegmentData.Add(segment.EndMinute);
                        timezoneSegmentData.Add(segment.SegmentDays);
                        timezoneSegmentData.Add(segment.HolidayTypes);
                        segmentCount++;
                        if (segmentCount > 8)                        
                        {                            
                            break;
                        }
                    }
                }
            }
            else
            {
                _logger.LogWarning($"Invalid config data for timezone {timezoneQueryData.Address}, cid {_controllerId}");
            }
            return timezoneSegmentData;
        }

        private async Task<ErrorCode> SendTimezoneController(TimezoneQueryData timezoneQueryData)
        {
            var erc = ErrorCode.Ok;
            var data = new List<byte>();
            // Addresses in the timezone range carry their segments. Any other address is sent as a
            // soft timezone record that carries only a relay value.
            if (TcUtility.IsTimezoneRange(timezoneQueryData.Address))
            {
                var timezoneSegments = BuildTimezoneSegments(timezoneQueryData);

                if (!timezoneSegments.IsNullOrEmpty())
                {                    
                    var timezoneData = new List<byte>();
                    timezoneData.Add((byte)timezoneQueryData.Address);                    
                    timezoneData.AddRange(timezoneSegments);
                    data.Add((byte)Header.DATA_RECORD_BLOCK);
                    // The length byte counts the address byte plus the segment bytes, so two
                    // segments give 1 + 12 = 13.
                    data.Add((byte)timezoneData.Count);
                    data.AddRange(timezoneData);
                }
            }
            else
            {
                var softTimezone = new List<byte>();
                softTimezone.Add((byte)timezoneQueryData.Address);
                // A null relay is sent as 0. The relay is written low byte first, so the soft
                // record's length byte is always 3.
                var softTimezoneRelay = timezoneQueryData.SoftTimezoneRelay ?? 0;
                softTimezone.Add((byte)softTimezoneRelay);
                softTimezone.Add((byte)(softTimezoneRelay >> 8));
                data.Add((byte)Header.DATA_RECORD_BLOCK_FOR_SOFT_TIMEZONE);
                data.Add((byte)softTimezone.Count);
                data.AddRange(softTimezone);
            }
            // On the timezone-range path, empty segments leave data empty, so no packet is sent
            // and Ok is returned.
            if (data.Count > 0)
            {
                erc = await SendPacketToController(data);
            }
            return erc;
        }

        protected override int GetNacRecordSize()
        {
            return 2;
        }
    }    
}
