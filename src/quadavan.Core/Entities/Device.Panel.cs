using System.ComponentModel.DataAnnotations.Schema;

namespace quadavan.Entities
{
    public partial class Device
    {
        /// <summary>
        /// A panel's or controller's settings as the device lists of WmsDevicesAppService project them:
        /// location and vendor, communication, loop/input/output/reader layout, HT and alarm
        /// timing, ethernet and keypad modules, modem, anti-passback and view settings.
        /// </summary>
        public string Location { get; set; }
        public string Vender { get; set; }
        public int CommunicationType { get; set; }
        public int CommTestLaterMinutes { get; set; }
        public int CommunicationPriority { get; set; }
        public int PortStatus { get; set; }
        public int KeypadProtocol { get; set; }
        public int SiteGMTRule { get; set; }
        public int LoopCount { get; set; }
        public int LoopAddress { get; set; }
        public int InputCount { get; set; }
        public int InputAddress { get; set; }
        public int OutputCount { get; set; }
        public int OutputAddress { get; set; }
        public int ReaderPorts { get; set; }
        public int ReaderAddress { get; set; }
        public int HTInterval { get; set; }
        public int HTTolerance { get; set; }
        public int AlarmInterval { get; set; }
        public int AlarmTolerance { get; set; }
        public int EthernetModuleLoc { get; set; }
        public string EthernetIPAddress { get; set; }
        public string EthernetDeviceName { get; set; }
        public int EthernetIPPort { get; set; }
        public int EthernetConnectRole { get; set; }
        public string Protocol1DescriptionPort { get; set; }
        public string Protocol2DescriptionPort { get; set; }
        public string Protocol3DescriptionPort { get; set; }
        public string Protocol4DescriptionPort { get; set; }
        public int KeypadModuleLoc { get; set; }
        public string KeypadIPAddress { get; set; }
        public string KeypadDeviceName { get; set; }
        public int KeypadIPPort { get; set; }
        public int ConnectRole { get; set; }
        public int KeypadType { get; set; }
        public int CommPort { get; set; }
        public int ConnectType { get; set; }
        public int BaudRate { get; set; }
        public string ModemInitString { get; set; }
        public string Password { get; set; }
        public int ExtraInterval { get; set; }
        public bool AreaChange { get; set; }
        public bool IsTransferToDgp { get; set; }
        public bool HasLiftLogic { get; set; }
        public int AntiPassback { get; set; }
        public int AntiPassbackMode { get; set; }
        public int SiteAntiPassBackDurationMins { get; set; }
        public int SiteAntiPassBackToleranceMins { get; set; }

        /// <summary>
        /// The site's anti-passback timer (a Timers row of UmsDevice).
        /// </summary>
        public int? SiteAntiPassbackTimerId { get; set; }

        [ForeignKey(nameof(SiteAntiPassbackTimerId))]
        public Device SiteAntiPassbackTimer { get; set; }

        public string ViewName { get; set; }
        public string ViewSubName { get; set; }
        public string WirelessDevicesLink { get; set; }

        /// <summary>
        /// A panel's mode, its D3000 type, and its HT and alarm modes;
        /// the control lists show alarm mode as enabled only for some panel modes.
        /// </summary>
        public int PanelMode { get; set; }
        public int D3000Type { get; set; }
        public ServerHTMode HTMode { get; set; }
        public ServerAlarmMode AlarmMode { get; set; }

        public DeviceStatuses DeviceStatus { get; set; }
    }
}
