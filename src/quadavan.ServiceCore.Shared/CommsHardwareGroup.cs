/*
 * Describes a controller's communications hardware as a tree of optional sections.
 * CommsHardwareGroupData holds an interface type byte, nullable sections for on-board,
 * RS232/Ethernet/Wifi and discovery Wifi settings, a nullable list of SIM entries, and group-level
 * SIM toggle settings. Every address, name and credential is a nullable string, and no type here
 * parses or checks it, so format rules rest with whatever reads or writes these objects. Flag and
 * option fields are raw bytes whose bits are not defined here.
 */
using System;
using System.Collections.Generic;

namespace quadavan.ServiceCore.Shared
{
    /// <summary>
    /// On-board interface settings: modem, serial, USB and Ethernet options as bytes, plus an
    /// optional IP, gateway, netmask, Ethernet name and two DNS addresses.
    /// </summary>
    public class OnBoardInterfaceSettingsData
    {
        public byte ModemFlags { get; set; }

        public byte SerialPortRate { get; set; }

        public byte SerialOptions { get; set; }

        public byte USBFlags { get; set; }

        public byte EthernetFlags { get; set; }

        public string? IPAddress { get; set; }

        public string? GatewayIP { get; set; }

        public string? Netmask { get; set; }

        public string? EthernetName { get; set; }

        public string? Dns1IP { get; set; }

        public string? Dns2IP { get; set; }



    }
    /// <summary>
    /// Serial settings plus two separate address blocks, OnBoard* and Wifi*, each with its own flag
    /// byte, IP, gateway and netmask; only the Wifi block has an SSID and passphrase.
    /// </summary>
    public class RS232EthernetWifiInterfaceSettingsData
    {
        public byte SerialPortRate { get; set; }
        public byte SerialOptions { get; set; }

        //onboard eth
        public byte OnBoardEthernetFlags { get; set; }

        public string? OnBoardIPAddress { get; set; }

        public string? OnBoardGatewayIP { get; set; }
        public string? OnBoardNetmask { get; set; }

        public byte WifiEthernetFlags { get; set; }

        public string? WifiIPAddress { get; set; }

        public string? WifiGatewayIP { get; set; }
        public string? WifiNetmask { get; set; }
        public string? WifiSSID { get; set; }
        public string? WifiPassphrase { get; set; }
    }

    /// <summary>
    /// Two parallel Wifi setups, AdHoc and Infrastructure, each with an SSID, password, security
    /// byte, base IP and netmask; only Infrastructure adds a gateway and two DNS addresses.
    /// </summary>
    public class DiscoveryWifiInterfaceSettingsData
    {
        public byte Flags { get; set; }
        public string? AdHocSSID { get; set; }
        public string? AdHocPassword { get; set; }
        public byte AdHocSecurity { get; set; }
        public string? AdHocBaseIPAddress { get; set; }
        public string? AdHocNetmask { get; set; }
        public string? InfrastructureSSID { get; set; }
        public string? InfrastructurePassword{ get; set; }
        public byte InfrastructureSecurity { get; set; }
        public string? InfrastructureBaseIPAddress { get; set; }
        public string? InfrastructureNetmask { get; set; }
        public string? InfrastructureGatewayIP { get; set; }
        public string? InfrastructureDns1IP { get; set; }
        public string? InfrastructureDns2IP { get; set; }

    }

    /// <summary>
    /// One SIM's settings, identified by SimNumber, with PIN, APN and login as nullable strings.
    /// </summary>
    public class SimSettingData
    {
        public byte SimNumber { get; set; }

        public string? SimPIN { get; set; }

        public string? SimAPN { get; set; }

        public string? SimUsername { get; set; }

        public string? SimPassword { get; set; }

        public byte SimAuthentication { get; set; }

     
    }

    public class CommsHardwareGroupData
    {
        public byte InterfaceType { get; set; } // onboard or rs232/wifi etc

        public OnBoardInterfaceSettingsData? OnBoardData { get; set; }

        public RS232EthernetWifiInterfaceSettingsData? RS232EthernetWifiData { get; set; }

       /// <summary>
       /// Per-SIM entries; the toggle schedule below (flags, frequency, weekday, hour, minute) sits
       /// on the group, not on each SIM.
       /// </summary>
       public List<SimSettingData>? SimsData { get; set; }

        public DiscoveryWifiInterfaceSettingsData? DiscoveryWifiData { get; set; }


        public byte SimFlags { get; set; }

        public byte SimToggleFrequency { get; set; }

        public byte SimToggleDayOfWeek { get; set; }

        public byte SimToggleTimeHour { get; set; }

        public byte SimToggleTimeMinute { get; set; }

}
}
