/*
 * Fixed limits for panel configuration. Paired Min/Max constants give the number range of each
 * kind of device or setting. Nac-prefixed and LEPlus-prefixed variants give different limits for
 * the same items, Length constants cap text fields, and the hex constants are address bases.
 * NacStartDoorNo computes a door number from a DGP number.
 */
namespace quadavan.ServiceCore.Shared;
public class ServiceCoreConsts
{
    public const int FloorGroupMin = 1;
    public const int FloorGroupMax = 128;
    public const int NacFloorGroupMax = 1000;
    public const int DoorGroupMin = 1;
    public const int DoorGroupMax = 255;
    public const int NacDoorGroupMax = 10000;
    public const int TimezoneMin = 1;
    public const int TimezoneMax = 63;
    /// <summary>
    /// TimezoneLimit (46) and LEPlusTimezoneMax (24) are tighter caps inside the 1–63 range that
    /// TimezoneMin and TimezoneMax set.
    /// </summary>
    public const int TimezoneLimit = 46;
    public const int LEPlusTimezoneMax = 24;
    public const int NacTimezoneMax = 2000;
    /// <summary>
    /// ServiceTimezoneAddress equals SoftTimezoneMin, so it is the first number of the 25–41 soft
    /// timezone range.
    /// </summary>
    public const int ServiceTimezoneAddress = 25;
    public const int SoftTimezoneMin = 25;
    public const int SoftTimezoneMax = 41;
    public const int HolidayMin = 1;
    public const int HolidayMax = 24;
    public const int HolidayLimit = 24;
    public const int NacHolidayMax = 100;
    public const int HolidayTypeMin = 1;
    public const int HolidayTypeMax = 8;
    public const int UserMin = 1;
    public const int UserMax = 65535;
    public const int LEPlusUserMax = 100;
    public const int NacUserMax = 250000;
    public const int CommsHardwareMin = 1;
    public const int CommsHardwareMax = 3;
    public const int CommsPathMin = 1;
    public const int CommsPathMax = 10;
    public const int AutomationMin = 1;
    public const int AutomationMax = 100;
    public const int DoorMin = 1; //* Non-NAC & NAC-lite uses 1-128
    public const int DoorMax = 128;
    public const int NacDoorMax = 8; //* Number of doors per NAC device or each additional module
    public const int Nac4DoorMax = 4;
    public const int Nac2DoorMax = 2;
    public const int RelayMin = 1;
    public const int RelayMax = 512;
    public const int DgpMin = 1;
    /// <summary>
    /// DgpSupportMacroMax (28) is below DgpMax (32), so DGP numbers 29–32 fall outside it.
    /// </summary>
    public const int DgpSupportMacroMax = 28;
    public const int DgpMax = 32;
    public const int RasMin = 1;
    public const int RasMax = 80;
    /// <summary>
    /// The two LAN ranges, 1–16 and 65–80, both sit inside RasMin–RasMax (1–80) and leave 17–64 in
    /// neither.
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
    public const int NacReaderMin = 1;
    public const int NacReaderMax = 6;
    public const int NacAlarmControlLevelMin = 1;
    public const int NacAlarmControlLevelMax = 100;
    public const int NacLiftControlLevelMin = 1;
    public const int NacLiftControlLevelMax = 100;
    public const int BusConfigurationlMin = 1;
    public const int BusConfigurationMax = 3;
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
    public const int DvrMax = 1;
    public const int UltraSyncNotificationMin = 1;
    public const int UltraSyncNotificationMax = 32;
    public const int UltraSyncOptionsMin = 1;
    public const int UltraSyncOptionsMax = 1;
    /// <summary>
    /// DefaultRangeMax equals UserMax, 65535, the largest 16-bit unsigned value.
    /// </summary>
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
    public const int CustomCardFormatMin = 1000;

    /// <summary>
    /// The four bases differ in their top byte (0x01, 0x02, 0x02, 0x03), and the two DWI bases are
    /// 0x10000 (65536) apart.
    /// </summary>
    public const int NAC_OnboardBase = 0x01000000;
    public const int NAC_AddressBase_DWI1 = 0x02010000;
    public const int NAC_AddressBase_DWI2 = 0x02020000;
    public const int NAC_AddressBase_RAS = 0x03000000;
    public const string QA_SERVER_KEY = "<qa-server-key>";
    public const string WEB_AUTH_SERVER_QA = "https://webauth-qa1.example";
    /// <summary>
    /// Both branches reduce to dgpNo * 4 + 13, because (dgpNo - 16) * 4 + 77 equals that, so each
    /// DGP number starts four doors after the previous one. dgpNo 1 gives 17, 12 gives 61, 13 gives
    /// 65 and 16 gives 77. dgpNo 0 gives 13, and negative inputs go lower.
    /// </summary>
    public static int NacStartDoorNo(int dgpNo)
    {
        return dgpNo is >= 1 and <= 12 ? (dgpNo * 4) + 13 : ((dgpNo - 16) * 4) + 77;
    }
}
