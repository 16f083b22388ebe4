namespace quadavan.Auditing
{
    /// <summary>The names of the configuration lists the audit helpers recognise in a change's field path (read by nameof).</summary>
    public enum EntityNames
    {
        NacAlarmControlLevels,
        NacLiftControlLevels,
        NacInputMappings,
        NacOutputMappings,
        LandingFloors,
        FloorRelays,
        SimsData
    }

    /// <summary>
    /// Bit numbers of an alarm control level's flags (AlarmControlLevelAuditHelper names each set bit; the
    /// AlarmGroupOption text of each has the same number).
    /// </summary>
    public static class StatusHelper
    {
        public const int AREA_SPECIFIC = 4;
        public const int TCP_MENU = 8;
        public const int TC_MENU = 9;
        public const int TO_MENU = 10;
        public const int IGR_MENU = 12;
        public const int ARM_MENU = 13;
        public const int TIMED_MENU = 15;
        public const int TCP_CHANGED = 16;
        public const int TC_CHANGED = 17;
        public const int TO_CHANGED = 18;
        public const int TR_CHANGED = 19;
        public const int IGR_CHANGED = 20;
        public const int ARM_CHANGED = 21;
        public const int DISARM_CHANGED = 22;
        public const int TIMED_CHANGED = 23;
    }

    /// <summary>Bit numbers of the area control flags of a NAC alarm control level.</summary>
    public enum NacAreaLevelOptions
    {
        ARM = 0,
        DISARM = 1,
        TIMED = 2,
        RESET = 3
    }
}
