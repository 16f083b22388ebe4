/*
 * Lists the change-of-state codes as one int-backed enum. The first part gives the numeric codes,
 * in decimal up to 252 and in hex in the 0xFE00 to 0xFF5E range. The final part adds alias names
 * that share an earlier code, and names with new codes numbered one by one from 0x1000 to 0x10D7.
 * Members are grouped by subject rather than sorted, so neither the listing order nor a member's
 * neighbours show which values are free; check the whole list before assigning one.
 */
namespace quadavan.Services
{
    /// <summary>
    /// Every member has an explicit value, so moving lines changes nothing, while changing a number
    /// changes what received or stored codes map to. Casting an int that matches no member still
    /// succeeds and gives an unnamed value; Enum.IsDefined tells the two cases apart.
    /// </summary>
    public enum CosType
    {
        /// <summary>
        /// Codes 0 through 12 run without gaps, but a fault and its restore are not always adjacent
        /// here: InputAlarm is 0 and InputAlarmRestored is 2, because InputTamper takes 1.
        /// </summary>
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
        /// 57 and 58 sit far from the other area codes at 11, 12, 97 to 100 and 108, so area codes
        /// cannot be picked out by a single range check.
        /// </summary>
        AreaOutOfTimezone = 57,
        AreaWithinTimezone = 58,

        /// <summary>
        /// Each detector code from 69 to 74 is followed by its restore at the next number.
        /// </summary>
        DetectorDirty = 69,
        DetectorDirtyRestore = 70,

        DetectorSupervision = 71,
        DetectorSupervisionRestore = 72,

        DetectorLowBattery = 73,
        DetectorLowBatteryRestore = 74,

        /// <summary>
        /// CardNotInIUM is 75, while CardNotInIUMExtended further down is 0xED, which is 237; they
        /// are separate codes, and each also gets an alias name in the final part.
        /// </summary>
        CardNotInIUM = 75,

        MultibreakAlarm = 87,
        MultibreakAlarmRestore = 88,

        /// <summary>
        /// The Dgp block from 15 to 42 leaves 17, 18, 34, 36 and 38 without a name, so 34 cast to
        /// CosType prints as the number "34", not as a name.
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
        DgpEncryptionReset = 35,
        DgpDipSwitchChanged = 37,
        DgpDepolled = 39,
        DgpPolled = 40,
        DgpIsolated = 41,
        DgpDeisolated = 42,

        /// <summary>
        /// These codes fill slots between the door codes 240 and 246, and between 248 and 251, so
        /// this numeric range mixes categories.
        /// </summary>
        DgpTimeChangeExtended = 242,
        DgpTooFewHighSecUsersInRegionAlarm = 243,
        DgpTooFewHighSecUsersInRegionRestored = 244,
        DgpAllUsersReleasedFromRegion = 245,

        DgpBatteryMissing = 249,
        DgpBattMissingRestored = 250,

        /// <summary>
        /// These user-related Dgp codes from 63 to 68 put each restore one above its fault.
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
        /// 89 to 96 form four fault/restore pairs, each restore one above its fault; CommsPathFail
        /// is also reachable through the alias CommsPathNotAvailable.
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
        /// Values here are not in listing order: InputTestSuccessful (107) comes after 104, while
        /// 105 and 106 are the UserDb codes that follow it.
        /// </summary>
        InputTestFail =	101,
        InputTestFailRestored = 102,
        InputExitAlarm = 103,
        InputExitAlarmRestored = 104,
        InputTestSuccessful = 107,

        UserDbDefaulted = 105,
        UserDbCorrupted = 106,
        /// <summary>
        /// From here the codes need two bytes: 0xFE00 is 65024, far above 252, the highest decimal
        /// code. Codes with the 0xFE and 0xFF prefixes are interleaved across several blocks below,
        /// so a new code in these ranges must be checked against all of them.
        /// </summary>
        CommsPathNoDialTone = 0xFE00,  
        CommsPathDialAttemptFailed = 0xFE01,  
        CommsPathAdemcoRetransmit = 0xFE02,  
        CommsPathNoAdemcoHandshake = 0xFE03,  
        CommsPathTooManyRetries = 0xFE0A,  
        CommsPathUltraSyncEvent = 0xFE0B,  
        /// <summary>
        /// 0xFF1A and 0xFF24 sit among values used further down; for example, 0xFF23 RemoteDialIn
        /// and 0xFF25 DirectConnectViaJ15 surround 0xFF24.
        /// </summary>
        CommsPathAutoTestCall = 0xFF1A,  
        CommsPathSoftwareConnected = 0xFF24,  
        CommsPathAutoTestCallFailed = 0xFF44,  
        CommsPathEventBufferReset = 0xFF49,  
        /// <summary>
        /// 0xFF45 is listed after 0xFF49. 0xFF44 through 0xFF49 are all taken by this block, and
        /// 0xFF4A to 0xFF4C follow.
        /// </summary>
        CommsConfigurationRestored = 0xFF45,  
        CommsFirmwareUpgradeStarted = 0xFF46,  
        CommsFirmwareUpgradeComplete = 0xFF47,  
        CommsRadioSignalStrength = 0xFF48,  
        DgpServiceRequired = 0xFF4A,  
        DgpPowerSupplyShutdown = 0xFF4B,  
        DgpPowerSupplyShutdownRestored = 0xFF4C,

        /// <summary>
        /// The HLL pairs run opposite to most others, with each restore one below its fault:
        /// DgpHLL_LowBattery is 181 and DgpHLL_LowBattRestored is 180. Code that derives a restore
        /// by adding one would land on another member, here 182, DgpHLL_TamperRestored.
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
        /// The hex suffix in these three names is the low byte of the value: 0xFE32, 0xFE33 and
        /// 0xFE59.
        /// </summary>
        CommsHardwareRadioCMEEvent0x32 = 0xFE32,  
        CommsHardwareRadioCMEEvent0x33 = 0xFE33,  
        CommsHardwareRadioCMEEvent0x59 = 0xFE59,
        /// <summary>
        /// 0xFF54 to 0xFF5B hold three fault/restore pairs and a started/finished pair, with each
        /// second member one above the first.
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
        /// 128 to 131 are floor codes. 132 and 133 are taken by RelayActive and RelayInactive
        /// further down, between these codes and the door codes that start at 134.
        /// </summary>
        FloorAutoSecure = 128,
        FloorAutoAccessed = 129,
        FloorManualSecure = 130,
        FloorManualAccessed = 131,

        DoorUnlocked = 134,
        DoorLocked = 135,

        DoorAutoUnlocked = 136,
        DoorAutoLocked = 137,

        /// <summary>
        /// 138 has no name. Door access results run from 139 to 149 and continue at 152 to 157,
        /// because 150 and 151 belong to InputUnsealed and InputSealed.
        /// </summary>
        DoorAccessDenied = 139,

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

        /// <summary>
        /// DOTLRestored is 170, one above DoorOpenTooLong (169); DOOR_ALWAYS_IN_COS in the final
        /// part is an alias of 169, not a new code.
        /// </summary>
        DoorOpenTooLong = 169,
        DOTLRestored = 170,

        DoorReaderDisabled = 171,
        DoorReaderEnabled = 172,
        LiftFloorLanded = 173,
        DoorUnsecure = 174,
        DoorSecure = 175,
        /// <summary>
        /// 178 sits inside the HLL range 176 to 187, in the slot between DgpHLL_Online (177) and
        /// DgpHLL_LowBattRestored (180); 179 has no name.
        /// </summary>
        DoorTimedAntiPassbackRelease = 178,
        DoorTimedAntiPassbackBufferRestore = 190,
        DoorTimedAntiPassbackBufferFull = 191,
        DoorAccessDeniedNoAreaControl = 213,
        DoorAccessDeniedPinNotEntered = 214,
        DoorAccessDeniedPinBeforeCard = 215,
        DoorAccessDeniedDualCustodyTimeout = 216,
        DoorAccessDeniedAlarmControlInvalidTZ = 217,

        /// <summary>
        /// 220 is listed before 218 and 219; the values decide the mapping, not the order of the
        /// lines.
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

        /// <summary>
        /// Together with the Dgp codes 242 to 245 and 249 to 250, these leave 241 as the only free
        /// number between 239 and 252.
        /// </summary>
        DoorAccessDeniedMaxUsersInRegion = 246,
        DoorAccessDeniedInterlockActive = 247,
        DoorAccessDeniedTooFewHighSecurityUsersInRegion = 248,

        DoorIsolated = 251,
        DoorDeisolated = 252,

        InputUnsealed = 150,
        InputSealed =	151,

        /// <summary>
        /// 192 to 196 and 199 fall between the timed anti-passback codes at 190 and 191 and the
        /// dial-in codes that start at 200; 197 and 198 have no name.
        /// </summary>
        MenuEntered = 192,
        MenuExited = 193,
        InputLocalAlarm = 194,
        InputLocalAlarmRestored = 195,
        InputDelayStarted =	196,
        InputSuspicionButtonActivated =	199,
        InputTwinTripTimerStarted = 211,
        InputCourierIn = 0xFF05,
        InputDelayedResetPressed = 0xFF14,

        /// <summary>
        /// The relay codes 132 and 133 also have the alias names RelayActivate and RelayDeactivate
        /// in the final part. Either name gives the same value, and ToString on that value may
        /// return either name.
        /// </summary>
        RelayActive = 132,
        RelayInactive = 133,

        AutomationOn = 209,
        AutomationOff = 210,

        /// <summary>
        /// RAS codes below 231 leave gaps: after 43 and its restore 44, the codes 45, 47, 49 and 51
        /// each skip the next number, so 46, 48, 50 and 52 have no member.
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
        RasDisolated = 56,

        RasBatteryFail =	231,
        RasBatteryFailRestored = 232,
        RasBatteryLow =	233,
        RasBatteryLowRestored = 234,
        RasMainsFail = 235,
        RasMainsFailRestored = 236,
        /// <summary>
        /// RasIncorrectModelConfigured (0xFF5C) restores at 0xFF5E, not 0xFF5D, which belongs to
        /// IncorrectModelConfiguredRestore; adding one to a fault code does not reliably give its
        /// restore.
        /// </summary>
        RasIncorrectModelConfigured = 0xFF5C,
        RasIncorrectModelConfiguredRestore = 0xFF5E,

        /// <summary>
        /// 97 to 100 leave 98 unnamed. 108 follows the UserDb codes 105 and 106 and
        /// InputTestSuccessful (107).
        /// </summary>
        AreaSearchIncomplete = 97,
        AreaSearchFail = 99,
        AreaSearchFailRestored = 100,
        AreaStayAreaPartiallyArmed = 108,

        /// <summary>
        /// 200 to 208 are contiguous. The aliases RasDoorGroupAdded, RasFloorGroupAdded,
        /// RasHolidayAdded and RasInstallMenuEntered below share 205 to 208.
        /// </summary>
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
        /// Of 0xFF00 to 0xFF10, only 0xFF02 and 0xFF04 have no name; 0xFF05 is InputCourierIn
        /// above. FilmOutRestore is 0xFF03, while FilmLowRestore is far away at 0xFF29.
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

        /// <summary>
        /// This 0xFF block is shared with the comms, battery and RAS codes above. 0xFF4D to 0xFF53
        /// follow 0xFF4A to 0xFF4C, and 0xFF5D sits between 0xFF5C and 0xFF5E from the RAS list.
        /// </summary>
        LocalAlarmAcked = 0xFF11,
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
        IncorrectModelConfiguredRestore = 0xFF5D,

        /// <summary>
        /// 0xED is 237, so unlike the hex codes above it fits in a byte, in the gap after
        /// RasMainsFailRestored (236).
        /// </summary>
        CardNotInIUMExtended = 0xED,

        /// <summary>
        /// Names the COS handlers' [Event] attributes use: where a code above has the same meaning the name is
        /// an alias of it (so the panel's code reaches that handler); the others have no panel code here and
        /// take new values from 0x1000 up, which no single-byte COS type can reach.
        /// </summary>
        AreaArmOff = AreaAccessed,
        /// <summary>
        /// Two names with one value cannot both be case labels in one switch, because the compiler
        /// reports them as duplicate cases. Enum.GetName and ToString on a shared value return one
        /// of the names, with no guarantee which.
        /// </summary>
        AreaArmOn = AreaSecured,
        CommsPathNotAvailable = CommsPathFail,
        /// <summary>
        /// Aliases refer to their base members by name, so changing a base member's number moves
        /// the alias with it; DOOR_UNLOCKED_COS always equals DoorUnlocked, which is currently 134.
        /// </summary>
        DOOR_ACCESS_DENIED_INVALID_PIN_COS = DoorAccessDeniedInvalidPIN,
        DOOR_ACCESS_GRANTED_COS = DoorAccessGranted,
        DOOR_ALWAYS_IN_COS = DoorOpenTooLong,
        DOOR_ALWAYS_OUT_COS = DoorForced,
        DOOR_CARD_NOT_IN_IUM_EXTENDED_COS = CardNotInIUMExtended,
        DOOR_INPUT_ABNORMAL_COS = DoorInputFault,
        /// <summary>
        /// The COS3 names alias the interlock codes 229 and 230, while the COS2 names further down
        /// have their own values, 0x1020 and 0x1021.
        /// </summary>
        DOOR_INPUT_ABNORMAL_COS3 = DoorInterlockFault,
        DOOR_INPUT_RESTORED_COS = DoorInputFaultRestored,
        DOOR_INPUT_RESTORED_COS3 = DoorInterlockFaultRestored,
        DOOR_LOCKED_COS = DoorLocked,
        DOOR_UNLOCKED_COS = DoorUnlocked,
        DoorCardNotInIUMSimple = CardNotInIUM,
        DoorMainReaderFailure = DoorReaderFault,
        DoorMainReaderFailureRestored = DoorReaderFaultRestored,
        FLOOR_ACCESS_GRANTED_COS = DoorAccessGrantedFloor,
        HARDWARE_RADIO_EVENT_COS = CommsHardwareRadioEvent,
        HARDWARE_RADIO_PPP_EVENT_COS = CommsHardwareRadioPPPEvent,
        HARDWARE_RADIO_SIGNAL_COS = CommsRadioSignalStrength,
        INPUT_OFF_COS = InputAlarmRestored,
        INPUT_ON_COS = InputAlarm,
        INPUT_SEALED_COS = InputSealed,
        INPUT_TAMPER_COS = InputTamper,
        INPUT_TAMPER_RESTORED_COS = InputTamperRestored,
        INPUT_UNSEALED_COS = InputUnsealed,
        MainsFail = DgpMainsFail,
        MainsRestore = DgpMainsRestored,
        RasDoorGroupAdded = DoorGroupAdded,
        RasFloorGroupAdded = FloorGroupAdded,
        RasHolidayAdded = HolidayAdded,
        RasInstallMenuEntered = InstallMenuEntered,
        RelayActivate = RelayActive,
        RelayDeactivate = RelayInactive,
        /// <summary>
        /// These values go up by one from 0x1000 (4096) to 0x10D7 with no gaps, 216 names in all,
        /// and sort between 252 and 0xFE00. Each value is written out, so a new name takes 0x10D8
        /// whatever its alphabetical place; reusing a taken value would silently make it an alias.
        /// </summary>
        AreaLoading = 0x1000,
        AreaLoadingLocked = 0x1001,
        BoltTamperIn = 0x1002,
        BoltTamperOut = 0x1003,
        CT_ASPEC_REC_RES = 0x1004,
        CT_ASPEC_SNM_CHANGE = 0x1005,
        CT_ASPEC_TRANSIT_SIG = 0x1006,
        CommsHardwareDgpAC = 0x1007,
        CommsHardwareDgpBattery = 0x1008,
        CommsHardwareDgpComms = 0x1009,
        CommsHardwareDgpStatus = 0x100A,
        CommsLocalPath = 0x100B,
        CommsLocalPathWithDgp = 0x100C,
        CommsPathRedial = 0x100D,
        CommsPathUltraSync = 0x100E,
        ControllerAreaArmingFail = 0x100F,
        ControllerAreaDisArmingFail = 0x1010,
        CpuRestartInErrorCondition = 0x1011,
        CpuRestartInMode2 = 0x1012,
        CpuRestartReasonCodes = 0x1013,
        DOOR_ACCESSDENIED_MASTER_READER_DOOR_CLOSED_COS = 0x1014,
        DOOR_ACCESSDENIED_MASTER_READER_DOOR_FORCED_COS = 0x1015,
        DOOR_ACCESSDENIED_SLAVE_READER_DOOR_CLOSED_COS = 0x1016,
        DOOR_ACCESSDENIED_SLAVE_READER_DOOR_FORCED_COS = 0x1017,
        DOOR_ACCESS_DENIED_HI_PIN_COS = 0x1018,
        DOOR_ACCESS_DENIED_LO_PIN_COS = 0x1019,
        DOOR_AUTO_RELOCK_DISABLED_COS = 0x101A,
        DOOR_AUTO_RELOCK_RESTORED_COS = 0x101B,
        DOOR_CARD_READER_TAMPER_RESTORED_COS = 0x101C,
        DOOR_CARD_REDUNDANCY_FAIL_COS = 0x101D,
        DOOR_CARD_REDUNDANCY_RECOVERY_COS = 0x101E,
        DOOR_CODED_COS = 0x101F,
        DOOR_INPUT_ABNORMAL_COS2 = 0x1020,
        DOOR_INPUT_RESTORED_COS2 = 0x1021,
        DOOR_KEYPRESSED_COS = 0x1022,
        DOOR_KEYPRESSED_COS2 = 0x1023,
        DOOR_LOCKED_COS2 = 0x1024,
        DOOR_LOCK_FAULT_COS = 0x1025,
        DOOR_LOCK_FAULT_RESTORED_COS = 0x1026,
        DOOR_RELOCKED_COS = 0x1027,
        DOOR_UNLOCKED_COS2 = 0x1028,
        DataLinkAverageResponseTimer = 0x1029,
        DataLinkMaxResponseTimer = 0x102A,
        DataLinkMinResponseTimer = 0x102B,
        DcuMpuAccessGainedToDpu = 0x102C,
        DcuMpuNoAccessToDpu = 0x102D,
        DgpAntiPassbackArmed = 0x102E,
        DgpAntiPassbackDisarmed = 0x102F,
        DgpAntiPassbackSetState = 0x1030,
        DgpAuxillarySupplyFitted = 0x1031,
        DgpDatalinkCommunicationPathUsed = 0x1032,
        DgpIdf16AuxillaryPubFaulCleared = 0x1033,
        DgpIdf16LongTimeMifareFailure = 0x1034,
        DgpIdf16LongTimeMifareRestored = 0x1035,
        DgpMaximumContactMadeK = 0x1036,
        DgpMinimumContactMade2 = 0x1037,
        DgpMinimumContactMadeK = 0x1038,
        DgpMonitoredContactMade = 0x1039,
        DgpNoAuxillarySupplyFitted = 0x103A,
        DgpReaderTamper2 = 0x103B,
        DoorAccessAuthorisedCx2 = 0x103C,
        DoorAccessAuthorisedCx3 = 0x103D,
        DoorAuxReaderFailure = 0x103E,
        DoorAuxReaderFailureRestored = 0x103F,
        DoorCardAccepted2 = 0x1040,
        DoorCardAcceptedTz = 0x1041,
        DoorCardCollected2 = 0x1042,
        DoorCardNotInIum = 0x1043,
        DoorCardRejectCardExpiredK = 0x1044,
        DoorCardRejectCardNotYetValidK = 0x1045,
        DoorCardRejectInvalidFacilityK = 0x1046,
        DoorCardRejectInvalidShortDataK = 0x1047,
        DoorCardRejectMarkedAsLostK = 0x1048,
        DoorCardRejectNoAccessK = 0x1049,
        DoorCardRejectRequireCx2K = 0x104A,
        DoorCardRejectRequireCx3K = 0x104B,
        DoorCardRejectSystemLockdown = 0x104C,
        DoorCardRejectUserLockdown = 0x104D,
        DoorDeviceTamper = 0x104E,
        DoorExitButtonRequested = 0x104F,
        DoorFaultOnSubDevice = 0x1050,
        DoorReaderNoAccessAttempt = 0x1051,
        DoorReaderTamperActivation = 0x1052,
        DoorReaderTamperRestore = 0x1053,
        DoorRestoredOnSubdevice = 0x1054,
        DoorSysCmdNoAccess = 0x1055,
        DoorTrainingModeEnded = 0x1056,
        DuDoorDrEntryMadeK = 0x1057,
        DuReaderConfigurationError = 0x1058,
        DuReaderConfigurationNotError = 0x1059,
        DuReaderWegstandNotTampered = 0x105A,
        DuReaderWegstandTampered = 0x105B,
        EaxBusFailedToSync = 0x105C,
        EaxBusSyncRestored = 0x105D,
        ExpanderAbleToCommandDevice = 0x105E,
        ExpanderCommsNotAvailable = 0x105F,
        ExpanderCommsRestored = 0x1060,
        ExpanderDeviceFault = 0x1061,
        ExpanderDeviceFaultRestored = 0x1062,
        ExpanderDeviceTamperOpen = 0x1063,
        ExpanderDeviceTamperSecured = 0x1064,
        ExpanderUnableToCommandDevice = 0x1065,
        FLOOR_ACCESS_DENIED_INVALID_PIN_COS = 0x1066,
        FLOOR_CARD_INVALID_PIN_COS = 0x1067,
        FLOOR_CARD_OUT_OF_TIMEZONE_COS = 0x1068,
        HARDWARE_RADIO_CME_MM_EVENT_COS = 0x1069,
        HARDWARE_RADIO_CME_RA_EVENT_COS = 0x106A,
        HARDWARE_RADIO_CME_RR_EVENT_COS = 0x106B,
        HARDWARE_SPECIAL_CSR_CASE_CLOSED_COS = 0x106C,
        HARDWARE_SPECIAL_ESC_CSR_CASE_CLOSED_COS = 0x106D,
        HARDWARE_SPECIAL_EXPANDER_ADDED_COS = 0x106E,
        HARDWARE_SPECIAL_FAILED_CASE_OPEN_COS = 0x106F,
        HARDWARE_SPECIAL_FAILED_ESC_CASE_OPEN_COS = 0x1070,
        HARDWARE_SPECIAL_NORMAL_CASE_CLOSED_COS = 0x1071,
        HARDWARE_SPECIAL_REVERSED_CASE_CLOSED_COS = 0x1072,
        HARDWARE_SPECIAL_REVERSED_ESC_CASE_CLOSED_COS = 0x1073,
        IBoxAlarmInputAlarm = 0x1074,
        IBoxAlarmInputNormal = 0x1075,
        INPUT_CHANGING_STATE_COS = 0x1076,
        INPUT_CHANGING_STATE_COS2 = 0x1077,
        INPUT_FAULT_COS = 0x1078,
        INPUT_INVALID_ALARM_NAME_COS = 0x1079,
        INPUT_INVALID_CODE_ALARM_COS = 0x107A,
        INPUT_INVALID_CODE_ALARM_RESTORED_COS = 0x107B,
        INPUT_INVALID_CODE_ALARM_RESTORED_NAME_COS = 0x107C,
        INPUT_MASKED_COS = 0x107D,
        INPUT_OFF_ATI_COS = 0x107E,
        INPUT_OFF_COS2 = 0x107F,
        INPUT_OFF_COS3 = 0x1080,
        INPUT_OFF_COS4 = 0x1081,
        INPUT_ON_ATI_COS = 0x1082,
        INPUT_ON_COS2 = 0x1083,
        INPUT_ON_COS3 = 0x1084,
        INPUT_ON_COS4 = 0x1085,
        INPUT_OPEN_SHORT_COS = 0x1086,
        INPUT_OPEN_SHORT_RESTORED_COS = 0x1087,
        INPUT_OVERDUE_COS = 0x1088,
        INPUT_OVERDUE_COS2 = 0x1089,
        INPUT_OVERDUE_COS3 = 0x108A,
        INPUT_OVERDUE_COS4 = 0x108B,
        INPUT_ROG_COS = 0x108C,
        INPUT_ROG_RESTORED_COS = 0x108D,
        Idf16AuxPanicEntryMade = 0x108E,
        Idf16AuxillaryPubActive = 0x108F,
        Idf16AuxillaryPubFault = 0x1090,
        Idf16AuxillaryPubNormal = 0x1091,
        InputFaultFromSubDevice = 0x1092,
        InputRestoredFromSubDevice = 0x1093,
        LIFT_ACCESS_GRANTED_COS = 0x1094,
        LctrlCommsFailDoorFault = 0x1095,
        LctrlCommsFailedFailSafeMode = 0x1096,
        LctrlCommsFailedFailSecureMode = 0x1097,
        LctrlCommsRestoredDoorFaultFixed = 0x1098,
        LctrlCommsRestoredFailSafeEnded = 0x1099,
        LctrlCommsRestoredFailSecureEnded = 0x109A,
        Lift1LockoutActivated = 0x109B,
        LowBatteryOnSubDevice = 0x109C,
        LowBatteryRestoreOnSubDevice = 0x109D,
        MiFareReaderInputAuxFailure = 0x109E,
        MiFareReaderInputAuxRestore = 0x109F,
        MiFareReaderInputDuressFailure = 0x10A0,
        MiFareReaderInputDuressRestore = 0x10A1,
        Mif16InputOtherState = 0x10A2,
        OutputFailedOnSubDevice = 0x10A3,
        OutputRestoredOnSubDevice = 0x10A4,
        PATH_SPECIAL_ALTERNATE_FAULT_COS = 0x10A5,
        PATH_SPECIAL_ALTERNATE_FAULT_RESTORED_COS = 0x10A6,
        PATH_SPECIAL_ALTERNATE_LINE_MONITOR_COS = 0x10A7,
        PATH_SPECIAL_ALTERNATE_LINE_RESTORED_COS = 0x10A8,
        PATH_SPECIAL_FAULT_COS = 0x10A9,
        PATH_SPECIAL_FAULT_RESTORED_COS = 0x10AA,
        PATH_SPECIAL_LINE_MONITOR_COS = 0x10AB,
        PATH_SPECIAL_LINE_RESTORED_COS = 0x10AC,
        PATH_SPECIAL_ULTRASYNC_ALTERNATE_PATH_LOST_COS = 0x10AD,
        PATH_SPECIAL_ULTRASYNC_ALTERNATE_PATH_RESTORED_COS = 0x10AE,
        PATH_SPECIAL_ULTRASYNC_PATH_LOST_COS = 0x10AF,
        PATH_SPECIAL_ULTRASYNC_PATH_RESTORED_COS = 0x10B0,
        PATH_SPECIAL_UNDEFINED_COS = 0x10B1,
        READER_TAMPER_COS = 0x10B2,
        RasBackupBatteryOk = 0x10B3,
        RasBackupBatteryUnderVoltage = 0x10B4,
        RasBoltClosed = 0x10B5,
        RasBoltOpened = 0x10B6,
        RasFailedConfigurationSave = 0x10B7,
        RasFitterModeIn = 0x10B8,
        RasFitterModeOut = 0x10B9,
        RasInvalidTokenInitialisation = 0x10BA,
        RasLidClosed = 0x10BB,
        RasLidOpened = 0x10BC,
        RasLocalUserDisabled = 0x10BD,
        RasLocalUserEnabled = 0x10BE,
        RasLockingCycleStarted = 0x10BF,
        RasLockingCyclesCleared = 0x10C0,
        RasMotorClosed = 0x10C1,
        RasMotorOpened = 0x10C2,
        RasMotorSealArmed = 0x10C3,
        RasMotorSealDisarmed = 0x10C4,
        RasMotorSealTampered = 0x10C5,
        RasOperationInvalidForSubscription = 0x10C6,
        RasOperationInvalidForToken = 0x10C7,
        RasRelockProtectionCleared = 0x10C8,
        RasRelockProtectionSet = 0x10C9,
        RasRemoteAccountSetup = 0x10CA,
        RasSpecialCosFitterSwitchClosed = 0x10CB,
        RasSubcriptionExpired = 0x10CC,
        RasSubcriptionReset = 0x10CD,
        RasUnlockAttemptByInvalidUser = 0x10CE,
        SmartScreenPercentage = 0x10CF,
        SmartScreenPercentageLimit = 0x10D0,
        SubDeviceCommunicationFault = 0x10D1,
        SubDeviceCommunicationRestored = 0x10D2,
        SubDeviceDatalinkLost = 0x10D3,
        SubDeviceDatalinkRestored = 0x10D4,
        SubdeviceSupplyFailure = 0x10D5,
        SubdeviceSupplyRestored = 0x10D6,
        /// <summary>
        /// 0x10D7 is 4311 and ends the run that started at 0x1000; the largest value in the enum is
        /// 0xFF5E (65374) above.
        /// </summary>
        SystemCommandExpired = 0x10D7,
    }
}
