namespace quadavan.Services
{
    /// <summary>
    /// Event codes reported by a panel. Values are grouped by subsystem, not in numeric order, so a
    /// new member must be checked against every value in the list to avoid a duplicate.
    /// </summary>
    public enum CosType
    {
        InputAlarm = 0,
        InputTamper = 1,
        InputAlarmRestored = 2,
        InputTamperRestored = 3,
        InputSecureAlarm = 4,
        InputSecureAlarmRestored = 5,
        InputIsolated = 6,
        InputDeisolated = 7,
        CodeEntered = 8,
        DuressCodeEntered = 9,
        DuressCodeRestore = 10,
        AreaSecured = 11,
        AreaAccessed = 12,

        /// <summary>
        /// Codes in the sections of this list are not contiguous; some numbers between them are
        /// left unassigned.
        /// </summary>
        AreaOutOfTimezone = 57,
        AreaWithinTimezone = 58,

        DetectorDirty = 69,
        DetectorDirtyRestore = 70,

        DetectorSupervision = 71,
        DetectorSupervisionRestore = 72,

        DetectorLowBattery = 73,
        DetectorLowBatteryRestore = 74,

        CardNotInIUM = 75,

        MultibreakAlarm = 87,
        MultibreakAlarmRestore = 88,

        /// <summary>
        /// DGP codes, each fault usually paired with a restore code one higher.
        /// </summary>
        DgpOffline = 15,
        DgpOnline = 16,
        DgpMainsFail = 19,
        DgpMainsRestored = 20,
        DgpBatteryLow = 21,
        DgpBatteryLowRestored = 22,
        DgpFuseFail = 23,
        DgpFuseRestored = 24,
        DgpSirenFail = 25,
        DgpSirenRestored = 26,
        DgpTamper = 27,
        DgpTamperRestored = 28,
        DgpBattTestStart = 29,
        DgpBattTestFinish = 30,
        DgpBattTestFail = 31,
        DgpBattTestRestored = 32,
        DgpCpuRestart = 33,
        /// <summary>
        /// Odd gaps such as 34, 36 and 38 are not assigned in this list.
        /// </summary>
        DgpEncryptionReset = 35,
        DgpDipSwitchChanged = 37,
        DgpDepolled = 39,
        DgpPolled = 40,
        DgpIsolated = 41,
        DgpDeisolated = 42,

        /// <summary>
        /// Placed by value next to the high DGP codes, apart from the earlier group.
        /// </summary>
        DgpTimeChangeExtended = 242,
        DgpTooFewHighSecUsersInRegionAlarm = 243,
        DgpTooFewHighSecUsersInRegionRestored = 244,
        DgpAllUsersReleasedFromRegion = 245,

        DgpBatteryMissing = 249,
        DgpBattMissingRestored = 250,

        /// <summary>
        /// DGP user device events, sitting between the area and comms codes by value.
        /// </summary>
        DgpUserDuress = 63,
        DgpUserDuressRestored = 64,
        DgpUserTamper = 65,
        DgpUserTamperRestored = 66,
        DgpUserBatteryLow = 67,
        DgpUserBattLowRestored = 68,

        DgpRFJam = 85,
        DgpRFJamRestored = 86,

        /// <summary>
        /// Each fault is paired with a restore code one higher.
        /// </summary>
        CommsPathFail = 89,
        CommsPathRestored =	90,
        CommsFault = 91,
        CommsFaultRestored = 92,
        CommsHardwareFail = 93,
        CommsHardwareRestored =	94,
        UserDbFull = 95,
        UserDbFullRestored = 96,

        /// <summary>
        /// Listed out of numeric order; 105 and 106 follow below.
        /// </summary>
        InputTestFail =	101,
        InputTestFailRestored = 102,
        InputExitAlarm = 103,
        InputExitAlarmRestored = 104,
        InputTestSuccessful = 107,

        UserDbDefaulted = 105,
        UserDbCorrupted = 106,
        /// <summary>
        /// Values from 0xFE00 up go past a single byte and need at least 16 bits.
        /// </summary>
        CommsPathNoDialTone = 0xFE00,  
        CommsPathDialAttemptFailed = 0xFE01,  
        CommsPathAdemcoRetransmit = 0xFE02,  
        CommsPathNoAdemcoHandshake = 0xFE03,  
        CommsPathTooManyRetries = 0xFE0A,  
        CommsPathUltraSyncEvent = 0xFE0B,  
        /// <summary>
        /// Codes in the 0xFF range are not sorted by value; 0xFF45 to 0xFF48 come after 0xFF49.
        /// </summary>
        CommsPathAutoTestCall = 0xFF1A,  
        CommsPathSoftwareConnected = 0xFF24,  
        CommsPathAutoTestCallFailed = 0xFF44,  
        CommsPathEventBufferReset = 0xFF49,  
        CommsConfigurationRestored = 0xFF45,  
        CommsFirmwareUpgradeStarted = 0xFF46,  
        CommsFirmwareUpgradeComplete = 0xFF47,  
        CommsRadioSignalStrength = 0xFF48,  
        DgpServiceRequired = 0xFF4A,  
        DgpPowerSupplyShutdown = 0xFF4B,  
        DgpPowerSupplyShutdownRestored = 0xFF4C,

        /// <summary>
        /// In this group the restore code is one lower than its fault, the reverse of the other
        /// pairs.
        /// </summary>
        DgpHLL_Offline = 176,  
        DgpHLL_Online = 177,  
        DgpHLL_LowBattery = 181,  
        DgpHLL_LowBattRestored = 180,  
        DgpHLL_Tamper = 183,  
        DgpHLL_TamperRestored = 182,  
        DgpHLL_FuseFail = 185,  
        DgpHLL_FuseFailRestored = 184,  
        DgpHLL_MainsFail = 187,  
        DgpHLL_MainsFailRestored = 186,  
        CommsHardwareRadioEvent = 0xFE0C,  
        CommsHardwareRadioPPPEvent = 0xFE0D,  
        /// <summary>
        /// The hex suffix in each name is the low byte of its value.
        /// </summary>
        CommsHardwareRadioCMEEvent0x32 = 0xFE32,  
        CommsHardwareRadioCMEEvent0x33 = 0xFE33,  
        CommsHardwareRadioCMEEvent0x59 = 0xFE59,
        /// <summary>
        /// Continues the 0xFF extended DGP codes, separate from 0xFF4A to 0xFF4C above.
        /// </summary>
        DgpBatteryFault = 0xFF54,  
        DgpBatteryRestored = 0xFF55,  
        DgpChargerFault = 0xFF56,  
        DgpChargerFaultRestored = 0xFF57,  
        DgpWiegandTamper = 0xFF58,  
        DgpWiegandTamperRestored = 0xFF59,  
        DgpUpdatePeripherialStarted = 0xFF5A,  
        DgpUpdatePeripherialFinished = 0xFF5B,

        /// <summary>
        /// Floor and door codes; locked and unlocked states come as pairs of adjacent values.
        /// </summary>
        FloorAutoSecure = 128,
        FloorAutoAccessed = 129,
        FloorManualSecure = 130,
        FloorManualAccessed = 131,

        DoorUnlocked = 134,
        DoorLocked = 135,

        DoorAutoUnlocked = 136,
        DoorAutoLocked = 137,

        DoorAccessDenied = 139,

        /// <summary>
        /// Denial reasons are spread over 140 to 145, 152, 154, 213 to 217 and 246 to 248.
        /// </summary>
        DoorAccessDeniedNotInGroup = 140,
        DoorAccessDeniedInvalidTimezone = 141,
        DoorAccessGrantedSoftPassback = 142,
        DoorAccessDeniedAreasSecure = 143,
        DoorAccessDeniedHardPassback = 144,
        DoorAccessDeniedInvalidCardAndPIN = 145,
        DoorAccessGranted = 146,
        DoorAccessGrantedRegion = 147,

        DoorAccessGrantedIn = 148,
        DoorAccessGrantedOut = 149,

        DoorAccessDeniedDualCustody = 152,
        DoorAccessGrantedFloor = 153,

        DoorAccessDeniedInvalidPIN = 154,
        DoorAccessGrantedEgress = 157,
        DoorDisabled = 160,
        DoorEnabled = 161,
        TraceUser = 163,

        DoorOpened = 165,
        DoorClosed = 166,
        DoorForced = 167,
        DoorForcedRestored = 168,

        DoorOpenTooLong = 169,
        /// <summary>
        /// Restore code for DoorOpenTooLong.
        /// </summary>
        DOTLRestored = 170,

        DoorReaderDisabled = 171,
        DoorReaderEnabled = 172,
        LiftFloorLanded = 173,
        DoorUnsecure = 174,
        DoorSecure = 175,
        DoorTimedAntiPassbackRelease = 178,
        DoorTimedAntiPassbackBufferRestore = 190,
        DoorTimedAntiPassbackBufferFull = 191,
        DoorAccessDeniedNoAreaControl = 213,
        DoorAccessDeniedPinNotEntered = 214,
        DoorAccessDeniedPinBeforeCard = 215,
        DoorAccessDeniedDualCustodyTimeout = 216,
        DoorAccessDeniedAlarmControlInvalidTZ = 217,

        /// <summary>
        /// Placed ahead of 218 and 219 although its value is higher.
        /// </summary>
        DoorAccessDeniedFloorNotInGroup = 220,

        DoorTimedUnlock = 218,
        DoorTimedLock = 219,

        DoorFault = 221,
        DoorFaultRestored = 222,

        DoorAccessGrantedUserRandomlySelected = 223,
        DoorAccessDeniedLockoutTimerActive = 224,

        DoorInputFault = 225,
        DoorInputFaultRestored = 226,

        DoorEgressFault = 227,
        DoorEgressFaultRestored = 228,

        DoorInterlockFault = 229,
        DoorInterlockFaultRestored = 230,

        DoorReaderFault = 239,
        DoorReaderFaultRestored = 240,

        DoorAccessDeniedMaxUsersInRegion = 246,
        DoorAccessDeniedInterlockActive = 247,
        DoorAccessDeniedTooFewHighSecurityUsersInRegion = 248,

        DoorIsolated = 251,
        DoorDeisolated = 252,

        /// <summary>
        /// Input seal state; 150 and 151 fall inside the door code range.
        /// </summary>
        InputUnsealed = 150,
        InputSealed =	151,

        MenuEntered = 192,
        MenuExited = 193,
        InputLocalAlarm = 194,
        InputLocalAlarmRestored = 195,
        InputDelayStarted =	196,
        InputSuspicionButtonActivated =	199,
        InputTwinTripTimerStarted = 211,
        /// <summary>
        /// Extended input codes above the single-byte range.
        /// </summary>
        InputCourierIn = 0xFF05,
        InputDelayedResetPressed = 0xFF14,

        RelayActive = 132,
        RelayInactive = 133,

        AutomationOn = 209,
        AutomationOff = 210,

        /// <summary>
        /// RAS codes; offline and online come before the tamper pair.
        /// </summary>
        RasOffline = 13,
        RasOnline = 14,
        RasTamper = 43,
        RasTamperRestore = 44,
        RasCodeAttemptsFail =	45,
        RasCpuRestart = 47,
        RasEncryptionReset = 49,
        RasDipSwitchChanged = 51,
        RasDepolled = 53,
        RasPolled = 54,
        RasIsolated = 55,
        /// <summary>
        /// Deisolate counterpart of RasIsolated.
        /// </summary>
        RasDisolated = 56,

        RasBatteryFail =	231,
        RasBatteryFailRestored = 232,
        RasBatteryLow =	233,
        RasBatteryLowRestored = 234,
        RasMainsFail = 235,
        RasMainsFailRestored = 236,
        /// <summary>
        /// Its restore code is 0xFF5E, not 0xFF5D, which IncorrectModelConfiguredRestore uses.
        /// </summary>
        RasIncorrectModelConfigured = 0xFF5C,
        RasIncorrectModelConfiguredRestore = 0xFF5E,

        AreaSearchIncomplete = 97,
        AreaSearchFail = 99,
        AreaSearchFailRestored = 100,
        AreaStayAreaPartiallyArmed = 108,

        AnswerDialInCall = 200,
        DialForService = 201,
        CallbackTriggered = 202,

        UserAdded = 203,
        UserDeleted = 204,

        DoorGroupAdded = 205,
        FloorGroupAdded = 206,
        HolidayAdded = 207,
        InstallMenuEntered = 208,

        /// <summary>
        /// Extended 0xFF codes for film, tests and access; FilmLowRestore is 0xFF29, set apart from
        /// the rest.
        /// </summary>
        FilmLow = 0xFF00,
        FilmOut = 0xFF01,
        FilmOutRestore = 0xFF03,
        DeadManAlarm = 0xFF06,
        CameraPopupEnable = 0xFF07,
        CameraPopupDisable = 0xFF08,
        AccessTestStarted = 0xFF09,
        AccessTestOver = 0xFF0A,
        AccessTestFailed = 0xFF0B,
        AccessTestCompleted = 0xFF0C,
        SecureTestStarted =	0xFF0D,
        SecureTestOver = 0xFF0E,
        SecureTestFailed = 0xFF0F,
        SecureTestCompleted = 0xFF10,
        FilmLowRestore = 0xFF29,

        LocalAlarmAcked = 0xFF11,
        /// <summary>
        /// Communication and service codes; Ethernet and network faults each pair with a restore
        /// code one higher.
        /// </summary>
        AutoReset = 0xFF18,
        ServiceIn = 0xFF1C,
        ServiceOut = 0xFF1D,
        ServiceRequested = 0xFF20,
        LineFaultMonitorFail = 0xFF21,
        LineFaultMonitorRestore = 0xFF22,
        RemoteDialIn = 0xFF23,
        DirectConnectViaJ15 = 0xFF25,
        RemoteDisconnection = 0xFF26,
        ProgramModeEntered = 0xFF27,
        ProgramModeExited = 0xFF28,
        EthernetLinkFail = 0xFF3C,
        EthernetLinkRestored = 0xFF3D,
        EthernetHeartbeatFail = 0xFF3E,
        EthernetHeartbeatRestored = 0xFF3F,
        EthernetHardwareInitFailed = 0xFF42,
        EthernetHardwareInitRestored = 0xFF43,
        DuraPollEvent = 0xFF4D,
        DuraPollRestored = 0xFF4E,
        NetworkDenialOfService = 0xFF4F,
        NetworkDenialOfServiceRestored = 0xFF50,
        UltraSyncSecondarySimLinkFail = 0xFF51,
        UltraSyncSecondarySimLinkRestored = 0xFF52,
        IncorrectModelConfigured = 0xFF53,
        /// <summary>
        /// Restore code for IncorrectModelConfigured, which is 0xFF53.
        /// </summary>
        IncorrectModelConfiguredRestore = 0xFF5D,

        /// <summary>
        /// 0xED is 237, a different value from CardNotInIUM, which is 75.
        /// </summary>
        CardNotInIUMExtended = 0xED,
    }
}
