namespace quadavan.ServiceCore.Shared
{
    /// <summary>
    /// Values are explicit, and not every number from 0 to 334 is assigned. Casting an unassigned
    /// integer gives an unnamed EventCode that Enum.IsDefined rejects. default(EventCode) is
    /// Undefined.
    /// </summary>
    public enum EventCode
    {
        Undefined = 0,
        Offline = 1,
        Online = 2,
        Alarm = 3,
        /// <summary>
        /// Many conditions come as a pair at consecutive numbers, the condition first and then its
        /// restore, for example MainsFail 22 and MainsFailRestored 23. Not every pair follows this,
        /// so a restore cannot always be found by adding one.
        /// </summary>
        AlarmRestored = 4,
        Secured = 5,
        Accessed = 6,
        Isolated = 7,
        Deisolated = 8,
        Tamper = 9,
        TamperRestored = 10,
        SecureAlarm = 11,
        SecureAlarmRestored = 12,
        UnsupportedEvent = 13,
        DetectorDirty = 14,
        DetectorDirtyRestore = 15,
        DetectorSupervision = 16,
        DetectorSupervisionRestore = 17,
        DetectorLowBattery = 18,
        DetectorLowBatteryRestore = 19,
        MultibreakAlarm = 20,
        MultibreakAlarmRestore = 21,
        MainsFail = 22,
        MainsFailRestored = 23,
        BatteryLow = 24,
        BattLowRestored = 25,
        FuseFail = 26,
        FuseFailRestored = 27,
        BattTestStart = 28,
        BattTestFinish = 29,
        BattTestFail = 30,
        BattTestRestored = 31,
        CpuRestart = 32,
        EncryptionReset = 33,
        DipSwitchChanged = 34,
        Depolled = 35,
        Polled = 36,
        UserDuress = 37,
        UserDuressRestored = 38,
        UserTamper = 39,
        UserTamperRestored = 40,
        UserBatteryLow = 41,
        UserBattLowRestored = 42,
        RFJam = 43,
        RFJamRestored = 44,
        SirenFail = 45,
        SirenRestored = 46,
        BatteryMissing = 47,
        BattMissingRestored = 48,
        Failure = 49,
        FailRestored = 50,
        Fault = 51,
        FaultRestored = 52,
        UserDbFull = 53,
        UserDbFullRestored = 54,
        UserDbDefaulted = 55,
        UserDbCorrupted = 56,
        NoDialTone = 57,
        DialAttemptFailed = 58,
        AdemcoRetransmit = 59,
        NoAdemcoHandshake = 60,
        TooManyRetries = 61,
        AutoTestCall = 62,
        AutoTestCallFailed = 63,
        EventBufferReset = 64,
        ConfigurationRestored = 65,
        FirmwareUpgradeStarted = 66,
        FirmwareUpgradeComplete = 67,
        RadioSignalStrength = 68,
        ServiceRequired = 69,
        PowerSupplyShutdown = 70,
        PowerSupplyShutdownRestored = 71,
        /// <summary>
        /// The HLL_ members form their own block from 72 to 81 and use the same
        /// condition-then-restore pairing.
        /// </summary>
        HLL_Offline = 72,
        HLL_Online = 73,
        HLL_LowBattery = 74,
        HLL_LowBattRestored = 75,
        HLL_Tamper = 76,
        HLL_TamperRestored = 77,
        HLL_FuseFail = 78,
        HLL_FuseFailRestored = 79,
        HLL_MainsFail = 80,
        HLL_MainsFailRestored = 81,
        Unlocked = 82,
        Locked = 83,
        AutoUnlocked = 84,
        AutoLocked = 85,
        AccessDenied = 86,
        AccessDeniedNotInGroup = 87,
        AccessGranted = 88,
        SoftwareConnected = 89,
        InvalidCosEvent = 90,
        ControllerLicenseExceeded = 91,
        CommsMessage = 92,
        Open = 93,
        Closed = 94,
        Enabled = 95,
        Disabled = 96,
        ReaderEnabled = 97,
        ReaderDisabled = 98,
        DoorForced = 99,
        DoorForcedRestored = 100,
        DoorOpenTooLong = 101,
        DOTLRestored = 102,
        DoorInputFault = 103,
        DoorInputFaultRestored = 104,
        DoorInput2Fault = 105,
        DoorInput2FaultRestored = 106,
        DoorEgressFault = 107,
        DoorEgressFaultRestored = 108,
        DoorInterlock1Fault = 109,
        DoorInterlock1FaultRestored = 110,
        DoorInterlock2Fault = 111,
        DoorInterlock2FaultRestored = 112,
        DoorInterlock3Fault = 113,
        DoorInterlock3FaultRestored = 114,
        ReaderFault = 115,
        ReaderFaultRestored = 116,
        ReaderTamper = 117,
        ReaderTamperRestored = 118,
        Reader2Enabled = 119,
        Reader2Disabled = 120,
        Reader2Fault = 121,
        Reader2FaultRestored = 122,
        LocalAlarm = 123,
        LocalAlarmRestored = 124,
        Unsealed = 125,
        Sealed = 126,
        Active = 127,
        Inactive = 128,
        On = 129,
        Off = 130,
        OnLevel = 131,
        OffLevel = 132,
        OutOfTimezone = 133,
        WithinTimezone = 134,
        WaitForConnection = 135,
        Connecting = 136,
        RasCodeAttemptsFail = 137,
        BatteryFail = 138,
        BatteryFailRestored = 139,
        AreaSearchIncomplete = 140,
        AreaStayAreaPartiallyArmed = 141,
        InvalidTimezone = 142,
        SoftPassback = 143,
        AreasSecure = 144,
        HardPassback = 145,
        InvalidCardAndPIN = 146,
        AccessGrantedRegion = 147,
        AccessGrantedIn = 148,
        AccessGrantedOut = 149,
        DualCustody = 150,
        InvalidPIN = 151,
        Egress = 152,
        TraceUser = 153,
        Unsecure = 154,
        TimedAntiPassbackRelease = 155,
        TimedAntiPassbackBufferRestore = 156,
        TimedAntiPassbackBufferFull = 157,
        NoAreaControl = 158,
        PinNotEntered = 159,
        PinBeforeCard = 160,
        DualCustodyTimeout = 161,
        AlarmControlInvalidTZ = 162,
        FloorNotInGroup = 163,
        TimedUnlock = 164,
        TimedLock = 165,
        UserRandomlySelected = 166,
        LockoutTimerActive = 167,
        MaxUsersInRegion = 168,
        InterlockActive = 169,
        TooFewHighSecurityUsersInRegion = 170,
        TestFail = 171,
        TestFailRestored = 172,
        ExitAlarm = 173,
        ExitAlarmRestored = 174,
        TestSuccessful = 175,
        InputDelayStarted = 176,
        SuspicionButtonActivated = 177,
        TwinTripTimerStarted = 178,
        CourierIn = 179,
        DelayedResetPressed = 180,
        ChargerFault = 181,
        ChargerFaultRestored = 182,
        WiegandTamper = 183,
        WiegandTamperRestored = 184,
        TooFewHighSecUsersInRegionAlarm = 185,
        TooFewHighSecUsersInRegionRestored = 186,
        AllUsersReleasedFromRegion = 187,
        UltraSyncEvent = 188,
        RadioEvent = 189,
        RadioPPPEvent = 190,
        /// <summary>
        /// The hex suffixes are only part of the names. These members are 191, 192 and 193.
        /// </summary>
        RadioCMEEvent0x32 = 191,
        RadioCMEEvent0x33 = 192,
        RadioCMEEvent0x59 = 193,
        CodeEntered = 194,
        DuressCodeEntered = 195,
        DuressCodeRestore = 196,
        AutoSecure = 197,
        AutoAccessed = 198,
        LockedOut = 199,
        AccessGrantedFloor = 201,
        FloorLanded = 202,
        MenuEntered = 203,
        MenuExited = 204,
        AnswerDialInCall = 205,
        DialForService = 206,
        CallbackTriggered = 207,
        UserAdded = 208,
        UserDeleted = 209,
        DoorGroupAdded = 210,
        FloorGroupAdded = 211,
        HolidayAdded = 212,
        InstallMenuEntered = 213,
        FilmLow = 214,
        FilmOut = 215,
        FilmOutRestore = 216,
        DeadManAlarm = 217,
        AccessTestStarted = 218,
        AccessTestOver = 219,
        AccessTestFailed = 220,
        AccessTestCompleted = 221,
        SecureTestStarted = 222,
        SecureTestOver = 223,
        SecureTestFailed = 224,
        SecureTestCompleted = 225,
        FilmLowRestore = 226,
        LocalAlarmAcked = 227,
        AutoReset = 228,
        ServiceIn = 229,
        ServiceOut = 230,
        ServiceRequested = 231,
        LineFaultMonitorFail = 232,
        /// <summary>
        /// LineFaultMonitorRestore is 234, two above LineFaultMonitorFail at 232, not one above it.
        /// </summary>
        LineFaultMonitorRestore = 234,
        RemoteDialIn = 235,
        DirectConnectViaJ15 = 236,
        RemoteDisconnection = 237,
        ProgramModeEntered = 238,
        ProgramModeExited = 239,
        EthernetLinkFail = 240,
        EthernetLinkRestored = 241,

        EthernetHeartbeatFail = 242,
        EthernetHeartbeatRestored = 243,
        EthernetHardwareInitFailed = 244,
        EthernetHardwareInitRestored = 245,
        DuraPollEvent = 246,
        DuraPollRestored = 247,
        NetworkDenialOfService = 248,
        NetworkDenialOfServiceRestored = 249,

        UltraSyncSecondarySimLinkFail = 250,
        UltraSyncSecondarySimLinkRestored = 251,

        IncorrectModelConfigured = 252,
        CommandActionFailed = 253,
        TimeChangeExtended = 254,

        /// <summary>
        /// CardNotInIUM is 255, the largest byte value. From CardNotInIUMExtended at 256 on, values
        /// need more than eight bits.
        /// </summary>
        CardNotInIUM = 255,
        CardNotInIUMExtended = 256,
        FirmwareUpgradeProgress = 257,


        PerformAction = 258,

        PerformDbChange = 259,

        Login = 260,

        Logout = 261,

        ClearFirmwareVersion = 262,

        RequestingStatus = 263,
        RequesStatusComplete = 264,

        ShortState = 265,
        OpenState = 266,

        AuditAckedAlarm = 267,
        OperAckedAlarm = 268,

        RemoteReaderEnabled = 269,
        RemoteReaderDisabled = 270,
        FirmwareVersion = 271,

        DeletingConfig = 272,

        Encrypted = 273,

        TriggerActive = 274,

        TzActive = 275,
        DisabledTzActive = 276,

        OutputActive = 277,
        TriggerInvert = 278,

        EventFlagState = 279,

        CallButtonLatched = 280,
        Unencrypted = 281,

        CameraPopupEnabled = 282,
        CameraPopupDisabled = 283,
        AreaSearchFail = 284,
        AreaSearchFailRestored = 285,

        CommsFault = 286,
        CommsFaultRestored = 287,

        CommsHardwareFail = 288,
        CommsHardwareRestored = 289,

        RetrieveDataInProgress = 290,
        RetrieveDataComplete = 291,

        OperatorLicenseExceeded = 292,
        SystemLicenseExpired = 293,
        SystemLicenseNotFound = 294,

        /// <summary>
        /// The start events at 295 and 296 come before their Complete events at 297 and 298, so
        /// each pair is two apart rather than adjacent.
        /// </summary>
        RetrievingConfig = 295,
        SendingConfig = 296,
        RetrieveConfigComplete = 297,
        SendConfigComplete = 298,

        LicenseMismatched = 299,


        /// <summary>
        /// RetrieveDataFailed at 300 sits apart from RetrieveDataInProgress at 290 and
        /// RetrieveDataComplete at 291.
        /// </summary>
        RetrieveDataFailed = 300,
        CommsCommandFailed = 301,
        EnrollmentInProgress = 302,

        CredentialMismatched = 303,

        ConnectionRequestReceived = 304,

        AccessGroupListModified = 305,

        UnableToAllocateUserNumber = 306,

        /// <summary>
        /// SendDataInProgress, SendDataComplete and SendDataFailed are consecutive, from 307 to
        /// 309.
        /// </summary>
        SendDataInProgress = 307,

        SendDataComplete = 308,
        SendDataFailed = 309,

        InactivityTimeout = 310,
        InactivityWarning = 311,

        RegionOccupancyLimitExceeded = 312,
        RegionOccupancyLimitRestored = 313,

        AssetServiceRequired = 314,

        DgpTypeMismatched = 315,
        ConversionStarted = 316,
        ConversionCompleted = 317,
        ConversionFailed = 318,
        ConversionWarning = 319,
        EmailConflict = 320,

        InServiceMode = 321,
        OutServiceMode = 322,
        ActivatedMacroEvent = 323,
        OperDeletedAlarm = 324,

        UpdatePeripherialStarted = 325,
        UpdatePeripherialFinished = 326,
        PurgedHistory = 327,

        /// <summary>
        /// For 80, 90 and 95 percent, the full and restored events sit at consecutive numbers from
        /// 328 to 333.
        /// </summary>
        Disk80PercentFull = 328,
        Disk80PercentRestored = 329,
        Disk90PercentFull = 330,
        Disk90PercentRestored = 331,
        Disk95PercentFull = 332,
        Disk95PercentRestored = 333,
        /// <summary>
        /// This is 334, while IncorrectModelConfigured is 252, so its restore cannot be found by
        /// adding one.
        /// </summary>
        IncorrectModelConfiguredRestore = 334,

        /// <summary>
        /// Event kinds that TcUtility.GetEventCodeColor names; no panel of this product reports
        /// them. They sit above IncorrectModelConfiguredRestore so no existing number changes.
        /// </summary>
        Alarm1Activated = 1000,
        Alarm1Reset = 1001,
        Alarm1Disabled = 1002,
        Alarm2Activated = 1003,
        Alarm2Disabled = 1004,
        Alarm3Activated = 1005,
        Alarm3Completed = 1006,
        Alarm3Disabled = 1007,
        Alarm4Activated = 1008,
        PreAlarm1Activated = 1009,
        PreAlarm1Reset = 1010,
        PreAlarm2Activated = 1011,
        PreAlarm2Reset = 1012,
        PreAlarmOpenDoorActivated = 1013,
        OpenDoorTooLong = 1014,
        BatteryFaultActivated = 1015,
        BatteryFaultReset = 1016,
        HighLoadShed = 1017,
        HighLoadShedReset = 1018,
    }
}
