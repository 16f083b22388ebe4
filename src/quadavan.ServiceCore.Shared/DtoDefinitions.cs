namespace quadavan.ServiceCore.Shared;

public class AlarmGroupData
{
    public UInt16 TextWord { get; set; }
    public byte Area { get; set; }
    public byte AreaGroup { get; set; }
    public uint AlarmGroupFlags { get; set; }
    public byte UserCategories { get; set; }
    public uint Menus { get; set; }
    public byte? TimezoneNo { get; set; }
    public int AlternateAlarmGroup { get; set; }
}

public class AllPanelOptionsData
{
    public AutoResetData AutoReset { get; set; }
    public BatteryTestData AutBatteryTest { get; set; }
    /// <summary>
    /// Gets or sets the clock correction.
    /// </summary>
    /// <value>The clock correction.</value>
    public ClockCorrectionData ClockCorrection { get; set; }
    /// <summary>
    /// Gets or sets the custom RAS display.
    /// </summary>
    /// <value>The custom RAS display.</value>
    public CustomRasDisplayData CustomRasDisplay { get; set; }
    /// <summary>
    /// Gets or sets the next service.
    /// </summary>
    /// <value>The next service.</value>
    public NextServiceData NextService { get; set; }
    /// <summary>
    /// Gets or sets the summary event flags.
    /// </summary>
    /// <value>The summary event flags.</value>
    public SummaryEventFlagsData SummaryEventFlags { get; set; }
    /// <summary>
    /// Gets or sets the system options.
    /// </summary>
    /// <value>The system options.</value>
    public SystemOptionsData SystemOptions { get; set; }
    /// <summary>
    /// Gets or sets the timers.
    /// </summary>
    /// <value>The timers.</value>
    public TimersData Timers { get; set; }
    /// <summary>
    /// Gets or sets the vault area.
    /// </summary>
    /// <value>The vault area.</value>
    public VaultAreaData VaultArea { get; set; }
    /// <summary>
    /// Gets or sets the UltraSync.
    /// </summary>
    /// <value>The UltraSync.</value>
    public UltraSyncOptionsData UltraSyncOptions { get; set; }
}
public class AreaData
{
    public int EntryTime { get; set; }
    public int ExitTime { get; set; }
    public Int16 E_Access { get; set; }
    public Int16 E_Unsealed { get; set; }
    public Int16 E_Isolate { get; set; }
    public Int16 E_SecureAlarm { get; set; }
    public Int16 E_AccessAlarm { get; set; }
    public Int16 E_LocalAlarm { get; set; }
    public Int16 E_Exit { get; set; }
    public Int16 E_Entry { get; set; }
    public Int16 E_Warning { get; set; }
    public Int16 E_Camera { get; set; }
    public Int16 E_PreAlarm { get; set; }
    /// <summary>
    /// E_Siren //Alarm Speaker
    /// </summary>
    public Int16 E_Siren { get; set; }
    public Int16? OutTZ { get; set; }
    public int AccessTime { get; set; }
    public int AccountCode { get; set; }
    public int PerimeterArea { get; set; }
    public byte? PreferredCamera { get; set; }

}
/// <summary>
/// Equality and hashing ignore Assigned, so two areas that differ only in Assigned count as
/// duplicates in sets and dictionaries.
/// </summary>
public class AssignedArea : IEquatable<AssignedArea>
{
    /// <summary>
    /// true - assigned
    /// false - not assigned
    /// </summary>
    public bool Assigned { get; set; }
    public int Area { get; set; }
    public bool Arm { get; set; }
    public bool Disarm { get; set; }
    public bool Reset { get; set; }
    public bool Timed { get; set; }

    /// <summary>
    /// Equalses the specified other.
    /// </summary>
    /// <param name="other">The other.</param>
    /// <remarks>
    /// Only compare 5 properties (not Assigned)
    /// </remarks>
    public bool Equals(AssignedArea? other)
    {
        // Any non-null AssignedArea with the same five values is equal, whatever its Assigned
        // state.
        if (other == null)
        {
            return false;
        }

        return other.Area == this.Area
            && other.Arm == this.Arm
            && other.Disarm == this.Disarm
            && other.Reset == this.Reset
            && other.Timed == this.Timed;
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as AssignedArea);
    }

    /// <summary>
    /// Calculates the hash code
    /// </summary>
    /// <remarks>
    /// Only Tuple 5 properties (not Assigned)
    /// </remarks>
    public override int GetHashCode()
    {
        // Uses the same five fields as Equals so that equal instances hash alike.
        return (Area, Arm, Disarm, Reset, Timed).GetHashCode();
    }
}
public class AreaGroupData
{
    public IList<AssignedArea> AssignedAreas { get; set; } = null!;
}
public class AreaLinkData
{
    public byte Area { get; set; }
    public byte AreaGroup { get; set; }
}
public class AutoAccessSecureData
{
    /// <summary>
    /// Gets or sets the timezone number.
    /// </summary>
    /// <value>The timezone number.</value>
    public byte Timezone { get; set; }

    /// <summary>
    /// Gets or sets the access area number.
    /// </summary>
    /// <value>The access area number.</value>
    /// <remarks>
    /// Upon access, arm this access area. Defined for each secure timezone, total <see cref="ServiceCore::Panel::Constants::NUM_SECURE_TIMEZONES"/> arrays.
    /// This value must range from 0 to 3. Secure means arming a particular access area at a specific time, generally at the end of the workday.
    /// </remarks>
    public byte AlarmGroupNo { get; set; }
}
public class AutomationData
{
    public byte E_Trigger { get; set; }
    public byte ControlFlags { get; set; }
    public byte RampRate { get; set; }
    public byte RampDownToLevel { get; set; }
    public byte RampUpToLevel { get; set; }
    public UInt16 StayOnFor { get; set; }
    public byte TZToDisableTrigger { get; set; }
    public byte TZToActivateTrigger { get; set; }
    public byte E_Output { get; set; }
    public byte ResetEventFlagAtLevel { get; set; }
    public byte SetEventFlagAtLevel { get; set; }
    public byte ProtocolForZone { get; set; }
    public byte BusNumber { get; set; }
    public byte GroupNumber { get; set; }
    public byte AppNumber { get; set; }
    public byte RasNumber { get; set; }
}
public class AutoResetData
{
    public byte AutoResetTime { get; set; }

    public byte AlarmGroup { get; set; }

}
public class BatteryTestData
{
    public byte TestFrequency { get; set; }
    public byte StartHour { get; set; }
    public byte StartMinute { get; set; }
    /// <summary>
    /// Gets or sets the recharge time.
    /// </summary>
    /// <value>
    /// The time to test recharge in hours. Defined for each panel.
    /// This value must range from 0 to 24. 
    /// Note: When the auto battery test UI control is changed from "Hours" to "Hour/Minutes",
    /// the hour value is sent as it is and the minute is zero always.
    /// </value>
    public byte Time { get; set; }
}

public class BusConfigData
{
    public byte BusId { get; set; }
    public byte ProtocolId { get; set; }
    public byte BaudRate { get; set; }
    public string? EncryptionKey { get; set; }

}

public class CardProgrammerData
{
    /// <summary>
    /// User APP Lock password by a string.
    /// </summary>
    public string? SecurityPassword { get; set; }
    public ProgrammerSettings? ProgrammerSettings { get; set; }
}
public class ProgrammerSettings
{
    /// <summary>
    /// Gets or sets a value indicating whether [card password lock].
    /// </summary>
    /// <value><c>true</c> if [card password lock]; otherwise, <c>false</c>.</value>
    public bool CardPasswordLock { get; set; }
    public int CardSecurityCode1 { get; set; }
    public int CardSecurityCode2 { get; set; }
    public int CardSecurityCode3 { get; set; }
    public int CardSecurityCode4 { get; set; }
    public IList<SiteCodeLimit>? SiteCodeLimits { get; set; }
}

public class SiteCodeLimit
{
    public int Minimum { get; set; }
    public int Maximum { get; set; }
}
