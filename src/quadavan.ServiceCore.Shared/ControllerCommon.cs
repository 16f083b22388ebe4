/*
 * Plain data classes holding controller configuration: device mappings, door, lift and region
 * settings, timers, option sets, scheduled actions, macros and UltraSync settings. Only one member
 * has logic, the int constructor of NacMappingData, which unpacks a packed address. Every other
 * member is an auto-property with no initializer, so reference-typed members start null and
 * value-typed ones start at 0. NacMappingData is nested inside the input, output, lift floor and
 * region mappings. The grouped classes bundle several option sets into one object. Nullable value
 * members let a caller tell an unset value apart from 0.
 */
using System;
using System.Collections.Generic;

namespace quadavan.ServiceCore.Shared
{
    /// <summary>
    /// Device address made of a bus address, an optional sub address and an optional device number.
    /// The input, output, lift floor and region mappings in this file reuse it to point at one
    /// device.
    /// </summary>
    public class NacMappingData
    {
        /// <summary>
        /// Leaves BusAddress at 0 and leaves SubAddress and DeviceNumber null. The int constructor,
        /// by contrast, fills all three.
        /// </summary>
        public NacMappingData()
        {
        }

        /// <summary>
        /// Unpacks a 32-bit value: bus address in the top byte, sub address in the next byte,
        /// device number in the low 16 bits. For example, 0x01020003 gives BusAddress 1, SubAddress
        /// 2 and DeviceNumber 3.
        /// </summary>
        public NacMappingData(int val)
        {
            // Right-shifting a negative int keeps the sign bits, so the 0xFF mask holds the result
            // to 0–255 before the cast, even in a checked context. For example, -1 gives 255 here.
            BusAddress = (byte)((val >> 24) & 0xFF);
            SubAddress = (byte)((val >> 16) & 0xFF);
            // Keeps only the low 16 bits, since bits 16–31 belong to the other two fields; -1
            // gives 65535.
            DeviceNumber = (ushort)(val & 0xFFFF);
        }

        public byte BusAddress { get; set; }
        /// <summary>
        /// Nullable, so "no sub address" is distinct from sub address 0. Only the parameterless
        /// constructor leaves it null.
        /// </summary>
        public byte? SubAddress { get; set; }
        public ushort? DeviceNumber { get; set; }
    }

    /// <summary>
    /// Pairs an input type and door number with the device that input is mapped to. MappedInput
    /// stays null until it is assigned.
    /// </summary>
    public class NacInputMappingData
    {
        public byte InputType { get; set; }
        public byte DoorNumber { get; set; }
        public NacMappingData MappedInput { get; set; }
    }

    /// <summary>
    /// Has the same six byte members as TimezoneSegment further down, but the two types are
    /// unrelated. Moving a value from one to the other means copying each member.
    /// </summary>
    public class TimezoneSegmentPacket
    {
        public byte StartHour { get; set; }
        public byte StartMinute { get; set; }
        public byte EndHour { get; set; }
        public byte EndMinute { get; set; }
        public byte SegmentDays { get; set; }
        public byte HolidayTypes { get; set; }
    }

    /// <summary>
    /// Lift control level: the floors it covers and its time segments. Both lists start null, not
    /// empty.
    /// </summary>
    public class NacLiftControlLevelData
    {
        public List<byte> AssignedFloors { get; set; }
        public List<TimezoneSegmentPacket> TimezoneSegments { get; set; }
    }

    /// <summary>
    /// Adds a NacId to the base level data, so one object also carries the NAC it belongs to.
    /// </summary>
    public class NacLiftControlLevelDataCTPlus : NacLiftControlLevelData
    {
        public int NacId { get; set; }
    }

    public class NacLiftFloorInputMappingData
    {
        public NacMappingData MappedInput { get; set; }
    }

    public class NacLiftFloorOutputMappingData
    {
        public NacMappingData MappedOutput { get; set; }
    }

    /// <summary>
    /// The relay members here are uint, wider than the ushort relay members of
    /// V8ControllerOptionsData. Moving a value from here to there needs an explicit narrowing cast.
    /// </summary>
    public class NacOptionsData
    {
        public byte RelayController { get; set; }
        public byte ControllerOptions { get; set; }
        public uint TamperRelay { get; set; }
        public uint MainFail { get; set; }
        public uint LowBattery { get; set; }
        public byte EolResistor { get; set; }
        public byte Bus1Format { get; set; }
        public byte Bus1Baud { get; set; }
        public string Bus1EncKey { get; set; }
        public byte Bus2Format { get; set; }
        public byte Bus2Baud { get; set; }
        public string Bus2EncKey { get; set; }
        public byte SirenMode { get; set; }
        public byte DuressMode { get; set; }
    }

    public class NacAdvancedOptionsData
    {
        public ushort InterlockTimer { get; set; }
        public byte TransformerSize { get; set; }
        public byte BatterySize { get; set; }
        public ushort LongAccessMotorDelay { get; set; }
        public byte Options { get; set; }
    }

    /// <summary>
    /// Bundles the common DGP options with the standard and advanced NAC option sets, so they
    /// travel as one object. Each of the three parts starts null.
    /// </summary>
    public class NacGroupedData
    {
        public DgpData CommonDgpOptions { get; set; }
        public NacOptionsData OptionsData { get; set; }
        public NacAdvancedOptionsData AdvancedOptionsData { get; set; }
    }

    public class NacOutputMappingData
    {
        public byte OutputType { get; set; }
        public NacMappingData MappedOutput { get; set; }
    }

    /// <summary>
    /// Each nullable limit (LowLimit, HighLimit, MinHsuInRegion, MaxHsuInRegion, HsuWarningTime)
    /// sits beside a NacMappingData output named after it. Null lets an unset limit differ from 0.
    /// </summary>
    public class NacRegionData
    {
        public byte? RegionNumber { get; set; }
        public int? LowLimit { get; set; }
        public NacMappingData BelowLowLimitOutput { get; set; }
        public int? HighLimit { get; set; }
        public NacMappingData HighLimitOutput { get; set; }
        /// <summary>
        /// RegionFlags is not nullable, unlike RegionNumber, so it defaults to 0.
        /// </summary>
        public byte RegionFlags { get; set; }
        public int? MinHsuInRegion { get; set; }
        public NacMappingData BelowMinHsuOutput { get; set; }
        public int? MaxHsuInRegion { get; set; }
        public NacMappingData MaxHsuOutput { get; set; }
        public ushort? HsuWarningTime { get; set; }
        public NacMappingData HsuWarningOutput { get; set; }
        public NacMappingData HsuAlarmOutput { get; set; }
        /// <summary>
        /// AlarmLevels starts null, not empty.
        /// </summary>
        public List<byte> AlarmLevels { get; set; }
        public ushort? Timezone { get; set; }
    }

    /// <summary>
    /// Region data plus the owning NacId, built the same way as NacLiftControlLevelDataCTPlus.
    /// </summary>
    public class NacRegionDataCTPlus : NacRegionData
    {
        public int NacId { get; set; }
    }

    /// <summary>
    /// Scheduled action with a required start date and time and an optional end date. The years are
    /// int because a four-digit year does not fit a byte's range of 0–255.
    /// </summary>
    public class NacScheduledActionData
    {
        public byte ItemType { get; set; }
        public ushort ItemNumber { get; set; }
        public ushort? ItemSubNumber { get; set; }
        public byte Flags { get; set; }
        public byte StartDay { get; set; }
        public byte StartMonth { get; set; }
        public int StartYear { get; set; }
        /// <summary>
        /// EndDay, EndMonth and EndYear are nullable independently. Nothing in this type forces
        /// them to be all set or all null.
        /// </summary>
        public byte? EndDay { get; set; }
        public byte? EndMonth { get; set; }
        public int? EndYear { get; set; }
        public byte? ActiveOnDays { get; set; }
        public byte StartHour { get; set; }
        public byte StartMin { get; set; }
        public uint ActivationTime { get; set; }
        public byte StartAction { get; set; }
        public byte EndAction { get; set; }
    }

    /// <summary>
    /// Next service point, given as an optional date plus free text; either may be null.
    /// </summary>
    public class NextServiceData
    {
        public DateTime? Date { get; set; }
        public string Text { get; set; }
    }

    /// <summary>
    /// MacroType, OutputType and InvertOutput are nullable, and the rest default to 0. Inputs are
    /// four fixed fields, not a list, so a macro holds at most four.
    /// </summary>
    public class PanelMacroData
    {
        public byte? MacroType { get; set; }
        public byte? OutputType { get; set; }
        public bool? InvertOutput { get; set; }
        public byte MacroTime { get; set; }
        public ushort OutputNo { get; set; }
        public byte MacroLogic { get; set; }
        public byte MacroInputType { get; set; }
        public ushort Input1No { get; set; }
        public ushort Input2No { get; set; }
        public ushort Input3No { get; set; }
        public ushort Input4No { get; set; }
    }

    /// <summary>
    /// Leds and EventFlagTriggerData start null until assigned.
    /// </summary>
    public class RasData
    {
        public byte AlarmGroup { get; set; }
        public byte MenuAlarmGroup { get; set; }
        public byte DoorEvent { get; set; }
        public ushort RasOutput { get; set; }
        public uint Flags { get; set; }
        public List<byte> Leds { get; set; }
        public ushort Model { get; set; }
        public DoorEventFlagTriggerData EventFlagTriggerData { get; set; }
    }

    /// <summary>
    /// EventNo and TimezoneNo are signed 16-bit values, range -32768 to 32767. A null TimezoneNo is
    /// distinct from 0.
    /// </summary>
    public class RelayData
    {
        public short EventNo { get; set; }
        public short? TimezoneNo { get; set; }
        public bool InactiveDuringTZ { get; set; }
        public bool Inverted { get; set; }
    }

    /// <summary>
    /// Door timings and the input and relay numbers are ushort (0–65535). The timezones are
    /// nullable bytes, so an unset timezone differs from 0.
    /// </summary>
    public class StandardDoorData
    {
        public ushort AccessTime { get; set; }
        public ushort PreLockTime { get; set; }
        public ushort PostLockTime { get; set; }
        public byte? OverrideTimezone { get; set; }
        public byte OverrideReportingOptions { get; set; }
        public byte ShuntType { get; set; }
        public ushort ShuntTime { get; set; }
        public ushort WarningTime { get; set; }
        public byte ShuntEgressOptions { get; set; }
        public byte? EgressTimezone { get; set; }
        public byte DoorType { get; set; }
        public ushort DoorInput { get; set; }
        public ushort EgressInput { get; set; }
        public ushort DOTLInput { get; set; }
        public ushort LockRelay { get; set; }
        public ushort WarningRelay { get; set; }
        public byte AlarmGroup { get; set; }
        public byte ReaderAlarmControl { get; set; }
        public byte AlarmControlOptions { get; set; }
        public ushort MultiBadgeTime { get; set; }
        public byte ReaderLocation { get; set; }
        public DoorEventFlagTriggerData EventFlagTriggerData { get; set; }
    }

    /// <summary>
    /// Almost every scalar member here is nullable; only the two reader locations default to 0.
    /// FloorRelays starts null.
    /// </summary>
    public class StandardLiftData
    {
        public byte? RemoteRas { get; set; }
        public ushort? LocalAccessTime { get; set; }
        public ushort? RemoteAccessTime { get; set; }
        public byte? OverrideFloorGroup { get; set; }
        public byte? SecurityFloorGroup { get; set; }
        public byte? SecurityEventFlag { get; set; }
        public List<ushort> FloorRelays { get; set; }
        public byte LocalReaderLocation { get; set; }
        public byte RemoteReaderLocation { get; set; }
        public DoorEventFlagTriggerData EventFlagTriggerData { get; set; }
    }

    /// <summary>
    /// One byte per summary condition, each defaulting to 0.
    /// </summary>
    public class SummaryEventFlagsData
    {
        public byte MainsFailEvent { get; set; }
        public byte LowBatteryEvent { get; set; }
        public byte FuseFailEvent { get; set; }
        public byte TamperEvent { get; set; }
        public byte SirenFailEvent { get; set; }
        public byte DgpIsolatedEvent { get; set; }
        public byte DgpOffLineEvent { get; set; }
        public byte RasOfflineEvent { get; set; }
        public byte DuressEvent { get; set; }
        public byte FilmOutEvent { get; set; }
        public byte ReportFailEvent { get; set; }
        public byte TestModeEvent { get; set; }
        public byte AllSecuredEvent { get; set; }
        public byte ConsoleTriggeredEvent { get; set; }
        public byte AreaSearchRunningEvent { get; set; }
        public byte AreaSearchDoneEvent { get; set; }
    }

    /// <summary>
    /// CardOffsetA, CardOffsetB and UserOffset are signed shorts, so they can be negative.
    /// BatteryChargeLimit is the only nullable member.
    /// </summary>
    public class SystemOptionsData
    {
        public ushort FilmLow { get; set; }
        public ushort FilmOut { get; set; }
        public byte TestMode { get; set; }
        public byte OutputController { get; set; }
        public byte AlarmPrefixDigits { get; set; }
        public string SiteCodeA { get; set; }
        public string SiteCodeB { get; set; }
        public uint SysOptFlags { get; set; }
        public short CardOffsetA { get; set; }
        public short CardOffsetB { get; set; }
        public byte Area { get; set; }
        public byte AreaGroup { get; set; }
        public byte TimeBeforeRotate { get; set; }
        public byte LCDRotateSpeed { get; set; }
        public short UserOffset { get; set; }
        public byte EOLResistor { get; set; }
        public ushort TZ { get; set; }
        public byte Area_Search_TZ { get; set; }
        public byte CardLearnRasNo { get; set; }
        public byte DecrementTestDaysDuringTZ { get; set; }
        public string EventText { get; set; }
        public byte ExternalSirenMode { get; set; }
        public byte InternalSirenMode { get; set; }
        public byte? BatteryChargeLimit { get; set; }
    }

    /// <summary>
    /// Every timer is a single byte, so each holds 0–255.
    /// </summary>
    public class TimersData
    {
        public byte AutoArmTime { get; set; }
        public byte UserCat2Time { get; set; }
        public byte UserCat3Time { get; set; }
        public byte UserCat4Time { get; set; }
        public byte UserCat5Time { get; set; }
        public byte UserCat6Time { get; set; }
        public byte UserCat7Time { get; set; }
        public byte UserCat8Time { get; set; }
        public byte AccessTest { get; set; }
        public byte SecureTest { get; set; }
        public byte WarningTime { get; set; }
        public byte DelayHoldupTime { get; set; }
        public byte SuspicionTime { get; set; }
        public byte ServiceTime { get; set; }
        public byte LocalAlarmReminderTimer { get; set; }
        public byte IndividualTestmodeTime { get; set; }
        public byte DoorsUnlockTime { get; set; }
        public byte TesterEventFlagTime { get; set; }
        public byte SirenTime { get; set; }
        public byte MainsFailTime { get; set; }
        public byte CardToCodeTime { get; set; }
        public byte MinAreaSearchTime { get; set; }
        public byte MaxAreaSearchTime { get; set; }
        public byte TwinTripTime { get; set; }
    }

    /// <summary>
    /// Start and end are kept as separate hour and minute bytes. Nothing here checks that the end
    /// follows the start or that hours stay below 24.
    /// </summary>
    public class TimezoneSegment
    {
        public byte StartHour { get; set; }
        public byte StartMinute { get; set; }
        public byte EndHour { get; set; }
        public byte EndMinute { get; set; }
        public byte SegmentDays { get; set; }
        public byte HolidayTypes { get; set; }
    }

    public class TimezoneData
    {
        /// <summary>
        /// Declared as IList, so any list implementation can be assigned; it starts null.
        /// </summary>
        public IList<TimezoneSegment> Segments { get; set; }
    }

    public class SoftTimezoneData
    {
        public int? RelayNo { get; set; }
    }

    /// <summary>
    /// Notification target: an email string plus a user number and a report filter, both int and
    /// both defaulting to 0.
    /// </summary>
    public class UltraSyncNotificationData
    {
        public string Email { get; set; }
        public int UserNo { get; set; }
        public int ReportFilter { get; set; }
    }

    public class UltraSyncInterfaceSettingsData
    {
        public byte SubType { get; set; }
        /// <summary>
        /// EthernetPathEnabled and RadioPathEnabled are nullable bool, so each has three states:
        /// true, false or unset.
        /// </summary>
        public bool? EthernetPathEnabled { get; set; }
        public bool? RadioPathEnabled { get; set; }
        public byte Options { get; set; }
        public byte EthernetCommPath { get; set; }
        public byte RadioCommPath { get; set; }
        public byte RadioExpanderLocation { get; set; }
        public string Passcode { get; set; }
        public byte RemoteOptions { get; set; }
        public byte PreferredSlot { get; set; }
        public byte AlternateSlot { get; set; }
    }

    public class UltraSyncPortAndUrlData
    {
        public byte SubType { get; set; }
        public ushort PortNumber { get; set; }
        public string UrlName { get; set; }
    }

    /// <summary>
    /// Groups the UltraSync settings: one interface-settings object, a list of port and URL
    /// entries, and two filter and test-call objects of different types. All four start null.
    /// </summary>
    public class UltraSyncOptionsData
    {
        public UltraSyncInterfaceSettingsData InterfaceSettingsData { get; set; }
        /// <summary>
        /// Each entry carries its own SubType, a PortNumber in 0–65535 and a UrlName.
        /// </summary>
        public IList<UltraSyncPortAndUrlData> PortAndUrlData { get; set; }
        public CommsPathCommonData FilterAndTestCallData { get; set; }
        public DiscoveryUltraSyncFilterAndTestCallData UltraSyncFilterAndTestCallData { get; set; }
    }

    /// <summary>
    /// The test call time is held as separate hour, minute and day-of-week bytes, with no range
    /// checks in this type.
    /// </summary>
    public class DiscoveryUltraSyncFilterAndTestCallData
    {
        public byte SubType { get; set; }
        public byte FilterArea { get; set; }
        public byte FilterAreaGroup { get; set; }
        public byte Timezone { get; set; }
        public byte MultibreakAlarmTimeout { get; set; }
        public byte FormatAndFilterFlags { get; set; }
        public byte FormatAndFilterFlags2 { get; set; }
        public byte TestOption { get; set; }
        public byte TestCallHour { get; set; }
        public byte TestCallMinute { get; set; }
        public byte TestDayOfWeek { get; set; }
    }

    /// <summary>
    /// Mixes byte, ushort, short and int members. CardOffsetA and CardOffsetB are signed, as in
    /// SystemOptionsData, while the relay members are ushort.
    /// </summary>
    public class V8ControllerOptionsData
    {
        public byte RelayController { get; set; }
        public string SiteCodeA { get; set; }
        public short CardOffsetA { get; set; }
        public string SiteCodeB { get; set; }
        public short CardOffsetB { get; set; }
        public int PolledRas { get; set; }
        public int PolledDgp { get; set; }
        public int Flags { get; set; }
        public byte AlarmPrefixDigits { get; set; }
        public ushort CardToPinTime { get; set; }
        public ushort DualCustodyTime { get; set; }
        public ushort ModeTime { get; set; }
        public ushort LockReleaseTime { get; set; }
        public ushort TamperRelay { get; set; }
        public ushort MainsFailRelay { get; set; }
        public ushort LowBatteryRelay { get; set; }
        public ushort HLL_Level { get; set; }
        public int LcdRas { get; set; }
        public int EgressRas { get; set; }
        public int RegionLimit { get; set; }
        public int ToggleRas { get; set; }
        public byte ForcedDoorDebounceTime { get; set; }
        public byte StartingArea { get; set; }
        public byte ControllerType { get; set; }
        public byte EOLResitor { get; set; }
    }

    public partial class V8ControllerOptionsGroupedData
    {
        /// <summary>
        /// Pairs the common DGP options with the V8 option set, just as NacGroupedData does for the
        /// NAC option sets.
        /// </summary>
        public DgpData CommonDgpOptions { get; set; }
        public V8ControllerOptionsData V8ControllerOptions { get; set; }
    }

    /// <summary>
    /// AccessTime and ShuntTime are bytes (0–255), narrower than the ushort times in
    /// StandardDoorData. DoorOptions is a 64-bit ulong.
    /// </summary>
    public class V8DoorData
    {
        public byte AlarmGroup { get; set; }
        public byte AccessTime { get; set; }
        public byte ShuntTime { get; set; }
        public byte? OverrideTimezone { get; set; }
        public byte? EgressTimezone { get; set; }
        public byte? LowSecurityTimezone { get; set; }
        public ulong DoorOptions { get; set; }
        public byte? InRegion { get; set; }
        public byte CardFormat { get; set; }
        public byte? OutRegion { get; set; }
        public byte RandomPercentage { get; set; }
        /// <summary>
        /// Areas starts null, not empty.
        /// </summary>
        public List<byte> Areas { get; set; }
        public byte DoorInput { get; set; }
        public byte DOTLInput { get; set; }
        public byte EgressInput { get; set; }
        public byte LockRelay { get; set; }
        public ushort ShuntInputs { get; set; }
        public ushort InterlockInputs { get; set; }
        public byte ForcedRelay { get; set; }
        public byte DOTLRelay { get; set; }
        public byte FaultRelay { get; set; }
        public byte WarningRelay { get; set; }
        public byte WarningTime { get; set; }
        public byte ExtendedAccessTime { get; set; }
        public byte ExtendedShuntTime { get; set; }
        public byte AntiPassbackTime { get; set; }
        public byte? AuthorisedRAS { get; set; }
        public DoorEventFlagTriggerData EventFlagTriggerData { get; set; }
    }

    /// <summary>
    /// The floor range and the starting relay and input are nullable bytes. Nothing here ties
    /// TotalFloors to StartFloor, LastFloor or the LandingFloors count.
    /// </summary>
    public class V8LiftData
    {
        public byte? OverrideGroup { get; set; }
        public byte? SecurityGroup { get; set; }
        public byte? SecurityKey { get; set; }
        public byte LiftFlags { get; set; }
        public byte? StartFloor { get; set; }
        public byte? LastFloor { get; set; }
        public byte? StartingRelay { get; set; }
        public byte? StartingInput { get; set; }
        public byte? LiftBank { get; set; }
        public byte? LiftCar { get; set; }
        public List<byte> LandingFloors { get; set; }
        public byte TotalFloors { get; set; }
        public ushort AccessTime { get; set; }
        public ushort ExtendedAccessTime { get; set; }
    }

    /// <summary>
    /// Area and area group pair; both default to 0.
    /// </summary>
    public class VaultAreaData
    {
        public byte Area { get; set; }
        public byte AreaGroup { get; set; }
    }
}
