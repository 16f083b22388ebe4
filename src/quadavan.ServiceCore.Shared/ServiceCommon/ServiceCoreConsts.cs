/*
 * Fixed numeric bounds for panel and controller objects, mostly as Min/Max pairs per object kind.
 * Nac-prefixed and other variant maximums sit beside the base ones, and the code that reads them
 * chooses which bound applies. Nothing here is computed, so changing a value changes every check
 * that reads it.
 */
namespace quadavan.ServiceCommon {
    public class ServiceCoreConsts {
        public const int FloorGroupMin = 1;
        public const int FloorGroupMax = 128;
        public const int NacFloorGroupMax = 1000;

        public const int DoorGroupMin = 1;
        public const int DoorGroupMax = 255;
        public const int NacDoorGroupMax = 10000;

        public const int TimezoneMin = 1;
        public const int TimezoneMax = 63;
        /// <summary>
        /// TimezoneLimit (46) and LEPlusTimezoneMax (24) lie below TimezoneMax (63). The soft range
        /// 25 to 41 starts at ServiceTimezoneAddress and stays inside 1 to 63.
        /// </summary>
        public const int TimezoneLimit = 46;
        public const int LEPlusTimezoneMax = 24;
        public const int NacTimezoneMax = 2000;
        public const int ServiceTimezoneAddress = 25;
        public const int SoftTimezoneMin = 25;
        public const int SoftTimezoneMax = 41;

        public const int HolidayMin = 1;
        public const int HolidayMax = 24;
        /// <summary>
        /// HolidayLimit and HolidayMax are both 24, while NacHolidayMax allows 100.
        /// </summary>
        public const int HolidayLimit = 24;
        public const int NacHolidayMax = 100;

        public const int HolidayTypeMin = 1;
        public const int HolidayTypeMax = 8;

        public const int UserMin = 1;
        /// <summary>
        /// 65535 is the largest 16-bit unsigned value and equals DefaultRangeMax. NacUserMax
        /// reaches 250000.
        /// </summary>
        public const int UserMax = 65535;
        public const int LEPlusUserMax = 100;
        public const int NacUserMax = 250000;

        public const int CommsHardwareMin = 1;
        public const int CommsHardwareMax = 3;

        public const int CommsPathMin = 1;
        public const int CommsPathMax = 10;

        public const int AutomationMin = 1;
        public const int AutomationMax = 100;

        public const int DoorMin = 1;
        public const int DoorMax = 128;
        /// <summary>
        /// The Nac door maximums step down 8, 4, 2, all well under DoorMax 128.
        /// </summary>
        public const int NacDoorMax = 8;
        public const int Nac4DoorMax = 4;
        public const int Nac2DoorMax = 2;

        public const int RelayMin = 1;
        public const int RelayMax = 512;

        public const int DgpMin = 1;
        public const int DgpMax = 32;

        public const int RasMin = 1;
        public const int RasMax = 80;
        /// <summary>
        /// The LAN ranges 1 to 16 and 65 to 80 both fall inside RasMin to RasMax, leaving 17 to 64
        /// in neither.
        /// </summary>
        public const int RasLan1Min = 1;
        public const int RasLan1Max = 16;
        public const int RasLan2Min = 65;
        public const int RasLan2Max = 80;

        public const int InputMin = 1;
        public const int InputMax = 1008;

        public const int AreaMin = 1;
        public const int AreaMax = 99;

        public const int AlarmGroupMin = 1;
        public const int AlarmGroupMax = 255;
        /// <summary>
        /// AlarmGroupConfigMin starts at 11, so the config range is narrower than the base range of
        /// 1 to 255.
        /// </summary>
        public const int AlarmGroupConfigMin = 11;

        public const int AreaGroupMin = 1;
        public const int AreaGroupMax = 255;

        public const int NacInputMappingMin = 1;
        public const int NacInputMappingMax = 32;

        public const int NacOutputMappingMin = 1;
        public const int NacOutputMappingMax = 16;

        public const int NacAssignedRasMin = 1;
        public const int NacAssignedRasMax = 32;

        public const int NacAssignedDgpMin = 1;
        public const int NacAssignedDgpMax = 32;

        public const int NacRegionMin = 1;
        public const int NacRegionMax = 16;

        /// <summary>
        /// DeviceRegionMax has no matching Min constant.
        /// </summary>
        public const int DeviceRegionMax = 10;

        public const int NacReaderMin = 1;
        public const int NacReaderMax = 6;

        public const int NacAlarmControlLevelMin = 1;
        public const int NacAlarmControlLevelMax = 100;

        public const int NacLiftControlLevelMin = 1;
        public const int NacLiftControlLevelMax = 100;
        public const int BusConfigurationlMin = 1;
        public const int BusConfigurationMax = 5;

        /// <summary>
        /// These four are single lengths, not Min/Max ranges.
        /// </summary>
        public const int PanelUserNameLength = 16;
        public const int PanelDeviceNameLength = 30;
        public const int PanelUserEmailLength = 100;
        public const int PanelUserWebPasswordLength = 30;

        public const int AutoAccessSecureMin = 1;
        public const int AutoAccessSecureMax = 16;

        public const int InputShuntMin = 1;
        public const int InputShuntMax = 32;

        public const int UserCategoryMin = 1;
        public const int UserCategoryMax = 8;

        public const int ChEventMin = 1;
        public const int ChEventMax = 255;

        public const int DvrMin = 1;
        /// <summary>
        /// DvrMin and DvrMax are both 1, so the range holds one value; UltraSyncOptions below is
        /// the same.
        /// </summary>
        public const int DvrMax = 1;

        public const int UltraSyncNotificationMin = 1;
        public const int UltraSyncNotificationMax = 32;

        public const int UltraSyncOptionsMin = 1;
        public const int UltraSyncOptionsMax = 1;

        public const int DefaultRangeMax = 65535;

        public const int PanelRegionMin = 1;
        public const int PanelRegionMax = 254;

        public const int FloorMin = 1;
        public const int FloorMax = 120;

        public const int PanelMacroMin = 1;
        public const int PanelMacroMax = 48;

        public const int DgpMacroMin = 1;
        public const int DgpMacroMax = 48;

        public const int NacSubTypeParser = 1;

        public const int NacScheduledActionMin = 1;
        public const int NacScheduledActionMax = 100;

        public const int RepeatedPayloadMax = 120;

        public const int BatchLimit = 5000;

        /// <summary>
        /// CustomCardFormatMin starts at 1000 and has no Max partner.
        /// </summary>
        public const int CustomCardFormatMin = 1000;
    }
}
