/*
 * Reads communications-hardware settings from a panel controller and turns each reply packet into
 * a JSON snapshot of one shared group-data object. ExecuteCommandAsync picks a request path by
 * controller model and version. The PanelModel.Discovery path (version 200 or later) asks each
 * location for specific interface sub-headers. The other path sends header-plus-location requests
 * and, after a SIM 1 reply, a follow-up request for SIM 2. DecodePacket dispatches each reply on
 * its sub-header byte to a decoder, and each decoder writes its section into
 * _commsHardwareGroupData and serializes the whole object. After a successful pass over locations
 * 1 to 3, a panel query decides whether a memory-expander device record at address 4 is added or
 * removed.
 */
using static quadavan.ServiceCore.Shared.TecomProtocol;
using System.Net;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using quadavan.EntityFrameworkCore;
using quadavan.Entities;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Messages;
using quadavan.ServiceCommon.Shared;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.RetrieveConfig
{
    [Config(DeviceType.CommsHardware)]
    class RetrieveCommsHardwareConfig : RetrieveBaseConfig, IRetrieveCommand
    {
        /// <summary>
        /// Shared accumulator for every decoder. Each decoder replaces only its own section and
        /// then serializes the whole object, so within one location a later snapshot still carries
        /// sections decoded earlier. The location loops null the sections at the start of each
        /// location.
        /// </summary>
        CommsHardwareGroupData _commsHardwareGroupData = new CommsHardwareGroupData();
        /// <summary>
        /// Set by DecodeChPlusSimInterfaceSettingsData when a SIM 1 reply arrives.
        /// ExecuteCommandChPlusAsync reads it to send the three-byte SIM 2 request and clears it
        /// when that request is built.
        /// </summary>
        bool _buildSecondSimRequest = false;
        /// <summary>
        /// True when the requested range starts at 1 or lower and ends at 3 or higher; for example
        /// 1..3 or 0..5, but not 2..3. It is read only after a successful pass, to decide whether
        /// the memory-expander check runs.
        /// </summary>
        bool _isAll = false;

        public RetrieveCommsHardwareConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
            _header = Header.ComHardware;
        }

        public override async Task SetParameterAsync(RetrieveDeviceMsg msg)
        {
            await base.SetParameterAsync(msg);

            // Computed after the awaited base call, from the StartUid and EndUid device numbers in
            // _msg.
            _isAll = UidHelper.GetDeviceNumber(_msg.StartUid) <= 1 && UidHelper.GetDeviceNumber(_msg.EndUid) >= 3;
        }

        protected override string GetDeviceName(byte[] packet)
        {
            // Location 1 gives "CommsHardware-Onboard". Location 2 gives "CommsHardware-USB1" on a
            // Discovery panel at version 200 or later, otherwise "CommsHardware-Exp1", and
            // location 3 gives USB2 or Exp2 the same way. Any other location gives null.
            int location = GetCurrentRecord(packet);
            if (location == 1)
                return $"{DeviceType.CommsHardware}-Onboard";
            else if (location == 2 || location == 3)
                return $"{DeviceType.CommsHardware}-{((_controllerData.Model == PanelModel.Discovery && _controllerData.VersionNumber >= 200) ? "USB" : "Exp")}{location - 1}";
            else
                return null;
        }

        protected override string DecodePacket(byte[] packet)
        {
            // The sub-header is the byte at packet index 3. It is stored as InterfaceType before
            // the switch, so the serialized JSON records which layout was decoded. An unrecognised
            // sub-header still updates InterfaceType but returns an empty string.
            SubHeader subHeader = (SubHeader)TcUtility.GetByte(packet, 3, 0);
            _commsHardwareGroupData.InterfaceType = (byte)subHeader;
            string deviceConfig = string.Empty;
            switch (subHeader)
            {
                // These three sub-headers share one byte layout and therefore one decoder.
                case SubHeader.OnBoardCommsHardwareInterfaceSettingsData:
                case SubHeader.E4CommsHardwareInterfaceSettingsData:
                case SubHeader.Lp1200CommsHardwareInterfaceSettingsData:
                    deviceConfig = DecodeOnBoardInterfaceSettingsData(packet);
                    break;

                case SubHeader.RS232CommsHardwareInterfaceSettingsData:
                case SubHeader.EthernetCommsHardwareInterfaceSettingsData:
                case SubHeader.WiFiCommsHardwareInterfaceSettingsData:
                    // These three sub-headers share the serial, onboard Ethernet and Wi-Fi layout.
                    deviceConfig = DecodeRS232EthernetWifiInterfaceSettingsData(packet);
                    break;
                case SubHeader.GPRSCommsHardwareInterfaceSettingsData:
                case SubHeader.CHPlusCommsHardwareInterfaceSettingsData:
                case SubHeader.CHPlus3GCommsHardwareInterfaceSettingsData:
                    // All three SIM-based sub-headers carry one SIM per packet, so they can
                    // require a second request for SIM 2.
                    deviceConfig = DecodeChPlusSimInterfaceSettingsData(packet);
                    break;

                case SubHeader.Discovery4GCommsHardwareInterfaceSettingsData:
                    deviceConfig = DecodeDiscovery4GInterfaceSettingsData(packet);
                    break;
                case SubHeader.DiscoveryWifiCommsHardwareInterfaceSettingsData:
                    deviceConfig = DecodeDiscoveryWifiInterfaceSettingsData(packet);
                    break;
                case SubHeader.DiscoverySerialCommsHardwareInterfaceSettingsData:
                    deviceConfig = DecodeDiscoverySerialInterfaceSettingsData(packet);
                    break;
                case SubHeader.DiscoveryEthernetCommsHardwareInterfaceSettingsData:
                    deviceConfig = DecodeDiscoveryEthernetInterfaceSettingsData(packet);
                    break;
            }

            return deviceConfig;
        }

        string DecodeOnBoardInterfaceSettingsData(byte[] packet)
        {
            var config = new OnBoardInterfaceSettingsData();
            // Fields are read in order from OffsetHelper.DATA. The ref overloads advance offset
            // themselves, but GetName takes offset by value, so each fixed-width name is followed
            // by a manual advance of its width. Dropping one of those advances would shift every
            // field after it.
            int offset = OffsetHelper.DATA;

            config.ModemFlags = TcUtility.GetByte(packet, ref offset, 0);
            config.SerialPortRate = TcUtility.GetByte(packet, ref offset, 0);
            config.SerialOptions = TcUtility.GetByte(packet, ref offset, 0);
            config.USBFlags = TcUtility.GetByte(packet, ref offset, 0);
            config.EthernetFlags = TcUtility.GetByte(packet, ref offset, 0);
            config.IPAddress = TcUtility.GetIpAddress(packet, ref offset);
            config.GatewayIP = TcUtility.GetIpAddress(packet, ref offset);
            config.Netmask = TcUtility.GetIpAddress(packet, ref offset);
            config.EthernetName = TcUtility.GetName(packet, offset, 16); offset += 16;
            config.Dns1IP = TcUtility.GetIpAddress(packet, ref offset);
            config.Dns2IP = TcUtility.GetIpAddress(packet, ref offset);

            _commsHardwareGroupData.OnBoardData = config;

            return JsonSerializer.Serialize(_commsHardwareGroupData);
        }

        string DecodeRS232EthernetWifiInterfaceSettingsData(byte[] packet)
        {
            var config = new RS232EthernetWifiInterfaceSettingsData();
            int offset = OffsetHelper.DATA;

            config.SerialPortRate = TcUtility.GetByte(packet, ref offset, 0);
            config.SerialOptions = TcUtility.GetByte(packet, ref offset, 0);
            config.OnBoardEthernetFlags = TcUtility.GetByte(packet, ref offset, 0);
            config.OnBoardIPAddress = TcUtility.GetIpAddress(packet, ref offset);
            config.OnBoardGatewayIP = TcUtility.GetIpAddress(packet, ref offset);
            config.OnBoardNetmask = TcUtility.GetIpAddress(packet, ref offset);
            config.WifiEthernetFlags = TcUtility.GetByte(packet, ref offset, 0);
            config.WifiIPAddress = TcUtility.GetIpAddress(packet, ref offset);
            config.WifiGatewayIP = TcUtility.GetIpAddress(packet, ref offset);
            config.WifiNetmask = TcUtility.GetIpAddress(packet, ref offset);
            config.WifiSSID = TcUtility.GetName(packet, offset, 32); offset += 32;
            // This is the last field, so offset is not advanced.
            config.WifiPassphrase = TcUtility.GetName(packet, offset, 32);

            _commsHardwareGroupData.RS232EthernetWifiData = config;

            return JsonSerializer.Serialize(_commsHardwareGroupData);
        }

        SimSettingData GetSimSettingData(byte[] packet, ref int offset)
        {
            // Each of the four fields is length-prefixed: one length byte, then that many bytes.
            // For example, an APN length byte of 8 makes the APN read 8 bytes, and offset moves 9
            // bytes in total.
            var config = new SimSettingData();

            byte len = TcUtility.GetByte(packet, ref offset, 0);
            // The PIN is BCD-encoded; GetBCDPin takes the length byte and advances offset through
            // ref.
            config.SimPIN = TcUtility.GetBCDPin(packet, ref offset, len);
            len = TcUtility.GetByte(packet, ref offset, 0);
            config.SimAPN = TcUtility.GetName(packet, offset, len); offset += len;
            len = TcUtility.GetByte(packet, ref offset, 0);
            config.SimUsername = TcUtility.GetName(packet, offset, len); offset += len;
            len = TcUtility.GetByte(packet, ref offset, 0);
            // The password is stored in its CryptoPrivate.Encrypt form, so the SIM object and the
            // serialized JSON never hold the value as read from the packet.
            config.SimPassword = CryptoPrivate.Encrypt(TcUtility.GetName(packet, offset, len)); offset += len;

            return config;
        }

        string DecodeChPlusSimInterfaceSettingsData(byte[] packet)
        {
            int offset = OffsetHelper.DATA;

            // The first data byte names the SIM this packet describes.
            byte simNumber = TcUtility.GetByte(packet, ref offset, 0);
            var config = GetSimSettingData(packet, ref offset);
            config.SimNumber = simNumber;
            // Only SIM 1 asks for a follow-up request; a SIM 2 reply leaves the flag false.
            _buildSecondSimRequest = simNumber == 0x01;

            // The authentication and enable bytes are optional trailers. On a shorter packet
            // SimAuthentication keeps its default and _deviceEnabled keeps its previous value.
            if (offset < packet.Length)
            {
                config.SimAuthentication = TcUtility.GetByte(packet, ref offset, 0);

                byte enabled = TcUtility.GetByte(packet, ref offset, 0);
                // Only bit 0 of the enable byte decides whether the device is enabled.
                _deviceEnabled = (enabled & 0x01) > 0;
            }

            if (_commsHardwareGroupData.SimsData == null) _commsHardwareGroupData.SimsData = new List<SimSettingData>();
            // A SIM 1 reply returns null instead of JSON. The later SIM 2 reply of the same
            // location then serializes a list that already holds both entries, because the list is
            // only reset between locations.
            if (simNumber == 0x01)
            {
                _commsHardwareGroupData.SimsData.Add(config);
                return null;
            }
            else
            {
                _commsHardwareGroupData.SimsData.Add(config);
                return JsonSerializer.Serialize(_commsHardwareGroupData);
            }
        }

        string DecodeDiscovery4GInterfaceSettingsData(byte[] packet)
        {
            // One packet carries both SIMs back to back, so SIM numbers 1 and 2 are assigned here,
            // not read from the packet.
            if (_commsHardwareGroupData.SimsData == null) _commsHardwareGroupData.SimsData = new List<SimSettingData>();

            int offset = OffsetHelper.DATA;

            var simData = GetSimSettingData(packet, ref offset);
            simData.SimNumber = 0x01;
            _commsHardwareGroupData.SimsData.Add(simData);
            // The object is already in the list, and assigning it afterwards still updates the
            // listed entry because the list holds the reference.
            simData.SimAuthentication = TcUtility.GetByte(packet, ref offset, 0);

            simData = GetSimSettingData(packet, ref offset);
            simData.SimNumber = 0x02;
            _commsHardwareGroupData.SimsData.Add(simData);
            simData.SimAuthentication = TcUtility.GetByte(packet, ref offset, 0);

            // The trailing flags byte is used twice: bit 0 sets _deviceEnabled, and the whole byte
            // is kept as SimFlags. Four schedule bytes follow it.
            byte enabled = TcUtility.GetByte(packet, ref offset, 0);
            _deviceEnabled = (enabled & 0x01) > 0;

            _commsHardwareGroupData.SimFlags = enabled;
            _commsHardwareGroupData.SimToggleFrequency = TcUtility.GetByte(packet, ref offset, 0);
            _commsHardwareGroupData.SimToggleDayOfWeek = TcUtility.GetByte(packet, ref offset, 0);
            _commsHardwareGroupData.SimToggleTimeHour = TcUtility.GetByte(packet, ref offset, 0);
            _commsHardwareGroupData.SimToggleTimeMinute = TcUtility.GetByte(packet, ref offset, 0);

            return JsonSerializer.Serialize(_commsHardwareGroupData);
        }

        public async Task<ErrorCode> ExecuteCommandAsync()
        {
            ErrorCode erc = ErrorCode.NoError;

            // This uses the same model and version test as GetDeviceName, so the chosen request
            // path matches the USB or Exp naming.
            if (_controllerData.Model == PanelModel.Discovery && _controllerData.VersionNumber >= 200)
            {
                erc = await ExecuteCommandDiscoveryAsync();
            }
            else
            {
                erc = await ExecuteCommandChPlusAsync();
            }

            return erc;
        }

        async Task<ErrorCode> ExecuteCommandDiscoveryAsync()
        {

            ErrorCode erc = ErrorCode.NoError;

            int startRec = UidHelper.GetDeviceNumber(_msg.StartUid);
            var endRec = UidHelper.GetDeviceNumber(_msg.EndUid);

            // Locations run from the start to the end device number, both inclusive.
            for (int i = startRec; i <= endRec; ++i)
            {
                // Clearing the sections keeps one location's JSON free of interfaces decoded for
                // the previous location.
                _commsHardwareGroupData.OnBoardData = null;
                _commsHardwareGroupData.RS232EthernetWifiData = null;
                _commsHardwareGroupData.SimsData = null;
                _commsHardwareGroupData.DiscoveryWifiData = null;

                erc = await RetrieveDiscoveryInterfaces(i);
                // The first failing location stops the loop. Later locations are not requested,
                // and the expander check and completion event are skipped.
                if (erc != ErrorCode.NoError)
                    break;
            }

            if (erc == ErrorCode.NoError)
            {
                if (_isAll)
                {
                    await RetrieveMemoryExpanderConfigDataAsync();
                }
                RemoveRequestListNotInPanel();

                // The completion event is raised only when every location succeeded.
                await RaiseRetrievingEventAsync(EventCode.NoError, null);
            }

            return erc;
        }

        async Task<ErrorCode> ExecuteCommandChPlusAsync()
        {
            ErrorCode erc = ErrorCode.NoError;
            // For each location, the inner loop repeats while a reply was returned (not -1) and
            // start has not moved past the location. Trace for i = 1 and start = 1: a SIM 1 reply
            // returns 1 with the flag set, so start stays 1 and the loop runs again. That pass
            // sends [header, 1, 0x02] and clears the flag; the SIM 2 reply returns 1, start
            // becomes 2, and the loop exits.
            var startRec = UidHelper.GetDeviceNumber(_msg.StartUid);

            try
            {
                int endRec = UidHelper.GetDeviceNumber(_msg.EndUid);

                int start = startRec;
                for (int i = startRec; i <= endRec; i++)
                {
                    _commsHardwareGroupData.OnBoardData = null;
                    _commsHardwareGroupData.RS232EthernetWifiData = null;
                    _commsHardwareGroupData.SimsData = null;
                    _commsHardwareGroupData.DiscoveryWifiData = null;

                    int retrivedLocation;
                    do
                    {
                        var request = new List<byte>();

                        // The third byte 0x02 selects the second SIM. The flag is cleared here, so
                        // only one follow-up is sent for each SIM 1 reply.
                        if (_buildSecondSimRequest)
                        {
                            request.Add((byte)_header);
                            request.Add((byte)i);
                            request.Add(0x02);

                            _buildSecondSimRequest = false;
                        }
                        else
                        {
                            request.Add((byte)_header);
                            request.Add((byte)i);
                        }

                        retrivedLocation = await RetrieveConfigDataAsync(request);
                        // start is advanced only when no SIM 2 request is pending, so a pending
                        // request keeps the do-while running.
                        if (retrivedLocation != -1 && !_buildSecondSimRequest)
                        {
                            start = retrivedLocation + 1;
                        }
                    }
                    while (retrivedLocation != -1 && start <= i);
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the whole range with RetrieveConfigurationFailed, so the
                // expander check and the completion event do not run.
                erc = ErrorCode.RetrieveConfigurationFailed;
            }

            if (erc == ErrorCode.NoError)
            {
                if (_isAll)
                {
                    await RetrieveMemoryExpanderConfigDataAsync();
                }
                RemoveRequestListNotInPanel();
                await RaiseRetrievingEventAsync(EventCode.NoError, null);
            }

            return erc;
        }

        /// <summary>
        /// Errors here are caught inside this method and never change the code that
        /// ExecuteCommandAsync returns.
        /// </summary>
        async Task RetrieveMemoryExpanderConfigDataAsync()
        {
            try
            {
                var request = new List<byte>();
                // The panel query is the Panel header followed by 0x00.
                request.Add((byte)Header.Panel);
                request.Add(0x00);

                var response = await SendToController(request.ToArray());

                if (response == null)
                {
                    throw new Exception($"{ErrorCode.RetrieveConfigurationFailed}");
                }

                var packets = ParseResponsePacket(response);

                string deviceUid = null;
                if (packets.Count > 0)
                {
                    if (!IsValidResponse(request, packets.ElementAt(0)))
                    {
                        _logger?.LogError("Invadlid response. Request and response mismatched");
                        throw new Exception($"{ErrorCode.RetrieveConfigurationFailed}");
                    }

                    var packet = packets.ElementAt(0);
                    // The panel model is the byte at index 2 of the first packet.
                    var offset = 2;
                    PanelModel model = (PanelModel)TcUtility.GetByte(packet, offset, 0x00);
                    // The memory expander always uses address 4 under this controller, so the UID
                    // is built before the record is looked up.
                    deviceUid = UidHelper.BuildDeviceUid(DeviceType.CommsHardware, _controllerData.Id, 4);

                    // Only Lift16 and Lift32 panels touch the record; for other models any
                    // existing record is left as it is.
                    if (model == PanelModel.Lift16 || model == PanelModel.Lift32)
                    {
                        var device = await _dbContext.Devices.FirstOrDefaultAsync(x=>x.DeviceUid== deviceUid);

                        offset = OffsetHelper.DATA;
                        // A first data byte of 0x02 creates the record if it is absent. Any other
                        // value deletes an existing record.
                        if (TcUtility.GetByte(packet, offset, 0x00) == 0x02)
                        {
                            if (device == null)
                            {
                                device = new Device
                                {
                                    CreationTime = DateTime.Now,
                                    DeviceUid = deviceUid,
                                    ParentId = _controllerData.Id,
                                    Type = DeviceType.CommsHardware,
                                    Name = "Memory expander module",
                                    Address = 4,
                                    Enabled = true,
                                    RegionId = _controllerData.RegionId,
                                    SiteId = _controllerData.SiteId,
                                    TenantId = _controllerData.TenantId
                                };

                                _dbContext.Devices.Add(device);
                                // The device is saved before the region insert because the insert
                                // uses device.Id, which Entity Framework Core fills in when it
                                // saves a generated key.
                                _dbContext.SaveChanges();

                                #region Save region mapping
                                if (_controllerData.RegionId != null)
                                {
                                    // The raw insert goes through a separate context.
                                    // ExecuteSqlInterpolatedAsync sends the interpolated values as
                                    // SQL parameters.
                                    using var context = quadavanServiceDbContext.CreateDbContext();

                                    await context.Database.ExecuteSqlInterpolatedAsync($"insert into UmsRegionMap (MapType, PrimaryId, RegionId, CreationTime, CreatorUserId, LastModificationTime) values ({(byte)MapType.Device}, {device.Id}, {_controllerData.RegionId}, {DateTime.Now}, null, {DateTime.Now})");
                                    await context.SaveChangesAsync();
                                }
                                #endregion
                            }
                        }
                        else
                        {
                            if (device != null)
                            {
                                _dbContext.Devices.Remove(device);
                                _dbContext.SaveChanges();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {

            }
        }

        async Task<ErrorCode> RetrieveDiscoveryInterfaces(int i)
        {
            // Location 1 requests the onboard Ethernet and Serial interfaces, and locations 2 and
            // 3 request the four USB interfaces. Any other location sends nothing and reports
            // NoError.
            if (i == 0x01)
            {
                return await RetrieveDiscoveryOnboardInterfaces();
            }
            else if (i == 0x02 || i == 0x03)
            {
                return await RetrieveDiscoveryUsbInterfaces(i);
            }
            else
                return ErrorCode.NoError;

        }

        async Task<ErrorCode> RetrieveDiscoveryOnboardInterfaces()
        {
            ErrorCode erc;

            // Serial is requested only when the Ethernet request succeeded.
            erc = await RetrieveDiscoveryInterfaceAsync(0x01, (byte)SubHeader.DiscoveryEthernetCommsHardwareInterfaceSettingsData);
            if (erc == ErrorCode.NoError)
            {
                erc = await RetrieveDiscoveryInterfaceAsync(0x01, (byte)SubHeader.DiscoverySerialCommsHardwareInterfaceSettingsData);
            }
            return erc;
        }

        async Task<ErrorCode> RetrieveDiscoveryUsbInterfaces(int i)
        {
            ErrorCode erc = ErrorCode.NoError;

            // All four interface types are requested regardless of earlier results. The returned
            // code reports a failure if any of the requests failed.
            if (await RetrieveDiscoveryInterfaceAsync((byte)i, (byte)SubHeader.DiscoveryEthernetCommsHardwareInterfaceSettingsData) != ErrorCode.NoError) erc = ErrorCode.RetrieveConfigurationFailed;
            if (await RetrieveDiscoveryInterfaceAsync((byte)i, (byte)SubHeader.DiscoverySerialCommsHardwareInterfaceSettingsData) != ErrorCode.NoError) erc = ErrorCode.RetrieveConfigurationFailed;
            if (await RetrieveDiscoveryInterfaceAsync((byte)i, (byte)SubHeader.Discovery4GCommsHardwareInterfaceSettingsData) != ErrorCode.NoError) erc = ErrorCode.RetrieveConfigurationFailed;
            if (await RetrieveDiscoveryInterfaceAsync((byte)i, (byte)SubHeader.DiscoveryWifiCommsHardwareInterfaceSettingsData) != ErrorCode.NoError) erc = ErrorCode.RetrieveConfigurationFailed;

            return erc;
        }

        async Task<ErrorCode> RetrieveDiscoveryInterfaceAsync(byte location, byte interfaceType)
        {
            try
            {
                // The request is three bytes: header, location and sub-header. Success means only
                // that no exception was thrown; the value returned by RetrieveConfigDataAsync does
                // not affect the result.
                var request = new List<byte>();
                request.Add((byte)_header);
                request.Add(location);
                request.Add(interfaceType);
                var retrivedLocation = await RetrieveConfigDataAsync(request);
            }
            catch (Exception ex)
            {
                return ErrorCode.RetrieveConfigurationFailed;
            }

            return ErrorCode.NoError;
        }

        string DecodeDiscoveryEthernetInterfaceSettingsData(byte[] packet)
        {
            // This reuses the onboard type but starts at EthernetFlags. ModemFlags,
            // SerialPortRate, SerialOptions and USBFlags are absent from this layout and keep
            // their defaults.
            var config = new OnBoardInterfaceSettingsData();
            int offset = OffsetHelper.DATA;

            config.EthernetFlags = TcUtility.GetByte(packet, ref offset, 0);
            config.IPAddress = TcUtility.GetIpAddress(packet, ref offset);
            config.GatewayIP = TcUtility.GetIpAddress(packet, ref offset);
            config.Netmask = TcUtility.GetIpAddress(packet, ref offset);
            config.EthernetName = TcUtility.GetName(packet, offset, 16); offset += 16;
            config.Dns1IP = TcUtility.GetIpAddress(packet, ref offset);
            config.Dns2IP = TcUtility.GetIpAddress(packet, ref offset);

            _commsHardwareGroupData.OnBoardData = config;

            return JsonSerializer.Serialize(_commsHardwareGroupData);
        }

        string DecodeDiscoverySerialInterfaceSettingsData(byte[] packet)
        {
            // Only the two serial bytes are present, so the onboard-Ethernet and Wi-Fi members
            // stay at their defaults.
            var config = new RS232EthernetWifiInterfaceSettingsData();
            int offset = OffsetHelper.DATA;

            config.SerialPortRate = TcUtility.GetByte(packet, ref offset, 0);
            config.SerialOptions = TcUtility.GetByte(packet, ref offset, 0);

            _commsHardwareGroupData.RS232EthernetWifiData = config;

            return JsonSerializer.Serialize(_commsHardwareGroupData);
        }

        string DecodeDiscoveryWifiInterfaceSettingsData(byte[] packet)
        {
            // The layout has an ad hoc block and then an infrastructure block. Each SSID and
            // password is a fixed 32-byte field that is advanced by hand, as in the other
            // decoders.
            var config = new DiscoveryWifiInterfaceSettingsData();
            int offset = OffsetHelper.DATA;

            config.Flags = TcUtility.GetByte(packet, ref offset, 0);
            config.AdHocSSID = TcUtility.GetName(packet, offset, 32); offset += 32;
            config.AdHocPassword = TcUtility.GetName(packet, offset, 32); offset += 32;
            config.AdHocSecurity = TcUtility.GetByte(packet, ref offset, 0);
            config.AdHocBaseIPAddress = TcUtility.GetIpAddress(packet, ref offset);
            config.AdHocNetmask = TcUtility.GetIpAddress(packet, ref offset);
            config.InfrastructureSSID = TcUtility.GetName(packet, offset, 32); offset += 32;
            config.InfrastructurePassword = TcUtility.GetName(packet, offset, 32); offset += 32;
            config.InfrastructureSecurity = TcUtility.GetByte(packet, ref offset, 0);
            config.InfrastructureBaseIPAddress = TcUtility.GetIpAddress(packet, ref offset);
            config.InfrastructureNetmask = TcUtility.GetIpAddress(packet, ref offset);
            config.InfrastructureGatewayIP = TcUtility.GetIpAddress(packet, ref offset);
            config.InfrastructureDns1IP = TcUtility.GetIpAddress(packet, ref offset);
            config.InfrastructureDns2IP = TcUtility.GetIpAddress(packet, ref offset);

            _commsHardwareGroupData.DiscoveryWifiData = config;

            return JsonSerializer.Serialize(_commsHardwareGroupData);
        }
    }
}
