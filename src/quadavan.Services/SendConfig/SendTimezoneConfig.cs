/*
 * Sends timezone configuration to a controller, reading the records from the panel config cache
 * rather than from the message payload. ExecuteCommandAsync turns a send for device number 0 into
 * a delete followed by a full resend, a send for any other number into a single resend, and any
 * other command into a delete. QueryAndSendTimezones collects timezone, name and soft timezone
 * devices, then branches on node type. NAC models get one NetAppCommand per timezone; other panels
 * get standard timezone or soft timezone packets. Both paths take their segment bytes from
 * BuildTimezoneSegments.
 */
using System.Text.Json;
using Abp.Collections.Extensions;
using Microsoft.Extensions.Logging;
using quadavan.Services.RetrieveConfig;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.SendConfig
{
    /// <summary>
    /// One timezone to send: either a regular timezone with JSON segment data in ConfigData, or a
    /// soft timezone carrying only a relay value.
    /// </summary>
    internal class TimezoneQueryData
    {
        public int Address { get; set; }
        public string Name { get; set; }
        public string ConfigData { get; set; }
        /// <summary>
        /// Set only for soft timezone entries on the non-NAC path; HasValue decides which device
        /// type the success message is published under.
        /// </summary>
        public int? SoftTimezoneRelay { get; set; }
    }

    [Config(DeviceType.TimezoneConfig)]
    internal partial class SendTimezoneConfig(ICommsConnection commsConnection) : SendNacBaseConfig(commsConnection)
    {
        public override async Task<ErrorCode> ExecuteCommandAsync()
        {
            ErrorCode erc = ErrorCode.NoError;
            if (_msg.ConfigCommand == ConfigCommand.Send)
            {
                int deviceNo = UidHelper.GetDeviceNumber(_msg.DeviceUid);
                // Device number 0 stands for the whole timezone set, so the controller's existing
                // timezones are deleted before every cached one is resent. The delete's own result
                // is not checked.
                if (deviceNo == 0)
                {
                    await SendDeleteConfig(_msg.DeviceUid);
                    erc = await QueryAndSendTimezones(_controllerId, 0);
                    if (erc == ErrorCode.NoError && TcUtility.IsNACModel(_nodeType))
                    {
                        // NAC models also get a download-complete notice after a successful full
                        // resend, sent only once all timezones have gone.
                        await SendNacDownloadComplete(GalbevexProtocol.SubHeader.SendTimezonesToController);
                    }
                }
                else
                {
                    erc = await QueryAndSendTimezones(_controllerId, deviceNo);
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
            ErrorCode erc = ErrorCode.NoError;
            if (TcUtility.IsNACModel(_nodeType))
            {
                erc = await SendNacDeleteCommand(GalbevexProtocol.SubHeader.SendTimezonesToController, UidHelper.GetDeviceNumber(deviceUid));
            }

            else
            {
                // for soft timezones send the delete command to the soft timezone device
                int timezoneNo = UidHelper.GetDeviceNumber(deviceUid);
                // Soft timezone numbers are stored under a separate device type, so the UID is
                // rebuilt for that type; the base delete then targets the soft timezone device.
                if (TcUtility.IsSoftTimezoneRange(timezoneNo))
                {
                    deviceUid = UidHelper.BuildDeviceUid(DeviceType.SoftTimezoneConfig, _controllerId, timezoneNo);
                }

                erc = await base.SendDeleteConfig(deviceUid);
            }
            return erc;
        }

        /// <summary>
        /// Reports each item's outcome through a DeviceConfigResultMessage and the log, and returns
        /// NoError whatever those outcomes were. A nonzero timezoneNo that matches no cached
        /// regular timezone leaves the list empty here; only the soft timezone branch below can
        /// still fill it.
        /// </summary>
        private async Task<ErrorCode> QueryAndSendTimezones(int controllerId, int timezoneNo)
        {
            var devices = await _panelConfigCache.GetDevicesAsync(controllerId);
            var addressDevices = devices.Where(t => t.DeviceType == DeviceType.TimezoneConfig).ToList();
            var names = devices.Where(t => t.DeviceType == DeviceType.TimezoneName).ToList();
            var softRelays = devices.Where(t => t.DeviceType == DeviceType.SoftTimezoneConfig).ToList();

            List<TimezoneQueryData> timezonesToSend = new List<TimezoneQueryData>();
            if (timezoneNo == 0)
            {
                addressDevices.ForEach(t =>
                {
                    TimezoneQueryData item = new TimezoneQueryData();
                    item.Address = UidHelper.GetDeviceNumber(t.DeviceUid);
                    item.ConfigData = t.ConfigData;
                    timezonesToSend.Add(item);
                });

                foreach (TimezoneQueryData timezone in timezonesToSend)
                {
                    // Names are matched by device number; a timezone without a name device gets a
                    // null Name.
                    timezone.Name = names.Find(t => UidHelper.GetDeviceNumber(t.DeviceUid) == timezone.Address)?.ConfigData;
                }
            }
            else
            {
                TimezoneQueryData item = new TimezoneQueryData();
                item.Address = timezoneNo;
                var device = addressDevices.Find(t => UidHelper.GetDeviceNumber(t.DeviceUid) == timezoneNo);
                if (device != null)
                {
                    item.ConfigData = device.ConfigData;
                    timezonesToSend.Add(item);
                    var nameDevice = names.Find(t => UidHelper.GetDeviceNumber(t.DeviceUid) == timezoneNo);
                    item.Name = nameDevice?.ConfigData;
                }
            }

            if (TcUtility.IsNACModel(_nodeType))
            {
                foreach (TimezoneQueryData item in timezonesToSend)
                {
                    ErrorCode erc = await SendNacTimezoneController(item);
                    if (erc != ErrorCode.NoError)
                    {
                        // NAC results are always published under the requesting message's UID,
                        // even when the whole set is being sent.
                        Bus.Publish(new DeviceConfigResultMessage(_msg.DeviceUid, new ErrorInfo() { ErrorCode = erc.GetHashCode() }));
                        _logger.LogError($"Error sending timezone {item.Address} for controller {_controllerId}: {erc}");
                    }
                    else
                    {
                        Bus.Publish(new DeviceConfigResultMessage(_msg.DeviceUid));
                        _logger.LogInformation($"Sent timezone {item.Address} for controller {_controllerId}");
                    }
                }
            }
            else
            {
                if (timezoneNo == 0)
                {
                    // A full resend to a non-NAC panel also sends every soft timezone after the
                    // regular ones. Each relay's ConfigData is parsed as an integer, and
                    // Convert.ToInt32 throws if the text is not numeric.
                    foreach (var item in softRelays)
                    {
                        timezonesToSend.Add(new TimezoneQueryData
                        {
                            Address = UidHelper.GetDeviceNumber(item.DeviceUid),
                            SoftTimezoneRelay = Convert.ToInt32(item.ConfigData)
                        });
                    }
                }
                else
                {
                    if (TcUtility.IsSoftTimezoneRange(timezoneNo))
                    {
                        // This is a soft timezone
                        var softTimezoneDevice = softRelays.Find(t => UidHelper.GetDeviceNumber(t.DeviceUid) == timezoneNo);
                        if (softTimezoneDevice != null)
                        {
                            // Clearing first drops any regular timezone entry picked up for the
                            // same number, so only the soft timezone packet is sent.
                            timezonesToSend.Clear();
                            timezonesToSend.Add(new TimezoneQueryData()
                            {
                                Address = timezoneNo,
                                SoftTimezoneRelay = Convert.ToInt32(softTimezoneDevice.ConfigData)
                            });
                        }
                        else
                        {
                            _logger.LogError($"Soft Timezone {timezoneNo} not found in DB for controller {_controllerId}");
                            timezonesToSend.Clear();
                        }
                    }
                }

                foreach (TimezoneQueryData item in timezonesToSend)
                {
                    ErrorCode erc = await SendTimezoneController(item);
                    if (erc != ErrorCode.NoError)
                    {
                        // Failures are published under the requesting UID, while successes below
                        // are published under a UID rebuilt from the item's own type and address.
                        Bus.Publish(new DeviceConfigResultMessage(_msg.DeviceUid, new ErrorInfo() { ErrorCode = erc.GetHashCode() }));
                        _logger.LogError($"Error sending timezone/soft timezone {item.Address} for controller {_controllerId}: {erc}");
                    }
                    else
                    {
                        if (item.SoftTimezoneRelay.HasValue)
                        {
                            Bus.Publish(new DeviceConfigResultMessage(UidHelper.BuildDeviceUid(DeviceType.SoftTimezoneConfig, _controllerId, item.Address)));
                        }
                        else
                        {
                            Bus.Publish(new DeviceConfigResultMessage(UidHelper.BuildDeviceUid(DeviceType.TimezoneConfig, _controllerId, item.Address)));
                        }

                        _logger.LogInformation($"Sent timezone/soft timezone {item.Address} for controller {_controllerId}");
                    }
                }
            }

            return ErrorCode.NoError;
        }

        /// <summary>
        /// Payload: subheader, the address as two bytes low byte first (300 gives 0x2C, 0x01), then
        /// the segment bytes. A timezone with no segments sends nothing and counts as success.
        /// </summary>
        private async Task<ErrorCode> SendNacTimezoneController(TimezoneQueryData timezoneQueryData)
        {
            var segments = BuildTimezoneSegments(timezoneQueryData);
            if (!segments.IsNullOrEmpty())
            {
                var data = new List<byte>()
                {
                    (byte)GalbevexProtocol.SubHeader.SendTimezonesToController,
                    (byte)timezoneQueryData.Address,
                    (byte)(timezoneQueryData.Address >> 8)
                };
                data.AddRange(segments);

                return await SendPayload(GalbevexProtocol.Header.NetAppCommand, data);
            }

            return ErrorCode.NoError;
        }

        /// <summary>
        /// Each segment adds six bytes: start hour, start minute, end hour, end minute, days,
        /// holiday types. Empty ConfigData logs a warning and yields an empty list; a null Segments
        /// list yields an empty list with no warning.
        /// </summary>
        private List<byte> BuildTimezoneSegments(TimezoneQueryData timezoneQueryData)
        {
            List<byte> data = new List<byte>();
            int segmentCount = 0;
            if (!string.IsNullOrEmpty(timezoneQueryData.ConfigData))
            {
                TimezoneData timezonesData = JsonSerializer.Deserialize<TimezoneData>(timezoneQueryData.ConfigData);
                if (timezonesData.Segments != null)
                {
                    foreach (TimezoneSegment segment in timezonesData.Segments)
                    {
                        data.Add(segment.StartHour);
                        data.Add(segment.StartMinute);
                        data.Add(segment.EndHour);
                        data.Add(segment.EndMinute);
                        data.Add(segment.SegmentDays);
                        data.Add(segment.HolidayTypes);

                        // The count is checked after the segment is appended, so the loop stops
                        // once a ninth segment is written, giving at most 54 bytes.
                        if (++segmentCount > 8)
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

            return data;
        }

        /// <summary>
        /// Addresses in the regular timezone range become StdSendTimezone packets: header, length,
        /// one address byte, segments. Two segments give a length of 1 + 12 = 13. Anything else is
        /// treated as a soft timezone.
        /// </summary>
        private async Task<ErrorCode> SendTimezoneController(TimezoneQueryData timezoneQueryData)
        {
            ErrorCode erc = ErrorCode.NoError;
            List<byte> dlMessageData = new List<byte>();
            if (TcUtility.IsTimezoneRange(timezoneQueryData.Address))
            {
                var segments = BuildTimezoneSegments(timezoneQueryData);
                // A regular timezone with no segments leaves dlMessageData empty, so nothing is
                // sent and NoError is returned.
                if (!segments.IsNullOrEmpty())
                {
                    List<byte> data = new List<byte>();
                    data.Add((byte)timezoneQueryData.Address);
                    data.AddRange(segments);
                    dlMessageData.Add((int)GalbevexProtocol.Header.StdSendTimezone);
                    dlMessageData.Add((byte)data.Count); //len
                    dlMessageData.AddRange(data);
                }
            }
            else
            {
                List<byte> data = new List<byte>();
                data.Add((byte)timezoneQueryData.Address);
                // A missing relay value becomes 0. The value goes out as two bytes, low byte
                // first, so 0x0105 gives 0x05, 0x01 and a length of 3.
                int value = timezoneQueryData.SoftTimezoneRelay.GetValueOrDefault();
                data.Add((byte)value);
                data.Add((byte)(value >> 8));
                dlMessageData.Add((int)GalbevexProtocol.Header.StdSendSoftTimezone);
                dlMessageData.Add((byte)data.Count); //len
                dlMessageData.AddRange(data);
            }

            if (dlMessageData.Count > 0)
            {
                erc = await SendPacketToController(dlMessageData);
            }

            return erc;
        }

        protected override int GetNacRecordSize()
        {
            return 2;
        }
    }
}
