/*
 * Converts a JSON comms-hardware group into interface-settings frames for one device slot, taking
 * the slot number from the message UID. Discovery panels at version 200 or above go through the
 * Discovery builders, which choose frames by slot number; every other panel goes through the older
 * builders. Each builder returns a frame of PacketReceived.InterfaceSettings, a payload length
 * byte and the payload, and the list can hold zero, one or several frames. The older builders read
 * _interfaceType, so EncodeConfigDataAsync must set it before calling them. SendDeleteConfig
 * builds its own clearing frame and hands it to SendPacketToController.
 */
using Abp.Collections.Extensions;
using System.Text.Json;
using quadavan.ServiceCore.Shared;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.SendConfig
{
    [Config(DeviceType.CommsHardware)]
    class SendCommsHardwareConfig : SendBaseConfig
    {
        /// <summary>
        /// Interface type byte written into older-layout payloads. It starts at 0 and keeps the
        /// value from the last EncodeConfigDataAsync call that got non-null JSON.
        /// </summary>
        byte _interfaceType = 0;
        public SendCommsHardwareConfig(ICommsConnection commsConnection) : base(commsConnection)
        {

        }

        protected override Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
        {
            IList<byte[]> packets = new List<byte[]>();

            CommsHardwareGroupData commsHardwarePacket = JsonSerializer.Deserialize<CommsHardwareGroupData>(configData);
            // If the JSON deserializes to null, the list stays empty and no frame is produced.
            if (commsHardwarePacket != null)
            {
                _interfaceType = commsHardwarePacket.InterfaceType; //Comes from config set at upper level, to have it for sim setting
                // The device number serves as the location argument in both branches.
                int device = UidHelper.GetDeviceNumber(_msg.DeviceUid);

                // Both conditions must hold: a Discovery panel at version 150, or any other model
                // at any version, takes the older layout.
                if (_nodeType == PanelModel.Discovery && _versionNumber >= 200)
                {
                    DecodeDiscoveryInterfaceSettings(packets, commsHardwarePacket, device);
                }
                else
                {
                    DecodeChplusInterfaceSettings(packets, commsHardwarePacket, device);
                }
            }



            return Task.FromResult(packets);
        }
        /// <summary>
        /// Location 2 can yield up to three frames, in the order Wi-Fi, serial, Ethernet. Location
        /// 1 can yield serial and Ethernet frames, location 3 can yield only a GSM frame, and any
        /// other location yields none. Null builder results are dropped.
        /// </summary>
        void DecodeDiscoveryInterfaceSettings(IList<byte[]> packets, CommsHardwareGroupData commsHardwarePacket, int location)
        {
            if (!commsHardwarePacket.SimsData.IsNullOrEmpty() && location == 3) //Gsm card just represent with location 3
            {
                byte[] packet = DecodeDiscoveryGsmInterfaceSettings(commsHardwarePacket);
                if (packet != null)
                    packets.Add(packet);
            }

            if (commsHardwarePacket.DiscoveryWifiData != null && location == 2) //WiFi
            {
                byte[] packet = DecodeDiscoveryWifiInterfaceSettings(commsHardwarePacket, location);
                if (packet != null)
                    packets.Add(packet);
            }

            if (commsHardwarePacket.RS232EthernetWifiData != null && (location == 1 || location == 2)) //Serial
            {
                byte[] packet = DecodeDiscoverySerialInterfaceSettings(commsHardwarePacket, location);
                if (packet != null)
                    packets.Add(packet);
            }

            if (commsHardwarePacket.OnBoardData != null && (location == 1 || location == 2)) //Ethernet
            {
                byte[] packet = DecodeDiscoveryEthernetInterfaceSettings(commsHardwarePacket, location);
                if (packet != null)
                    packets.Add(packet);
            }
        }
        /// <summary>
        /// Returns null when the group or its on-board data is null. Otherwise it returns a frame
        /// holding the location, label 13, the Ethernet flags, IP, gateway and netmask, a name
        /// passed to AddStringWithFilter with length 16, and two DNS addresses.
        /// </summary>
        byte[] DecodeDiscoveryEthernetInterfaceSettings(CommsHardwareGroupData commsHardwarePacket, int location)
        {
            if (commsHardwarePacket != null && commsHardwarePacket.OnBoardData != null)
            {
                // Discovery payloads start with the location and a section label, not with the
                // device number and _interfaceType that the older builders write.
                List<byte> configDataPacket = new List<byte>() { (byte)location, 13 }; //13 for ethernet label 
                OnBoardInterfaceSettingsData onBoardData = commsHardwarePacket.OnBoardData;

                configDataPacket.Add(onBoardData.EthernetFlags);
                TcUtility.AddIPAddress(configDataPacket, onBoardData.IPAddress);
                TcUtility.AddIPAddress(configDataPacket, onBoardData.GatewayIP);
                TcUtility.AddIPAddress(configDataPacket, onBoardData.Netmask);
                TcUtility.AddStringWithFilter(configDataPacket, onBoardData.EthernetName, 16);
                TcUtility.AddIPAddress(configDataPacket, onBoardData.Dns1IP);
                TcUtility.AddIPAddress(configDataPacket, onBoardData.Dns2IP);

                List<byte> frame = new List<byte> { (byte)PacketReceived.InterfaceSettings, (byte)configDataPacket.Count };
                frame.AddRange(configDataPacket);
                return frame.ToArray();
            }
            return null;
        }
        byte[] DecodeDiscoverySerialInterfaceSettings(CommsHardwareGroupData commsHardwarePacket, int location)
        {
            if (commsHardwarePacket != null && commsHardwarePacket.RS232EthernetWifiData != null)
            {
                // The serial payload is four bytes (location, label 12, port rate, options), so
                // its length byte is always 4 and the frame is six bytes.
                List<byte> configDataPacket = new List<byte>() { (byte)location, 12 }; //12 for Serial label 
                RS232EthernetWifiInterfaceSettingsData rs232EthernetWifiData = commsHardwarePacket.RS232EthernetWifiData;

                configDataPacket.Add(rs232EthernetWifiData.SerialPortRate);
                configDataPacket.Add(rs232EthernetWifiData.SerialOptions);

                List<byte> frame = new List<byte> { (byte)PacketReceived.InterfaceSettings, (byte)configDataPacket.Count };
                frame.AddRange(configDataPacket);
                return frame.ToArray();
            }
            return null;
        }
        /// <summary>
        /// Returns null without Wi-Fi data. Otherwise it writes the ad-hoc block (flags, then SSID
        /// and password with length 32, a security byte, base IP and netmask), followed by the
        /// infrastructure block with the same string lengths plus a gateway and two DNS addresses.
        /// </summary>
        byte[] DecodeDiscoveryWifiInterfaceSettings(CommsHardwareGroupData commsHardwarePacket, int location)
        {
            if (commsHardwarePacket != null && commsHardwarePacket.DiscoveryWifiData != null)
            {
                List<byte> configDataPacket = new List<byte>() { (byte)location, 11 }; //11 for Wifi label 
                DiscoveryWifiInterfaceSettingsData discoveryWifiData = commsHardwarePacket.DiscoveryWifiData;

                configDataPacket.Add(discoveryWifiData.Flags);
                TcUtility.AddString(configDataPacket, discoveryWifiData.AdHocSSID, 32);
                TcUtility.AddString(configDataPacket, discoveryWifiData.AdHocPassword, 32);
                configDataPacket.Add(discoveryWifiData.AdHocSecurity);
                TcUtility.AddIPAddress(configDataPacket, discoveryWifiData.AdHocBaseIPAddress);
                TcUtility.AddIPAddress(configDataPacket, discoveryWifiData.AdHocNetmask);
                TcUtility.AddString(configDataPacket, discoveryWifiData.InfrastructureSSID, 32);
                TcUtility.AddString(configDataPacket, discoveryWifiData.InfrastructurePassword, 32);
                configDataPacket.Add(discoveryWifiData.InfrastructureSecurity);
                TcUtility.AddIPAddress(configDataPacket, discoveryWifiData.InfrastructureBaseIPAddress);
                TcUtility.AddIPAddress(configDataPacket, discoveryWifiData.InfrastructureNetmask);
                TcUtility.AddIPAddress(configDataPacket, discoveryWifiData.InfrastructureGatewayIP);
                TcUtility.AddIPAddress(configDataPacket, discoveryWifiData.InfrastructureDns1IP);
                TcUtility.AddIPAddress(configDataPacket, discoveryWifiData.InfrastructureDns2IP);

                List<byte> frame = new List<byte> { (byte)PacketReceived.InterfaceSettings, (byte)configDataPacket.Count };
                frame.AddRange(configDataPacket);
                return frame.ToArray();
            }
            return null;
        }

        /// <summary>
        /// Older layout: location 1 sends only on-board data. Any other location sends
        /// RS232/Ethernet/Wi-Fi data if present, else one frame per SIM; no SIM list sends
        /// nothing.
        /// </summary>
        void DecodeChplusInterfaceSettings(IList<byte[]> packets, CommsHardwareGroupData commsHardwarePacket, int location)
        {
            if (location == 1)
            {
                if (commsHardwarePacket.OnBoardData != null)
                    packets.Add(DecodeOnBoardInterfaceSettings(commsHardwarePacket.OnBoardData));
            }
            else
            {
                if (commsHardwarePacket.RS232EthernetWifiData != null)
                    packets.Add(DecodeRS232EthernetWifiInterfaceSettings(commsHardwarePacket.RS232EthernetWifiData));
                else if (commsHardwarePacket.SimsData != null)
                {
                    // Every SIM frame carries the same enabled byte, taken from _deviceEnabled,
                    // rather than a per-SIM value.
                    foreach (byte[] packet in DecodeSimInterfaceSettings(commsHardwarePacket.SimsData, _deviceEnabled))
                    {
                        packets.Add(packet);
                    }
                }
            }
        }
        /// <summary>
        /// Older-layout on-board frame: device number and _interfaceType, then modem, serial rate,
        /// serial options, USB and Ethernet bytes before the addresses. The name is written with
        /// AddString, not the filtering variant that the Discovery Ethernet builder uses.
        /// </summary>
        byte[] DecodeOnBoardInterfaceSettings(OnBoardInterfaceSettingsData onBoardData)
        {
            List<byte> configDataPacket = new List<byte>();
            int device = UidHelper.GetDeviceNumber(_msg.DeviceUid);

            configDataPacket.Add((byte)device);
            configDataPacket.Add(_interfaceType);
            configDataPacket.Add(onBoardData.ModemFlags);
            configDataPacket.Add(onBoardData.SerialPortRate);
            configDataPacket.Add(onBoardData.SerialOptions);
            configDataPacket.Add(onBoardData.USBFlags);
            configDataPacket.Add(onBoardData.EthernetFlags);
            TcUtility.AddIPAddress(configDataPacket, onBoardData.IPAddress);
            TcUtility.AddIPAddress(configDataPacket, onBoardData.GatewayIP);
            TcUtility.AddIPAddress(configDataPacket, onBoardData.Netmask);
            TcUtility.AddString(configDataPacket, onBoardData.EthernetName, 16);
            TcUtility.AddIPAddress(configDataPacket, onBoardData.Dns1IP);
            TcUtility.AddIPAddress(configDataPacket, onBoardData.Dns2IP);

            List<byte> frame = new List<byte> { (byte)PacketReceived.InterfaceSettings, (byte)configDataPacket.Count };
            frame.AddRange(configDataPacket);
            return frame.ToArray();
        }

        /// <summary>
        /// Older-layout combined frame: after device and interface type come the serial bytes, then
        /// an on-board network block and a Wi-Fi network block. Each block is a flags byte followed
        /// by IP, gateway and netmask, and the frame ends with the SSID (length 32) and passphrase
        /// (length 64).
        /// </summary>
        byte[] DecodeRS232EthernetWifiInterfaceSettings(RS232EthernetWifiInterfaceSettingsData rs232EthernetWifiData)
        {
            List<byte> configDataPacket = new List<byte>();
            int device = UidHelper.GetDeviceNumber(_msg.DeviceUid);

            configDataPacket.Add((byte)device);
            configDataPacket.Add(_interfaceType);
            configDataPacket.Add(rs232EthernetWifiData.SerialPortRate);
            configDataPacket.Add(rs232EthernetWifiData.SerialOptions);
            configDataPacket.Add(rs232EthernetWifiData.SerialOptions);
            configDataPacket.Add(rs232EthernetWifiData.OnBoardEthernetFlags);
            TcUtility.AddIPAddress(configDataPacket, rs232EthernetWifiData.OnBoardIPAddress);
            TcUtility.AddIPAddress(configDataPacket, rs232EthernetWifiData.OnBoardGatewayIP);
            TcUtility.AddIPAddress(configDataPacket, rs232EthernetWifiData.OnBoardNetmask);
            configDataPacket.Add(rs232EthernetWifiData.WifiEthernetFlags);
            TcUtility.AddIPAddress(configDataPacket, rs232EthernetWifiData.WifiIPAddress);
            TcUtility.AddIPAddress(configDataPacket, rs232EthernetWifiData.WifiGatewayIP);
            TcUtility.AddIPAddress(configDataPacket, rs232EthernetWifiData.WifiNetmask);
            TcUtility.AddString(configDataPacket, rs232EthernetWifiData.WifiSSID, 32);
            TcUtility.AddString(configDataPacket, rs232EthernetWifiData.WifiPassphrase, 64);

            List<byte> frame = new List<byte> { (byte)PacketReceived.InterfaceSettings, (byte)configDataPacket.Count };
            frame.AddRange(configDataPacket);
            return frame.ToArray();
        }

        /// <summary>
        /// Builds one frame per SIM, each led by the device number, _interfaceType and the SIM
        /// number. An empty list returns an empty list.
        /// </summary>
        IList<byte[]> DecodeSimInterfaceSettings(List<SimSettingData> simsData, bool? enabled)
        {
            IList<byte[]> packets = new List<byte[]>();
            foreach (SimSettingData simData in simsData)
            {
                List<byte> configDataPacket = new List<byte>();
                int device = UidHelper.GetDeviceNumber(_msg.DeviceUid);
                configDataPacket.Add((byte)device);
                configDataPacket.Add(_interfaceType);
                configDataPacket.Add(simData.SimNumber);

                // A null PIN is replaced with an empty string on the SIM object itself, so the
                // input is changed and the length byte becomes 0.
                if (simData.SimPIN == null)
                    simData.SimPIN = "";
                int lengthSimPIN = simData.SimPIN.Length;
                configDataPacket.Add((byte)lengthSimPIN);
                // The length byte counts PIN characters; the bytes that follow are whatever
                // ConvertStrToBCD returns for that count.
                configDataPacket.AddRange(TcUtility.ConvertStrToBCD(simData.SimPIN, lengthSimPIN, true));

                // APN and username are each written as a one-byte character count followed by the
                // string, with the same count passed to AddString. The (byte) cast keeps only the
                // low 8 bits of the count.
                int lengthSimAPN = simData.SimAPN.Length;
                configDataPacket.Add((byte)lengthSimAPN);
                TcUtility.AddString(configDataPacket, simData.SimAPN, lengthSimAPN);

                int lengthSimUsername = simData.SimUsername.Length;
                configDataPacket.Add((byte)lengthSimUsername);
                TcUtility.AddString(configDataPacket, simData.SimUsername, lengthSimUsername);

                // The password is held encrypted in the config and decrypted just before writing.
                // A null result writes a single 0 length byte and no text.
                string decryptPassword = CryptoPrivate.DecryptCypherText(simData.SimPassword);
                if (decryptPassword != null)
                {
                    int lengthSimPassword = decryptPassword.Length;
                    configDataPacket.Add((byte)lengthSimPassword);
                    TcUtility.AddString(configDataPacket, decryptPassword, lengthSimPassword);
                }
                else
                {
                    configDataPacket.Add(0);
                }

                configDataPacket.Add(simData.SimAuthentication);
                // Only true writes 1; false and null both write 0.
                configDataPacket.Add(enabled == true ? (byte)1 : (byte)0); //Enabled

                // As in every frame here, the length byte counts only the payload, not the two
                // leading bytes.
                List<byte> frame = new List<byte> { (byte)PacketReceived.InterfaceSettings, (byte)configDataPacket.Count };
                frame.AddRange(configDataPacket);

                packets.Add(frame.ToArray());
            }
            return packets;
        }

        /// <summary>
        /// Packs every SIM into a single frame, unlike DecodeSimInterfaceSettings, which sends one
        /// frame per SIM. The frame holds the device number and the fixed Gsm type, then each SIM's
        /// fields, then five shared toggle-schedule bytes.
        /// </summary>
        byte[] DecodeDiscoveryGsmInterfaceSettings(CommsHardwareGroupData gsmData)
        {
            // Returns null only when the SIM list is null or empty and the interface type is not
            // Gsm. The caller reaches this method only with a non-empty list.
            if (gsmData.SimsData.IsNullOrEmpty() && gsmData.InterfaceType != (byte)CommsHardwareInterfaceType.Gsm)
                return null;

            int device = UidHelper.GetDeviceNumber(_msg.DeviceUid);
            // The type byte is the Gsm constant rather than _interfaceType.
            List<byte> configDataPacket = new List<byte> { (byte)device, (byte)CommsHardwareInterfaceType.Gsm};

            // Each SIM adds its PIN, APN, username and password as length-prefixed fields, plus an
            // authentication byte. Unlike the older layout, no SIM number or enabled byte is
            // written.
            foreach (var sim in gsmData.SimsData)
            {
                // As in the older builder, a null PIN is set to an empty string on the SIM object.
                if (sim.SimPIN == null)
                    sim.SimPIN = "";
                int lengthSimPIN = sim.SimPIN.Length;
                configDataPacket.Add((byte)lengthSimPIN);
                configDataPacket.AddRange(TcUtility.ConvertStrToBCD(sim.SimPIN, lengthSimPIN, true));

                int lengthSimAPN = sim.SimAPN.Length;
                configDataPacket.Add((byte)lengthSimAPN);
                TcUtility.AddString(configDataPacket, sim.SimAPN, lengthSimAPN);

                int lengthSimUsername = sim.SimUsername.Length;
                configDataPacket.Add((byte)lengthSimUsername);
                TcUtility.AddString(configDataPacket, sim.SimUsername, lengthSimUsername);

                string decryptPassword = CryptoPrivate.DecryptCypherText(sim.SimPassword);
                if (decryptPassword != null)
                {
                    int lengthSimPassword = decryptPassword.Length;
                    configDataPacket.Add((byte)lengthSimPassword);
                    TcUtility.AddString(configDataPacket, decryptPassword, lengthSimPassword);
                }
                else
                {
                    configDataPacket.Add(0);
                }

                configDataPacket.Add(sim.SimAuthentication);
            }

            // These five bytes are written once, after the last SIM, whatever the SIM count.
            configDataPacket.Add(gsmData.SimFlags);
            configDataPacket.Add(gsmData.SimToggleFrequency);
            configDataPacket.Add(gsmData.SimToggleDayOfWeek);
            configDataPacket.Add(gsmData.SimToggleTimeHour);
            configDataPacket.Add(gsmData.SimToggleTimeMinute);

            List<byte> frame = new List<byte> { (byte)PacketReceived.InterfaceSettings, (byte)configDataPacket.Count };
            frame.AddRange(configDataPacket);
            return frame.ToArray();
        }
        /// <summary>
        /// Clearing a slot sends a two-byte payload of the device number and 0, so the frame is
        /// InterfaceSettings, 2, device, 0. The result of SendPacketToController is returned
        /// unchanged.
        /// </summary>
        protected override Task<ErrorCode> SendDeleteConfig(string deviceUid)
        {
            int device = UidHelper.GetDeviceNumber(deviceUid);
            List<byte> frame = new List<byte> { (byte)PacketReceived.InterfaceSettings, 2, (byte)device, 0 };
            return SendPacketToController(frame);
        }
    }
}
