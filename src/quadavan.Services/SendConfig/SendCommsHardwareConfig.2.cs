/*
 * Turns a JSON group of comms-hardware settings into control-panel packets, each framed as a
 * ControlPanel header byte, a payload-length byte and a payload that starts with the interface
 * location. EncodeConfigDataAsync stores the interface type in _interfaceType. It then picks the
 * Discovery layout for Discovery panels at version 200 or above, and the Chplus layout otherwise.
 * The Chplus builders read _interfaceType, so it must be set before they run. Inherited state
 * (_msg, _nodeType, _versionNumber, _deviceEnabled) supplies the device UID, panel model, version
 * and enabled flag. SendDeleteConfig clears an interface with a two-byte payload.
 */
using System.Text.Json;
using Abp.Collections.Extensions;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.ServiceCore.Shared;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.SendConfig
{
    [Config(DeviceType.CommsHardware)]
    class SendCommsHardwareConfig : SendBaseConfig
    {
        /// <summary>
        /// Interface type from the last deserialized group, written as the second payload byte of
        /// the on-board, RS232/Ethernet/WiFi and SIM packets.
        /// </summary>
        byte _interfaceType;

        public SendCommsHardwareConfig(ICommsConnection commsConnection) : base(commsConnection)
        {

        }

        protected override Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
        {
            IList<byte[]> hwPackets = new List<byte[]>();

            CommsHardwareGroupData commsHardwarePacket
                = JsonSerializer.Deserialize<CommsHardwareGroupData>(configData);

            // A JSON null payload deserializes to null, and the method then returns an empty
            // packet list instead of throwing.
            if (commsHardwarePacket != null)
            {
                _interfaceType = commsHardwarePacket.InterfaceType;

                // The device number in the UID is the interface location; it selects which
                // settings are encoded and becomes the first payload byte.
                int location = UidHelper.GetDeviceNumber(_msg.DeviceUid);

                // Both conditions are needed, so a Discovery panel below version 200 still gets
                // the Chplus layout.
                if (_nodeType == PanelModel.Discovery && _versionNumber >= 200)
                {
                    DecodeDiscoveryInterfaceSettings(hwPackets, commsHardwarePacket, location);
                }
                else
                {
                    DecodeChplusInterfaceSettings(hwPackets, commsHardwarePacket, location);
                }
            }

            return Task.FromResult<IList<byte[]>>(hwPackets);
        }

        /// <summary>
        /// Adds packets only for settings that match the location. SIM data yields a GSM packet at
        /// the Gsm location. WiFi, serial and on-board data each yield a packet at the Ethernet
        /// location, appended in that order, so one Ethernet interface can produce up to three
        /// packets. Any other location produces nothing.
        /// </summary>
        private void DecodeDiscoveryInterfaceSettings(IList<byte[]> packets, CommsHardwareGroupData commsHardwarePacket, int location)
        {
            if ((!commsHardwarePacket.SimsData.IsNullOrEmpty()) && location == ((int)GalbevexProtocol.InterfaceLocation.Gsm))
            {
                byte[] gsmPacket = DecodeDiscoveryGsmInterfaceSettings(commsHardwarePacket);
                if(gsmPacket != null)
                {
                    packets.Add(gsmPacket);
                }
            }

            if ((commsHardwarePacket.DiscoveryWifiData != null) && location == (int)GalbevexProtocol.InterfaceLocation.Ethernet)
            {
                byte[] wifiPacket = DecodeDiscoveryWifiInterfaceSettings(commsHardwarePacket, location);
                if (wifiPacket != null)
                {
                    packets.Add(wifiPacket);
                }
            }

            if ((commsHardwarePacket.RS232EthernetWifiData != null) && location == (int)GalbevexProtocol.InterfaceLocation.Ethernet)
            {
                byte[] serialPacket = DecodeDiscoverySerialInterfaceSettings(commsHardwarePacket, location);
                if (serialPacket != null)
                {
                    packets.Add(serialPacket);
                }
            }

            if ((commsHardwarePacket.OnBoardData != null) && location == (int)GalbevexProtocol.InterfaceLocation.Ethernet)
            {
                byte[] ethernetPacket = DecodeDiscoveryEthernetInterfaceSettings(commsHardwarePacket, location);
                if (ethernetPacket != null)
                {
                    packets.Add(ethernetPacket);
                }
            }
        }

        /// <summary>
        /// Payload is the location, the Ethernet sub-type, flags, IP, gateway, netmask, a 16-length
        /// name passed through the filtering string writer, then two DNS addresses. Returns null
        /// when the on-board settings are missing, and the caller skips that null.
        /// </summary>
        private byte[] DecodeDiscoveryEthernetInterfaceSettings(CommsHardwareGroupData commsHardwarePacket, int location)
        {

            if (commsHardwarePacket == null || commsHardwarePacket.OnBoardData == null)
            {
                return null;
            }

            List<byte> data = new List<byte>() {
                (byte)location,
                (byte)GalbevexProtocol.Discovery.Ethernet
            };

            OnBoardInterfaceSettingsData onBoardData = commsHardwarePacket.OnBoardData;
            data.Add(onBoardData.EthernetFlags);
            TcUtility.AddIPAddress(data, onBoardData.IPAddress);
            TcUtility.AddIPAddress(data, onBoardData.GatewayIP);
            TcUtility.AddIPAddress(data, onBoardData.Netmask);
            TcUtility.AddStringWithFilter(data, onBoardData.EthernetName, 16);
            TcUtility.AddIPAddress(data, onBoardData.Dns1IP);
            TcUtility.AddIPAddress(data, onBoardData.Dns2IP);

            // The length byte counts the payload only; the header and length bytes themselves are
            // excluded.
            List<byte> config = new List<byte>() {
                (byte)GalbevexProtocol.Header.ControlPanel,
                (byte)data.Count
            };
            config.AddRange(data);

            return config.ToArray();
        }

        /// <summary>
        /// Shortest Discovery packet: location, serial sub-type, port rate and options, so the
        /// length byte is 4.
        /// </summary>
        private byte[] DecodeDiscoverySerialInterfaceSettings(CommsHardwareGroupData commsHardwarePacket, int location)
        {
            if (commsHardwarePacket == null || commsHardwarePacket.RS232EthernetWifiData == null)
            {
                return null;
            }

            List<byte> data = new List<byte>() {
                (byte)location,
                (byte)GalbevexProtocol.Discovery.Serial
            };

            RS232EthernetWifiInterfaceSettingsData onSerialData = commsHardwarePacket.RS232EthernetWifiData;
            data.Add(onSerialData.SerialPortRate);
            data.Add(onSerialData.SerialOptions);

            List<byte> config = new List<byte>() {
                (byte)GalbevexProtocol.Header.ControlPanel,
                (byte)data.Count
            };
            config.AddRange(data);

            return config.ToArray();
        }

        /// <summary>
        /// Writes the ad-hoc block and then the infrastructure block, each with SSID and password
        /// in 32-length string fields and a security byte. The infrastructure block adds a gateway
        /// and two DNS addresses that the ad-hoc block lacks.
        /// </summary>
        private byte[] DecodeDiscoveryWifiInterfaceSettings(CommsHardwareGroupData commsHardwarePacket, int location)
        {
            if (commsHardwarePacket == null || commsHardwarePacket.DiscoveryWifiData == null)
            {
                return null;
            }

            List<byte> data = new List<byte>() {
                (byte)location,
                (byte)GalbevexProtocol.Discovery.Wifi
            };

            DiscoveryWifiInterfaceSettingsData onWifiData = commsHardwarePacket.DiscoveryWifiData;
            data.Add(onWifiData.Flags);
            TcUtility.AddString(data, onWifiData.AdHocSSID, 32);
            TcUtility.AddString(data, onWifiData.AdHocPassword, 32);
            data.Add(onWifiData.AdHocSecurity);
            TcUtility.AddIPAddress(data, onWifiData.AdHocBaseIPAddress);
            TcUtility.AddIPAddress(data, onWifiData.AdHocNetmask);
            TcUtility.AddString(data, onWifiData.InfrastructureSSID, 32);
            TcUtility.AddString(data, onWifiData.InfrastructurePassword, 32);
            data.Add(onWifiData.InfrastructureSecurity);
            TcUtility.AddIPAddress(data, onWifiData.InfrastructureBaseIPAddress);
            TcUtility.AddIPAddress(data, onWifiData.InfrastructureNetmask);
            TcUtility.AddIPAddress(data, onWifiData.InfrastructureGatewayIP);
            TcUtility.AddIPAddress(data, onWifiData.InfrastructureDns1IP);
            TcUtility.AddIPAddress(data, onWifiData.InfrastructureDns2IP);

            List<byte> config = new List<byte>() {
                (byte)GalbevexProtocol.Header.ControlPanel,
                (byte)data.Count
            };
            config.AddRange(data);

            return config.ToArray();
        }

        /// <summary>
        /// At the on-board input location only on-board settings are sent. At any other location
        /// RS232/Ethernet/WiFi settings take priority: SIM data is encoded only when they are
        /// absent, and then each SIM becomes its own packet.
        /// </summary>
        private void DecodeChplusInterfaceSettings(IList<byte[]> packets, CommsHardwareGroupData commsHardwarePacket, int location)
        {
            if (location == (int)GalbevexProtocol.InterfaceLocation.OnBoardInput)
            {
                if (commsHardwarePacket.OnBoardData != null)
                {
                    packets.Add(DecodeOnBoardInterfaceSettings(commsHardwarePacket.OnBoardData));
                }
            }
            else
            {
                if (commsHardwarePacket.RS232EthernetWifiData != null)
                {
                    packets.Add(DecodeRS232EthernetWifiInterfaceSettings(commsHardwarePacket.RS232EthernetWifiData));
                }
                else if (commsHardwarePacket.SimsData != null)
                {
                    foreach (byte[] packet in DecodeSimInterfaceSettings(commsHardwarePacket.SimsData, _deviceEnabled))
                    {
                        packets.Add(packet);
                    }
                }
            }
        }

        /// <summary>
        /// Chplus on-board packet: device number, interface type, then modem, serial, USB and
        /// Ethernet settings with the IP addresses and a 16-length Ethernet name. The device number
        /// is read again from the message UID, so it equals the location the caller tested.
        /// </summary>
        private byte[] DecodeOnBoardInterfaceSettings(OnBoardInterfaceSettingsData onBoardData)
        {
            List<byte> data = new List<byte>();

            int deviceNumber = UidHelper.GetDeviceNumber(_msg.DeviceUid);
            data.Add((byte)deviceNumber);

            data.Add(_interfaceType);
            data.Add(onBoardData.ModemFlags);
            data.Add(onBoardData.SerialPortRate);
            data.Add(onBoardData.SerialOptions);
            data.Add(onBoardData.USBFlags);
            data.Add(onBoardData.EthernetFlags);
            TcUtility.AddIPAddress(data, onBoardData.IPAddress);
            TcUtility.AddIPAddress(data, onBoardData.GatewayIP);
            TcUtility.AddIPAddress(data, onBoardData.Netmask);
            TcUtility.AddString(data, onBoardData.EthernetName, 16);
            TcUtility.AddIPAddress(data, onBoardData.Dns1IP);
            TcUtility.AddIPAddress(data, onBoardData.Dns2IP);

            List<byte> config = new List<byte>() {
                (byte)GalbevexProtocol.Header.ControlPanel,
                (byte)data.Count
            };
            config.AddRange(data);

            return config.ToArray();
        }

        /// <summary>
        /// Chplus packet for combined RS232, on-board Ethernet and WiFi settings. After the device
        /// number and interface type come the serial settings, the on-board address block, the WiFi
        /// address block, then SSID and passphrase in 32- and 64-length string fields.
        /// </summary>
        private byte[] DecodeRS232EthernetWifiInterfaceSettings(RS232EthernetWifiInterfaceSettingsData rs232EthernetWifiData)
        {
            List<byte> data = new List<byte>();

            int deviceNumber = UidHelper.GetDeviceNumber(_msg.DeviceUid);
            data.Add((byte)deviceNumber);

            data.Add(_interfaceType);
            data.Add(rs232EthernetWifiData.SerialPortRate);
            data.Add(rs232EthernetWifiData.SerialOptions);
            data.Add(rs232EthernetWifiData.SerialOptions);
            data.Add(rs232EthernetWifiData.OnBoardEthernetFlags);
            TcUtility.AddIPAddress(data, rs232EthernetWifiData.OnBoardIPAddress);
            TcUtility.AddIPAddress(data, rs232EthernetWifiData.OnBoardGatewayIP);
            TcUtility.AddIPAddress(data, rs232EthernetWifiData.OnBoardNetmask);
            data.Add(rs232EthernetWifiData.WifiEthernetFlags);
            TcUtility.AddIPAddress(data, rs232EthernetWifiData.WifiIPAddress);
            TcUtility.AddIPAddress(data, rs232EthernetWifiData.WifiGatewayIP);
            TcUtility.AddIPAddress(data, rs232EthernetWifiData.WifiNetmask);
            TcUtility.AddString(data, rs232EthernetWifiData.WifiSSID, 32);
            TcUtility.AddString(data, rs232EthernetWifiData.WifiPassphrase, 64);

            List<byte> config = new List<byte>() {
                (byte)GalbevexProtocol.Header.ControlPanel,
                (byte)data.Count
            };
            config.AddRange(data);

            return config.ToArray();
        }

        /// <summary>
        /// Builds one packet per SIM, each repeating the device number and interface type before
        /// the SIM number, so an empty list gives no packets.
        /// </summary>
        private IList<byte[]> DecodeSimInterfaceSettings(List<SimSettingData> simsData, bool? enabled)
        {
            IList<byte[]> simPackets = new List<byte[]>();

            foreach (SimSettingData simPacket in simsData)
            {
                List<byte> data = new List<byte>();

                int deviceNumber = UidHelper.GetDeviceNumber(_msg.DeviceUid);
                data.Add((byte)deviceNumber);

                data.Add(_interfaceType);
                data.Add(simPacket.SimNumber);

                // Replaces a null PIN with an empty string on the input object itself, so the
                // length prefix becomes 0 and the BCD step gets an empty string.
                if (simPacket.SimPIN == null)
                {
                    simPacket.SimPIN = "";
                }

                // Each variable field is prefixed by its character count cast to a byte, so counts
                // above 255 wrap. For the PIN it is the digit count handed to ConvertStrToBCD.
                int length = simPacket.SimPIN.Length;
                data.Add((byte)length);
                data.AddRange(TcUtility.ConvertStrToBCD(simPacket.SimPIN, length, true));

                length = simPacket.SimAPN.Length;
                data.Add((byte)length);
                TcUtility.AddString(data, simPacket.SimAPN, length);

                length = simPacket.SimUsername.Length;
                data.Add((byte)length);
                TcUtility.AddString(data, simPacket.SimUsername, length);

                // The password is stored encrypted; a null decryption result is sent as a zero
                // length with no password bytes.
                string decryptedPassword = CryptoPrivate.DecryptCypherText(simPacket.SimPassword);
                if (decryptedPassword != null)
                {
                    length = decryptedPassword.Length;
                    data.Add((byte)length);
                    TcUtility.AddString(data, decryptedPassword, length);
                }
                else
                {
                    data.Add(0);
                }

                data.Add(simPacket.SimAuthentication);
                // Only a true flag sends 1; false and null both send 0.
                data.Add((byte)((enabled == true) ? 1 : 0));

                List<byte> config = new List<byte>() {
                    (byte)GalbevexProtocol.Header.ControlPanel,
                    (byte)data.Count
                };
                config.AddRange(data);

                simPackets.Add(config.ToArray());
            }

            return simPackets;
        }

        /// <summary>
        /// Discovery GSM packet: unlike the Chplus form, every SIM goes into a single packet after
        /// the device number and GSM sub-type, followed by five SIM-toggle bytes shared by all
        /// SIMs. The per-SIM fields use the same length-prefixed layout as
        /// DecodeSimInterfaceSettings but carry no SIM number.
        /// </summary>
        private byte[] DecodeDiscoveryGsmInterfaceSettings(CommsHardwareGroupData gsmData)
        {
            // Null is returned only when there are no SIMs and the interface is not a modem; the
            // caller already requires a non-empty SIM list.
            if (gsmData.SimsData.IsNullOrEmpty() && gsmData.InterfaceType != (byte)GalbevexProtocol.HWInterfaceType.Modem)
            {
                return null;
            }

            List<byte> data = new List<byte>();

            int deviceNumber = UidHelper.GetDeviceNumber(_msg.DeviceUid);
            data.Add((byte)deviceNumber);
            data.Add((byte)GalbevexProtocol.Discovery.GSM);

            foreach (SimSettingData simPacket in gsmData.SimsData)
            {
                if (simPacket.SimPIN == null)
                {
                    simPacket.SimPIN = "";
                }

                int length = simPacket.SimPIN.Length;
                data.Add((byte)length);
                data.AddRange(TcUtility.ConvertStrToBCD(simPacket.SimPIN, length, true));

                length = simPacket.SimAPN.Length;
                data.Add((byte)length);
                TcUtility.AddString(data, simPacket.SimAPN, length);

                length = simPacket.SimUsername.Length;
                data.Add((byte)length);
                TcUtility.AddString(data, simPacket.SimUsername, length);

                string decryptedPassword = CryptoPrivate.DecryptCypherText(simPacket.SimPassword);
                if (decryptedPassword != null)
                {
                    length = decryptedPassword.Length;
                    data.Add((byte)length);
                    TcUtility.AddString(data, decryptedPassword, length);
                }
                else
                {
                    data.Add(0);
                }

                data.Add(simPacket.SimAuthentication);
            }

            // The toggle settings come once, after the last SIM.
            data.Add(gsmData.SimFlags);
            data.Add(gsmData.SimToggleFrequency);
            data.Add(gsmData.SimToggleDayOfWeek);
            data.Add(gsmData.SimToggleTimeHour);
            data.Add(gsmData.SimToggleTimeMinute);

            List<byte> config = new List<byte>() {
                (byte)GalbevexProtocol.Header.ControlPanel,
                (byte)data.Count
            };
            config.AddRange(data);

            return config.ToArray();
        }

        /// <summary>
        /// Deletes the interface at the UID's device number by sending a payload of that number and
        /// a zero byte. The ErrorCode comes from SendPacketToController.
        /// </summary>
        protected override Task<ErrorCode> SendDeleteConfig(string deviceUid)
        {
            int deviceNumber = UidHelper.GetDeviceNumber(deviceUid);

            List<byte> packet = new List<byte>() {
                (byte)GalbevexProtocol.Header.ControlPanel,
                (byte)2,
                (byte)deviceNumber,
                (byte)0,
            };

            return SendPacketToController(packet);
        }
    }
}
