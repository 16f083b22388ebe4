/*
 * Frames, checks and parses the messages exchanged with the panel, and names the byte values for
 * their message types, sub-types and record offsets. To send, the caller builds application data
 * (for example with BuildOpenConnectionPacket) and may wrap it with AddUnitShellHeader or
 * AddRasUnitShellHeader. It then puts BuildHeader in front, appends the ComputeCRC result low byte
 * first, and runs AddSyncFollower last, because ExtractPacket removes followers before it checks
 * the CRC. To receive, ExtractPacket cuts one frame out of the byte stream. GetResponseCode then
 * reads the reply's rrrr code, and ConvertResponseCodeToErrorCode turns it into an ErrorCode. The
 * class holds no state: each method works only on its arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace quadavan.ServiceCore.Shared
{
    /// <summary>
    /// The panel protocol that the comms code frames, sends and parses; the callers name it
    /// TecomProtocol and GalbevexProtocol, one class under two names.
    ///
    /// A frame is: sync 0x5E, control byte, account code (2 bytes, low first), message number,
    /// then the application data (message type, length, data ...), then a CRC-16 (low byte
    /// first) over everything before it. On the wire every 0x5E after the first is followed by
    /// <see cref="SyncFollower"/>, so an unfollowed 0x5E always starts a frame.
    /// The control byte of a command (host to panel) has the direction bit 0x20, the ack-COS
    /// bit 0x10 and a 3-bit ppp code; a reply from the panel carries a 4-bit rrrr code
    /// (<see cref="ResponsePppp"/>).
    /// </summary>
    public static class TecomProtocol
    {
        /// <summary>
        /// Marks the start of a frame and is also the byte that stuffing protects: inside a frame a
        /// data byte 0x5E goes on the wire as 5E FF, and ExtractPacket turns that pair back into
        /// one 0x5E.
        /// </summary>
        public const byte Sync = 0x5E;
        public const byte SyncFollower = 0xFF;
        /// <summary>
        /// Sync, control byte, two account-code bytes and message number; the application data
        /// therefore starts at index 5, where LogPacketContentAllowed begins reading. With
        /// CrcLength, IsCrcValid by default rejects any frame shorter than 7 bytes.
        /// </summary>
        public const int HeaderLength = 5;
        public const int CrcLength = 2;
        /// <summary>
        /// These two bits are ORed into the ProtocolHeaderType values; for example NullHeader is
        /// 0x20 | 0x04 = 0x24, and EncryptedCosAcknowledge adds 0x10 to give 0x34.
        /// </summary>
        public const byte DirectionToPanel = 0x20;
        public const byte AckCosBit = 0x10;

        // Enrolment record (reply to CommandPppp.Request / ProtocolHeaderType.Enrolment): byte 7
        // path index, 8-9 heartbeat timeout (s), 10-13 account code, 14 node type, 15-26 version
        // text, 37 wait time, 38 serial length (n), serial, then at n+39 system tz, n+40 event
        // ack timeout (ms), n+42 format, n+43 path format, n+44 location timezone, n+46 second
        // serial length (m), second serial, then major and minor version.
        public const int PosPathNumber = 7;
        public const int PosHearbeatTimeout = 8;
        public const int PosAccountCode = 10;
        public const int PosEnrolNodeType = 14;
        public const int PosEnrolAppVersion = 15;
        public const int PosEnrolWaitTime = 37;
        /// <summary>
        /// PosRecordIndex and PosAckTimeout both point at offset 38, the serial-length byte in the
        /// enrolment layout above; offsets after the serial move with its length n.
        /// </summary>
        public const int PosRecordIndex = 38;
        public const int PosAckTimeout = 38;
        public const int PosEnrolLocationTimezone = 44;

        // Offsets in one record as the retrieve code hands it on: type, length, record number, data.
        public const int BYTE_PKT_LEN = 1;
        /// <summary>
        /// With the type at 0 and the length at 1, data begins at 2; the record number takes index
        /// 2, so the names and contents that follow it all share offset 3.
        /// </summary>
        public const int BYTE_PKT_START_OF_DATA = 2;
        public const int BYTE_PKT_RECORD_NAME = 3;
        public const int BYTE_PKT_OFFSET_NAME = 3;
        public const int BYTE_PKT_RAW_CHANGE_LOG_CONTENT = 3;
        public const int ALARM_CONTROL_LEVEL_BYTE_OFFSET_TIMEZONE = 3;

        /// <summary>
        /// The COS type byte sits right after the four packed date bytes at 7 to 10, as
        /// ExtractCosDateTime and ExtractCosType read them.
        /// </summary>
        public const int CosTypeOffset = 11;
        public const int CosDateTimeOffset = 7;

        /// <summary>Record number that stands for every record of a type.</summary>
        public const int AllRecordsEntry = 0;
        /// <summary>Repeat-data wrapper: 0x7D, length, record type, record length, records.</summary>
        public const byte ApplicationCommand = 0x7D;
        public const byte CmdHoliday = 0x12;
        /// <summary>Controller (0xA3) sub-header 19, bus configuration.</summary>
        public const byte ConfigBus = 19;
        public const int GroupRecordLength = 18;
        public const int FloorGroupMaxFloors = 64;
        public const byte PANEL_TYPE_32_NTP64 = 0x20;

        /// <summary>
        /// Byte copies of InputType members, usable where a constant byte is needed, such as case
        /// labels in a switch on a raw byte, without casting the enum each time.
        /// </summary>
        public const byte InputType_Alarm = (byte)InputType.Alarm;
        public const byte InputType_AccessDelay = (byte)InputType.AccessDelay;
        public const byte InputType_Custom1 = (byte)InputType.Custom1;
        public const byte InputType_Custom2 = (byte)InputType.Custom2;
        public const byte InputType_Custom3 = (byte)InputType.Custom3;
        public const byte InputType_Zone_Intruder_Delay = (byte)InputType.ZoneIntruderDelay;
        public const byte InputType_Zone_StartUp_Delay = (byte)InputType.ZoneStartUpDelay;

        public static class Bits
        {
            /// <summary>
            /// Bits per byte, for the shifts that split multi-byte numbers.
            /// </summary>
            public const int Byte = 8;
        }

        public static class TCmsg
        {
            /// <summary>
            /// In a control message (type, length, command, ...) the byte count is at index 1 and
            /// the command bytes start at index 2.
            /// </summary>
            public const int BYTECOUNT_INDEX = 1;
            public const int TC_DATA_START = 2;
        }

        public static class NACmsg
        {
            /// <summary>
            /// Data of a NAC message starts after its type and length bytes.
            /// </summary>
            public const int NAC_DATA_START = 2;
        }

        /// <summary>Control byte of a frame sent to the panel, and the enrolment record type.</summary>
        public enum ProtocolHeaderType : byte
        {
            /// <summary>
            /// The bits above DirectionToPanel and AckCosBit hold the 3-bit ppp code; a plain
            /// command has ppp 0, while both null polls carry 0x04.
            /// </summary>
            Encrypted = DirectionToPanel,                               // command
            NullHeader = DirectionToPanel | 0x04,                       // poll null (ping)
            EncryptedCosAcknowledge = DirectionToPanel | AckCosBit | 0x04, // null poll acking a COS
            Enrolment = 0x92,
        }

        /// <summary>rrrr code in the control byte of a reply.</summary>
        public enum ResponsePppp : byte
        {
            /// <summary>
            /// The rrrr values match the numeric values of ResponseCode 0 to 9, yet GetResponseCode
            /// maps them case by case, so each side can be renumbered on its own; codes 10 to 15
            /// become Invalid there.
            /// </summary>
            Command = 0,        // data sent by the panel
            Ack = 1,
            BufferFull = 2,
            Failed = 3,
            Busy = 4,
            NoData = 5,
            Offline = 6,
            Unsupported = 7,
            Nack = 8,
            ConnectionNotOpen = 9,
        }

        public enum CommandPppp : byte
        {
            Request = 0x25,
        }

        public enum SubCommandPppp : byte
        {
            RequestPanelInfoHeaderRecord = 1,   // length of the one-byte request that follows
            PrivilegedConfig = 0xA9,
        }

        public enum PrivilegedConfigRequest : byte
        {
            GetControllerNumber = 1,
        }

        public enum Command : byte
        {
            ReadUnitRAM = 0x0A,
            RetrieveOptions = 0x36,
            TecomAssignment = 0x25, // request database record upload
            ConfigUpload = 0x98,    // entity names
        }

        public enum Response : byte
        {
            SendingEvents = 0x69,   // door status reply
            RECALL_RESPONSE = 0x6A, // input status reply
        }

        public enum InputType : byte
        {
            Unused = 0,
            Alarm = 1,
            AccessDelay = 2,
            UnsetDelay = 3,
            SetFinal = 4,
            Manual = 5,
            Seismic = 6,
            ManualBypass = 7,
            ManualBypassSC = 8,
            Custom1 = 9,
            Custom2 = 10,
            Custom3 = 11,
            ZoneIntruderDelay = 12,
            ZoneStartUpDelay = 13,
        }

        public enum InterfaceLocation : byte
        {
            OnBoardInput = 1,
            Ethernet = 2,
            Gsm = 3,
        }

        public enum Discovery : byte
        {
            Ethernet = 1,
            Wifi = 2,
            Serial = 3,
            GSM = 4,
        }

        public enum HWInterfaceType : byte
        {
            Disabled = 0,
            Modem = 6,
        }

        public enum FloorGroupSubType : byte
        {
            DownloadFloorGroup = 1,
            SupplyFloorGroup = 2,
        }

        public enum SubHeaderBusConfig : byte
        {
            ConfigFromPanel = 1,
        }

        public enum SubTag : byte
        {
            CommonLicense = 1,
        }

        public enum Header : byte
        {
            /// <summary>
            /// Many names share one byte (for example 0xA3 or 0x00), so converting a byte back to a
            /// name picks one of them without a guaranteed choice; a switch cannot list two names
            /// of equal value as separate case labels.
            /// </summary>
            AAS = 0x3C,
            AccessController = 0xA3,
            Acknowledge = 0x02,
            ADD_SUB_REPEAT_CONFIG = 0x7D,
            ADD_SUB_UNIT_SHELL_CONFIG = 0x7E,
            AddOrChangeAlarmGroup = 0x34,
            Area = 0x31,
            AreaConfig = 0x31,
            AreaGroup = 0x70,
            AreaLink = 0x3D,
            AutoAccessSecure = 0x3C,
            AutomationParameters = 0x75,
            BigTable = 0x98,
            Chain = 0x98,
            Chained = 0x98,
            CMD_ENT_NAME_REQ = 0x98,
            CmdFloorGroup = 0x15,
            CmdInput = 0x30,
            CmdNacConfig = 0xA3,
            ComHardware = 0x37,
            CommsHardware = 0x37,
            CommsPathSetup = 0x40,
            ConnectionControl = 0x01,
            CosEvent = 0x0F,
            DATA_RECORD_BLOCK_FOR_SOFT_TIMEZONE = 0x3F,
            Default = 0x00,
            DESCRIPTOR_16B = 0x30,
            DeviceOptions = 0xA2,
            DGP = 0x33,
            DGP_MACRO_CFG = 0x4C,
            DGP_OPTIONS_CFG = 0x74,
            DGP_UNIT_SHELL = 0x7E,
            DgpControl = 0x07,
            DgpControl_Version = 0x23,
            DgpOptions = 0x74,
            DgpOptionsConfig = 0x74,
            DgpVersion = 0x23,
            DOOR_GROUP_CFG = 0x13,
            DOOR_GROUP_LIST_CFG = 0x13,
            DoorEventFlagTrigger = 0x76,
            DoorGroup = 0x13,
            DoorLift = 0x27,
            DownUserData = 0x1D,
            DVR_CFG = 0xB1,
            DVRDefine = 0xB1,
            ENCRYPTED_CONFIG_COMMAND = 0x92,
            FLOOR_CFG = 0xB3,
            FloorStatusRequest = 0x66,
            FunctionCodeDoorStatus = 0x69,
            FunctionCodeFloorStatus = 0x66,
            GET_DOOR_NAME = 0x28,
            GetBatteryTestData = 0x48,
            GetClockCorrectionData = 0x19,
            GetDgpOld = 0x33,
            GetOutputName = 0x3B,
            GetVaultAreaData = 0x41,
            Header_0_Default = 0x00,
            HEADER_CUSTOM_RAS_MESSAGE = 0x43,
            Holiday = 0x12,
            HolidayDefinition = 0x12,
            INPUT_CFG = 0x30,
            INPUT_SHUNT_CFG = 0x3E,
            INVALID = 0x00,
            Invalid = 0x00,
            KeepAlive = 0x18,
            LIFT_CONFIGURATION_HEADER = 0xA4,
            MultiDevice = 0x7B,
            NAC = 0xA3,
            Nac = 0xA3,
            NAC_CFG = 0xA3,
            NAC_Lift = 0xA4,
            NACConfigGeneric = 0xA3,
            NacUnitShell = 0x7E,
            NextService = 0x49,
            NoHeader = 0x00,
            NONE = 0x00,
            None = 0x00,
            PanelMacros = 0x4B,
            PersonnelData = 0x17,
            ProtocolCommand = 0xA3,
            RasConfig = 0x32,
            ReadSummaryEventFlags = 0x50,
            ReadUserData = 0x17,
            RECALL_INPUT = 0x6A,
            RecallAreaStatus = 0x61,
            RecallCommsHardwareType = 0x37,
            RecallDgpStatus = 0x64,
            RecallDoorStatus = 0x69,
            RelayConfig = 0x3B,
            REPEAT_CONFIG = 0x7D,
            RequestAllInputStatus = 0x6A,
            Response = 0x02,
            Retrieve_Event_Flag_Trigger = 0x76,
            RetrieveAutomationConfigRequest = 0x75,
            RetrieveBatteryTest = 0x48,
            RetrieveClockCorrection = 0x19,
            RetrieveSoftLoadTimezone = 0x3F,
            RetrieveSummaryEventFlags = 0x50,
            RetrieveSystemOptions = 0x36,
            RetrieveTimers = 0x2C,
            RetrieveTimezone = 0x11,
            RetrieveUltraSyncHolidayDateData = 0x12,
            RetrieveUsers = 0x17,
            RetrieveV8DoorConfig = 0x28,    // the V8 door record SendV8DoorConfig writes (lift: 0x29 both ways)
            RetrieveV8LiftConfig = 0x29,
            RetrieveVaultAreaConfig = 0x41,
            RS485_UNIT_SHELL = 0x7C,
            SecurityConfiguration = 0xA2,
            SetAlarmGroup = 0x34,
            SetDgpMacro = 0x4C,
            StandardDevice = 0xA8,
            STD_DEVICE_LIFT_SHELL = 0xA8,
            StdSendSoftTimezone = 0x3F,
            StdSendTimezone = 0x11,
            SUB_DEVICE_OPTIONS = 0xA2,
            SystemAction = 0x07,
            SystemConfig = 0x36,
            UltraSyncOptsDownloadRequest = 0x38,
            UmsDoorLiftStatus = 0x69,
            Undefined = 0x00,
            UNIT_NEXT_SERVICE_DATE = 0x49,
            UNIT_SHELL = 0x7E,
            UNKNOWN = 0x00,
            UNKNOWN_HEADER = 0x00,
            UseAddUpdateCommand = 0x1D,
            UseExtCommand = 0xA3,
            UserDvrConfig = 0xB1,
            UserFloorConfig = 0xB3,
            UserFloorGroup = 0x15,
            V2RetrieveTimeZoneByIndex = 0x11,
            V8DoorConfigRequest = 0x27,
            V8LiftConfigRequest = 0x29,
            ZoneName = 0x30,
            ACC_GRP_DATA = 0x03,
            AreaParameters = 0x04,
            CheckControllerReply = 0x05,
            CheckControllerStatus = 0x06,
            CHIP_INFO_HEADER = 0x08,
            CMD_CMD_RECV = 0x09,
            CMD_ENTITY_RECV = 0x98,     // entity names reply, as the name request (CMD_ENT_NAME_REQ)
            CMD_ENTITY_REQ = 0x25,      // the record request (CommandPppp.Request); 0x0B is Protocol.CommandTc
            CMD_MULTI_RECV = 0x0C,
            COMMAND_EXTENSION_3 = 0x0D,
            CommandAt = 0x0E,
            CommandC = 0x10,
            COMMON_DOOR_RAS_GET_ENTITY_CONFIG = 0x14,
            CommsHardwareStatus = 0x16,
            CONFIG_TABLE = 0x1A,
            CONFIGURATION = 0x1B,
            ControllerDefaultConfiguration = 0x1C,
            ControllerInputs = 0x1E,
            ControllerOutputs = 0x1F,
            ControllerParameters = 0x20,
            ControlPanel = 0x21,
            DATA_OR_CARD = 0x22,
            DATA_RECORD_BLOCK = 0x24,
            DATA_RECORD_BLOCK_WITHOUT_STARTING_ONLINE = 0x26,
            Database = 0x2A,
            DEVICE = 0x2B,
            DEVICE_CONFIG_READ_ALL_2 = 0x2D,
            DEVICE_CONFIG_READ_SELECTED_1 = 0x2E,
            DEVICE_CONFIG_READ_SELECTED_2 = 0x2F,
            DgpDiagnostics = 0x35,
            DgpStatus = 0x39,
            DoorLiftSubHeader = 0x3A,
            DoorRangeExpansion = 0x42,
            DualGangProgrammerMacro = 0x44,
            DualGangProgrammerOptions = 0x45,
            Error = 0x46,
            FloorDoorList = 0x47,
            FormattedIO = 0x4A,
            GET_HW_MSG_HEADER = 0x4D,
            GetMramRecord = 0x4E,
            GRAPH_COMMAND_CFG = 0x4F,
            HEADER_CONFIG = 0x51,
            IllegalWrite2 = 0x52,
            LiftFloorControlStatusRequest = 0x53,
            MultiSubCmd = 0x54,
            NAC_DOOR_LIFT_CONFIG = 0x55,
            NAC_DOOR_LIFT_NAME = 0x56,
            NAC_INPUT_MAPPING = 0x57,
            NAC_LIFT_INPUT_MAPPING = 0x58,
            NAC_LIFT_PARAM = 0x59,
            NAC_LIFT_SEQUENTIAL = 0x5A,
            NAC_LIFT_SUMMARY = 0x5B,
            NAC_LIST_CMD = 0x5C,
            NAC_System = 0x5D,
            NacCommand = 0x5E,
            NACDoorGroup = 0x5F,
            NacPersonnelData = 0x60,
            NetAppCommand = 0x62,
            OptionGroup = 0x63,
            OutputMacroConfig = 0x65,
            Panel = 0x67,
            PanelDeviceConfigReply = 0x68,
            PathStatus = 0x6B,
            PIR_CONFIG = 0x6C,
            RasStatus = 0x6D,
            RasUnitStatusRequest = 0x6E,
            RasUnitStatusReturn = 0x6F,
            READ_OP_CFG = 0x71,
            ReadOutputFields = 0x72,
            ReadOutputReferences = 0x73,
            ReadOutputs = 0x77,
            RECALL_PANEL = 0x78,
            RecallAreaParameters = 0x79,
            RecallAreaReply = 0x7A,
            RecallAutomationParameters = 0x7F,
            RecallAutomationReply = 0x80,
            RecallAutomationStatus = 0x81,
            RecallControllerDefaultConfiguration = 0x82,
            RecallControllerParameters = 0x83,
            RecallIpAddr = 0x84,
            RecallPathStatus = 0x85,
            RecordNotFound = 0x86,
            REQUEST_TEXT = 0x87,
            RequestDgpStatus = 0x88,
            Retrieve_Configuration_Succeeded_Automations = 0x89,
            Retrieve_Configuration_Succeeded_AutoReset = 0x8A,
            RetrieveAutomationRasConfigRequest = 0x8B,
            RetrieveBusNode = 0x8C,
            RetrieveDiscoveryConfiguration = 0x8D,
            RetrieveDoorReaderRelayDataOrName = 0x8E,
            RetrievePanelDeviceConfig = 0x8F,
            RetrieveRasEntityData = 0x90,
            RetrieveRasRecordNo = 0x91,
            RetrieveSetDeviceConfiguration = 0x93,
            RetrieveV8ControllerOptionsConfig = 0x94,
            SenderNodeCosSoftwareRequest = 0x95,
            SenderNodeCosSoftwareStatus = 0x96,
            Status = 0x97,
            TC_GET_AREA_RESP = 0x99,
            UltraSyncNotification = 0x9A,
            UltraSyncNotification2 = 0x9B,
            UltraSyncNotificationRead = 0x9C,
            UltraSyncNotificationReadEX = 0x9D,
            UltraSyncOptsDiscoveryDownloadRequest = 0x9E,
            UnitStatusChangeAlarm = 0x9F,
            UnitStatusRequest = 0xA0,
            USER_DEVICE_CONFIG_COMMAND = 0xA1,
            V2IndexToRecordInquire = 0xA5,
            V2RetrieveUltraSyncNotificationData = 0xA6,
            V2TimerDefaultsInquireByNumber = 0xA7,
            V2UltraSyncNotificationDataReq = 0xA9,
            V8ControllerOptionsRequest = 0xAA,
            ZonesAssignments = 0xAB,
        }

        public enum SubHeader : byte
        {
            /// <summary>
            /// A sub-header value means something only under its message type, so the same number
            /// recurs with different meanings; 0x03 is both GetPathEncryption under CommsPathSetup
            /// and DoorHardwareOptions under door records.
            /// </summary>
            AccessOptions = 0x01,
            ALARM_CONTROL = 0x06,
            AlarmControl = 0x06,
            AlarmControlLevelSubHeader = 0x0F,
            ASSIGNED_DGP = 0x0B,
            AssignedDgpSubHeader = 0x0B,
            AssignedRasSubHeader = 0x0C,
            Card = 0x05,
            COMMS_COMMON_SUB_TYPE = 0x00,
            COMMS_ENCRYPTION_SETTING_PACKET_SUB_TYPE = 0x03,
            COMMS_IP_SUB_TYPE = 0x02,
            COMMS_PHONE_SUB_TYPE = 0x01,
            DoorDefaultOptions = 0x08,
            DoorHardwareOptions = 0x03,
            DoorLowSecurityTzsOptions = 0x09,
            DownloadHolidaysNAC = 0x09,
            F_ADVANCED_CONTROLLER_OPTIONS = 0x10,
            FloorGroup = 0x07,
            FloorInput = 0x03,
            FloorOutput = 0x02,
            GetPathCommon = 0x00,
            GetPathEncryption = 0x03,
            GetPathIP = 0x02,
            GetPathPhone = 0x01,
            HardwareOptions = 0x03,
            Holidays = 0x09,
            InputsConfigurationFloorInputMapping = 0x03,
            LIFT_CONFIGURATION_NAC_GENERAL = 0x01,
            LIFT_CONFIGURATION_NAC_HLL = 0x04,
            LIFT_CONFIGURATION_NAC_MAPPING = 0x03,
            LIFT_CONFIGURATION_NAC_OVERRIDE = 0x05,
            LIFT_CONFIGURATION_NAC_SECURITY_KEY_OVERRIDE = 0x06,
            LIFT_CTRL_LEVEL_CFG = 0x11,
            LIFT_UPDATE_OPTIONS = 0x01,
            LIFT_UPDATE_OVERRIDE_TZ = 0x05,
            LiftOverrideFloorTzsOptions = 0x06,
            LiftOverrideTzsOptions = 0x05,
            LowSecurityTz = 0x09,
            NAC_ALARM_CONTROL_LEVEL = 0x0F,
            NAC_DOOR_LIFT_ASSIGNED_RAS = 0x0C,
            NAC_DOOR_LIFT_CONFIG_ACCESS_OPTIONS = 0x01,
            NAC_DOOR_LIFT_CONFIG_ALARM_CONTROL = 0x06,
            NAC_DOOR_LIFT_CONFIG_HARDWARE_OPTIONS = 0x03,
            NAC_Lift_Floor_OutputMapping = 0x02,
            NAC_Lift_HLLOptions = 0x04,
            NAC_Lift_Options = 0x01,
            NAC_Lift_OverrideMap = 0x05,
            NAC_Lift_SecKeyOverrideMap = 0x06,
            NAC_Mode = 0x0D,
            NAC_OPTION = 0x01,
            NAC_Options = 0x01,
            NAC_OUTPUT_MAP = 0x03,
            NacControllerModelConfigure = 0x01,
            NacDoorAccessOptions = 0x01,
            NacDoorAlarmControl = 0x06,
            NACDoorGroup = 0x06,
            NACDoorGroups = 0x06,
            NacDoorHardwareOptions = 0x03,
            NacDoorLowSecurity = 0x09,
            NacDoorOverride = 0x05,
            NacDoorShuntPassbackEgress = 0x02,
            NacInputMapping = 0x02,
            NacLiftFloorInputMapping = 0x03,
            NacLiftFloorOutputMapping = 0x02,
            NacOutputMapping = 0x03,
            NacRegion = 0x0E,
            NacRegionConfig = 0x0E,
            NacScheduledAction = 0x0A,
            NacUnitModeDefinition1_ID = 0x0D,
            OutputsConfigurationLiftControlLevel = 0x11,
            OutputsConfigurationOutputMapping = 0x03,
            OverrideTz = 0x05,
            PathRequestUserAuthentication = 0x05,
            READ_DOOR_ALARM_CONTROL = 0x06,
            ReaderOptions = 0x04,
            Region = 0x0E,
            REGION_CONFIGURATION = 0x0E,
            REQUEST_UNIT_BUS_CONFIGUATION = 0x13,
            RetrieveNACTimezone = 0x04,
            SCHEDULED_ACTION_CONFIG = 0x0A,
            SecurityAccessReaders = 0x04,
            SecurityLowSecurityTimezone = 0x09,
            SecurityOverrideTimezone = 0x05,
            SecurityShuntPassbackEgress = 0x02,
            SendTimezonesToController = 0x04,
            SET_OPTIONS = 0x31,
            ShuntPassbackEgress = 0x02,
            StandardDoor = 0x02,
            StandardLift = 0x01,
            USER_AUTHENTICATION_SUB_TYPE = 0x05,
            UserData = 0x05,
            _4GInterfaceType = 0x20,
            AC_PHYSICAL_TYPE_CONFIG = 0x21,
            AccessLevelSubHeader = 0x22,
            ALARMCONTROL_DATA = 0x23,
            AlarmLevelSubHeader = 0x24,
            AlarmSequenceSubHeader = 0x25,
            ChangeHolidays = 0x26,
            CHPlus3GCommsHardwareInterfaceSettingsData = 0x27,
            CHPlusCommsHardwareInterfaceSettingsData = 0x28,
            Config8Platform = 0x29,
            Database = 0x2A,
            DeleteFloorGroupNAC = 0x2B,
            DeleteHolidaysNAC = 0x2C,
            DGP_GROUP_MODE = 0x2D,
            DGP_GROUP_OPTIONS = 0x2E,
            DiagnosticDgpGeneralInformation = 0x2F,
            Discovery4GCommsHardwareInterfaceSettingsData = 0x30,
            DiscoveryEthernetCommsHardwareInterfaceSettingsData = 0x32,
            DiscoveryFilterAndTestCall = 0x33,
            DiscoveryOption = 0x34,
            DiscoveryPort1 = 0x35,
            DiscoveryPort2 = 0x36,
            DiscoverySerialCommsHardwareInterfaceSettingsData = 0x37,
            DiscoveryUpDown = 0x38,
            DiscoveryWifiCommsHardwareInterfaceSettingsData = 0x39,
            Door = 0x3A,
            Door_Output_Access = 0x3B,
            Door_Reader_Access = 0x3C,
            E4CommsHardwareInterfaceSettingsData = 0x3D,
            E_OPTIONAL_DEVICE_DATA_PACKET = 0x3E,
            EthernetCommsHardwareInterfaceSettingsData = 0x3F,
            EthernetInterfaceType = 0x40,
            EthernetInterfaceType2 = 0x41,
            EthernetPlusInterfaceType = 0x42,
            GPRSCommsHardwareInterfaceSettingsData = 0x43,
            HolidayRetrieveResult = 0x44,
            INFO = 0x45,
            Lift = 0x46,
            LIFT_FLOOR_GET_MAPPING_INFO = 0x47,
            LIFT_UPDATE_LOW_SECURITY_MODE_TZ = 0x48,
            LIFT_UPDATE_READER_CFG = 0x49,
            LIFT_UPDATE_SHUNT_EGRESS_CFG = 0x4A,
            LOAD_USER_INFO = 0x4B,
            Lp1200CommsHardwareInterfaceSettingsData = 0x4C,
            ModeT = 0x4D,
            ModeU = 0x4E,
            NAC_DOOR_LIFT_ASSIGNED_LIFT_USERDEFINED1 = 0x4F,
            NAC_DOOR_LIFT_ASSIGNED_LIFT_USERDEFINED2 = 0x50,
            NAC_DOOR_LIFT_CONFIG_USER_DEFINED_TZ2 = 0x51,
            NacEventDuressConfiguration = 0x52,
            NacHardwareData = 0x53,
            OnBoard4GInterfaceType = 0x54,
            OnBoardCommsHardwareInterfaceSettingsData = 0x55,
            OnBoardInterfaceType = 0x56,
            Option1 = 0x57,
            OPTIONS_DATA = 0x58,
            PACKET_ID_ASSIGNED_DGP_DATA = 0x59,
            PACKET_ID_ASSIGNED_RAS_DATA = 0x5A,
            PACKET_ID_LOOP_DATA = 0x5B,
            PACKET_ID_OPTION_SWITCH_DATA = 0x5C,
            PACKET_ID_PEB_DATA = 0x5D,
            PACKET_ID_SUB_DGP_OPTIONS_DATA = 0x5E,
            PACKET_ID_USER_DATA = 0x5F,
            Port1 = 0x60,
            Port2 = 0x61,
            READ_ASN_RAS = 0x62,
            READ_DGP_ALM_OPT = 0x63,
            RelayAllocationSubHeader = 0x64,
            RetrieveInterfaceSettings = 0x65,
            RetrieveTimeZone = 0x66,
            RS232CommsHardwareInterfaceSettingsData = 0x67,
            RS232InterfaceType = 0x68,
            SerialInterfaceType = 0x69,
            SetEmailDestination = 0x6A,
            SimInterfaceType = 0x6B,
            SimPlusEthernetInterfaceType = 0x6C,
            SimPlusInterfaceType = 0x6D,
            Timezone = 0x6E,
            UltraSyncFilterAndTestCallSettings = 0x6F,
            UltraSyncInterfaceSettings = 0x70,
            UltraSyncNotification = 0x71,
            UltraSyncPortAndUrlSingleSite = 0x72,
            UltraSyncPortAndUrlSingleUser = 0x73,
            UltraSyncPortAndUrlSite = 0x74,
            UltraSyncPortAndUrlUser = 0x75,
            Unknown = 0x76,
            UpDownload = 0x77,
            WiFiCommsHardwareInterfaceSettingsData = 0x78,
            WiFiInterfaceType = 0x79,
            WiFiInterfaceType2 = 0x7A,
        }

        #region Framing

        /// <summary>The message-type byte of a header.</summary>
        public static byte Byte(this Header header)
        {
            // Extension form, so a header can be added to a byte list as Header.X.Byte() instead
            // of through a cast.
            return (byte)header;
        }

        /// <summary>Sync, control, account code (low 16 bits), message number.</summary>
        public static void BuildHeader(List<byte> packet, ProtocolHeaderType type, uint accountCode, byte msgNum)
        {
            // Only the low 16 bits of the account code go out; for example 0x00012345 becomes 0x45
            // then 0x23, and the 0x01 above is dropped. The packet is appended to, so it must be
            // empty (or hold only what belongs before the sync) when this runs.
            packet.Add(Sync);
            packet.Add((byte)type);
            packet.Add((byte)accountCode);
            packet.Add((byte)(accountCode >> 8));
            packet.Add(msgNum);
        }

        /// <summary>CRC-16/CCITT (polynomial 0x1021, start 0xFFFF) of the unstuffed bytes.</summary>
        public static ushort ComputeCRC(byte[] data)
        {
            // A null array counts as zero bytes, so the result is the start value 0xFFFF.
            return ComputeCRC(data, 0, data?.Length ?? 0);
        }

        public static ushort ComputeCRC(byte[] data, int offset, int count)
        {
            // Bytes from offset up to offset+count are read one by one; that range must lie inside
            // data, or indexing throws.
            ushort crc = 0xFFFF;
            for (int i = offset; i < offset + count; i++)
            {
                // Each byte is folded into the high half of the register and shifted out most
                // significant bit first, with no reflection and no final XOR.
                crc ^= (ushort)(data[i] << 8);
                for (int bit = 0; bit < 8; bit++)
                {
                    // When the top bit is set, the shift drops it and the polynomial is XORed in;
                    // otherwise the register is only shifted.
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
                }
            }
            return crc;
        }

        /// <summary>Puts <see cref="SyncFollower"/> after every 0x5E but the leading one.</summary>
        public static void AddSyncFollower(List<byte> packet)
        {
            // The list is changed in place. Starting at 1 leaves the leading sync alone; for
            // example 5E 20 5E 01 becomes 5E 20 5E FF 01. The CRC bytes get followers too, so this
            // must run after the CRC is appended.
            for (int i = 1; i < packet.Count; i++)
            {
                if (packet[i] == Sync)
                {
                    // The pre-increment moves i onto the inserted follower, and the loop's own i++
                    // then steps past it, so the inserted byte is never examined again.
                    packet.Insert(++i, SyncFollower);
                }
            }
        }

        /// <summary>
        /// Finds the first whole frame in buffer[0..length): skips bytes before a sync, takes the
        /// follower bytes out and checks the CRC. A frame whose CRC fails and that is followed by
        /// another sync is dropped. Returns the frame (with header and CRC) and in eaten how many
        /// buffer bytes it and anything dropped before it took; returns null and eaten 0 when no
        /// whole frame is there yet. headerLength is the shortest header a frame has (the card
        /// programmer's is shorter).
        /// </summary>
        public static List<byte> ExtractPacket(byte[] buffer, int length, out int eaten, int headerLength = HeaderLength)
        {
            // eaten stays 0 on every return path except a frame that passes its CRC check.
            eaten = 0;
            if (buffer == null)
            {
                return null;
            }
            // A length beyond the array is clamped, so the indexing below stays inside the buffer.
            length = Math.Min(length, buffer.Length);
            int start = 0;
            while (true)
            {
                // Leading bytes that cannot start a frame are skipped, but they count in eaten
                // only if a valid frame follows them in this call.
                while (start < length && !IsFrameStart(buffer, start, length))
                {
                    start++;
                }
                if (start >= length)
                {
                    return null;
                }

                // A frame has no length field: it runs until the next unfollowed sync or the end
                // of the data read so far, and it is accepted only when the CRC matches over
                // exactly that span.
                var frame = new List<byte> { Sync };
                int i = start + 1;
                bool nextFrame = false;
                while (i < length)
                {
                    // Trace: buffer 00 5E 20 5E FF 01 c1 c2 (c1 c2 the CRC). Start is 1, the pair
                    // 5E FF adds one 5E, the loop ends at i = 8, and if the CRC holds the result
                    // is 5E 20 5E 01 c1 c2 with eaten 8.
                    if (buffer[i] == Sync)
                    {
                        if (i + 1 >= length)
                        {
                            // the follower has not arrived yet
                            return null;
                        }
                        // A sync without a follower begins the next frame, so this frame ends at
                        // index i; i then points at that sync.
                        if (buffer[i + 1] != SyncFollower)
                        {
                            nextFrame = true;
                            break;
                        }
                        frame.Add(Sync);
                        i += 2;
                    }
                    else
                    {
                        frame.Add(buffer[i++]);
                    }
                }

                if (IsCrcValid(frame, headerLength))
                {
                    // i is an index into the whole buffer, so eaten covers any skipped leading
                    // bytes, the stuffed frame, and nothing of the next frame.
                    eaten = i;
                    return frame;
                }
                if (!nextFrame)
                {
                    // With no later sync, a failed CRC may just mean the frame is still arriving,
                    // so nothing is consumed and the caller can retry once more bytes have come
                    // in.
                    return null; // short: wait for the rest
                }
                // i is the index of the next unfollowed sync, which IsFrameStart accepts at once
                // on the next pass.
                start = i;      // corrupt: drop it and try the next one
            }
        }

        private static bool IsFrameStart(byte[] buffer, int index, int length)
        {
            // A sync at the very end of the data counts as a start because its follower cannot be
            // seen yet; ExtractPacket then finds only a one-byte frame and waits.
            return buffer[index] == Sync && (index + 1 >= length || buffer[index + 1] != SyncFollower);
        }

        public static bool IsCrcValid(IList<byte> frame, int headerLength = HeaderLength)
        {
            // The minimum length is header plus CRC, so a frame with no application data still
            // passes when its CRC matches.
            if (frame == null || frame.Count < headerLength + CrcLength)
            {
                return false;
            }
            // The CRC covers everything before the last two bytes, sync and header included, and
            // uses the unstuffed bytes.
            var data = frame.Take(frame.Count - CrcLength).ToArray();
            ushort crc = ComputeCRC(data);
            // The stored CRC is low byte first; for example a computed 0x1234 must appear as 34 12
            // at the end of the frame.
            return frame[frame.Count - CrcLength] == (byte)crc && frame[frame.Count - 1] == (byte)(crc >> 8);
        }

        /// <summary>
        /// False for frames that carry secrets (connection password, users, security password,
        /// path encryption key), whose content is then not logged.
        /// </summary>
        public static bool LogPacketContentAllowed(List<byte> packet)
        {
            // Reading begins at the first application byte after the 5-byte header.
            int i = HeaderLength;
            // Each unit wrapper (0x7E or 0x7C, length, unit number) takes 3 bytes and is stepped
            // over, nested ones included, so the check sees the message type inside. For example,
            // 7E len 03 01 ... after the header is judged by the 0x01 at index 8.
            while (i + 2 < packet.Count && (packet[i] == (byte)Header.UNIT_SHELL || packet[i] == (byte)Header.RS485_UNIT_SHELL))
            {
                i += 3;
            }
            // A frame with no message type left after the wrappers, such as a header-only poll, is
            // logged in full.
            if (i >= packet.Count)
            {
                return true;
            }
            switch (packet[i])
            {
                case (byte)Header.ConnectionControl:
                case (byte)Header.RetrieveUsers:
                case (byte)Header.DownUserData:
                case 0x4A: // security password record
                    return false;
                case (byte)Header.CommsPathSetup:
                    // Type, length and then sub-header, so the sub-header is at i+2; only the
                    // encryption sub-type of a path set-up is hidden, and if that byte is missing
                    // the frame is logged.
                    return !(i + 2 < packet.Count && packet[i + 2] == (byte)SubHeader.GetPathEncryption);
                default:
                    return true;
            }
        }

        /// <summary>Space-separated hex of the bytes, e.g. "5E 20 00".</summary>
        public static string GetDataInHex(byte[] data)
        {
            // BitConverter separates the bytes with dashes, which are turned into spaces; a null
            // array gives an empty string.
            return data == null ? string.Empty : BitConverter.ToString(data).Replace("-", " ");
        }

        #endregion

        #region Replies

        /// <summary>The rrrr code of a reply, or -1 for no reply.</summary>
        public static int GetPpppResponse(byte[] packet)
        {
            if (packet == null || packet.Length < 2)
            {
                return -1;
            }
            // The rrrr code is the low nibble of the control byte at index 1; for example a
            // control byte 0x03 gives 3, Failed.
            return packet[1] & 0x0F;
        }

        public static quadavan.Services.ResponseCode GetResponseCode(byte[] response)
        {
            // A reply shorter than a header counts as Invalid, so the -1 of GetPpppResponse never
            // reaches the switch below.
            if (response == null || response.Length < HeaderLength)
            {
                return quadavan.Services.ResponseCode.Invalid;
            }
            // Reply codes with no ResponsePppp member (10 to 15) fall to the default arm and
            // become Invalid.
            return (ResponsePppp)GetPpppResponse(response) switch
            {
                ResponsePppp.Command => quadavan.Services.ResponseCode.Success,
                ResponsePppp.Ack => quadavan.Services.ResponseCode.Ack,
                ResponsePppp.BufferFull => quadavan.Services.ResponseCode.StorageFull,
                ResponsePppp.Failed => quadavan.Services.ResponseCode.Fail,
                ResponsePppp.Busy => quadavan.Services.ResponseCode.Busy,
                ResponsePppp.NoData => quadavan.Services.ResponseCode.NoData,
                ResponsePppp.Offline => quadavan.Services.ResponseCode.Offline,
                ResponsePppp.Unsupported => quadavan.Services.ResponseCode.Unsupported,
                ResponsePppp.Nack => quadavan.Services.ResponseCode.Nak_DataErr,
                ResponsePppp.ConnectionNotOpen => quadavan.Services.ResponseCode.Nak_BadPingAck,
                _ => quadavan.Services.ResponseCode.Invalid,
            };
        }

        public static ErrorCode ConvertResponseCodeToErrorCode(quadavan.Services.ResponseCode responseCode)
        {
            // Success and AckMore share one value, as do Ack and Acknowledged, so all four mean no
            // error. Fail, Offline and Nak_BadPingAck have no arm of their own and become
            // CommandFailed. Invalid, which GetResponseCode also returns for a missing or short
            // reply, becomes CommandTimedout.
            return responseCode switch
            {
                quadavan.Services.ResponseCode.Success or quadavan.Services.ResponseCode.Ack => ErrorCode.NoError,
                quadavan.Services.ResponseCode.Busy => ErrorCode.SystemBusy,
                quadavan.Services.ResponseCode.StorageFull => ErrorCode.BufferFull,
                quadavan.Services.ResponseCode.Unsupported => ErrorCode.CommandNotSupported,
                quadavan.Services.ResponseCode.NoData => ErrorCode.RequestDataFailed,
                quadavan.Services.ResponseCode.Nak_DataErr => ErrorCode.InvalidResponse,
                quadavan.Services.ResponseCode.Invalid => ErrorCode.CommandTimedout,
                _ => ErrorCode.CommandFailed,
            };
        }

        #endregion

        #region Building requests

        /// <summary>Message type 0x01 (connection control): open, node type, security password.</summary>
        public static List<byte> BuildOpenConnectionPacket(PanelModel nodeType, string securityPassword)
        {
            // The returned list holds only application data (type, length, data); header, CRC and
            // followers are left to the framing steps. Encoding.ASCII turns characters outside
            // ASCII into '?'.
            var data = new List<byte> { 0x01, (byte)nodeType };
            var password = Encoding.ASCII.GetBytes(securityPassword ?? string.Empty);
            // At most 16 password bytes are sent and longer passwords are cut; a null password
            // sends length 0.
            int len = Math.Min(password.Length, 16);
            data.Add((byte)len);
            data.AddRange(password.Take(len));

            // For the password "abc" the result is 01 06 01 nt 03 61 62 63, where nt is the node
            // type: the length 6 counts the open byte, node type, password length and three
            // password bytes.
            var packet = new List<byte> { (byte)Header.ConnectionControl, (byte)data.Count };
            packet.AddRange(data);
            return packet;
        }

        /// <summary>Wraps the packet for a unit behind the controller: 0x7E, length, unit number.</summary>
        public static void AddUnitShellHeader(List<byte> packet, int unitNo)
        {
            // The length byte counts the unit number plus the wrapped bytes; for example 4 wrapped
            // bytes give 7E 05 unit followed by those 4. Because the wrapper is inserted at index
            // 0, call this on the application data before BuildHeader.
            packet.InsertRange(0, new[] { (byte)Header.UNIT_SHELL, (byte)(packet.Count + 1), (byte)unitNo });
        }

        /// <summary>
        /// Wraps the packet for a RAS: 0x7C, length, unit index (RAS 1-16 are 0-15, RAS 65-80 are
        /// 16-31).
        /// </summary>
        public static void AddRasUnitShellHeader(List<byte> packet, int rasNo)
        {
            // For example, RAS 3 gives index 2 and RAS 70 gives 70 - 65 + 16 = 21. As with the
            // unit shell, the wrapper goes at the front of the list, so it must be added before
            // the frame header.
            int index = rasNo >= 65 ? rasNo - 65 + 16 : rasNo - 1;
            packet.InsertRange(0, new[] { (byte)Header.RS485_UNIT_SHELL, (byte)(packet.Count + 1), (byte)index });
        }

        #endregion

        #region Date and time

        /// <summary>
        /// Panel date as 4 bytes, low first: bits 0-5 seconds, 6-11 minutes, 12-16 hours,
        /// 17-21 day, 22-25 month, 26-31 years after 2000 (the layout of TcUtility.GetUserDate).
        /// </summary>
        public static List<byte> ConvertToChDatatime(DateTime dateTime)
        {
            // Each field is masked to its width before shifting; for example 10:30:45 fills the
            // low bits with 10<<12 | 30<<6 | 45 = 0xA7AD. The year keeps 6 bits, so only years 0
            // to 63 after 2000 fit, and later ones wrap.
            uint value = (uint)(dateTime.Second & 0x3F)
                | (uint)(dateTime.Minute & 0x3F) << 6
                | (uint)(dateTime.Hour & 0x1F) << 12
                | (uint)(dateTime.Day & 0x1F) << 17
                | (uint)(dateTime.Month & 0x0F) << 22
                | (uint)((dateTime.Year - 2000) & 0x3F) << 26;
            var result = new List<byte>();
            // Writes the packed value as 4 bytes, in the order TcUtility.AddProtocolNum uses for
            // protocol numbers.
            TcUtility.AddProtocolNum(result, value, 4);
            return result;
        }

        /// <summary>UTC time as 4 bytes of Unix seconds, low first.</summary>
        public static List<byte> ConvertToDiscoveryDatatime(DateTime utc)
        {
            var result = new List<byte>();
            // SpecifyKind only relabels the value: a local time passed in is taken as UTC without
            // conversion. The seconds are cast to uint for the 4-byte field.
            TcUtility.AddProtocolNum(result, (uint)new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc)).ToUnixTimeSeconds(), 4);
            return result;
        }

        /// <summary>
        /// The time a change-of-state event happened, packed as in <see cref="ConvertToChDatatime"/>
        /// at offset (7 in a COS frame). A short frame or a bad date throws ArgumentOutOfRangeException.
        /// </summary>
        public static DateTime ExtractCosDateTime(this byte[] packet, int offset = CosDateTimeOffset)
        {
            // The packed date needs 4 bytes from the offset, so a 10-byte frame is the shortest
            // accepted at the default offset 7.
            if (packet == null || packet.Length < offset + 4)
            {
                throw new ArgumentOutOfRangeException(nameof(packet), "COS frame too short for its date");
            }
            uint value = TcUtility.GetUInt32(packet, offset);
            // The shifts and masks undo ConvertToChDatatime field by field; the year needs no mask
            // because a uint shifted right by 26 keeps only bits 26 to 31. A field such as month 0
            // or day 0 makes the DateTime constructor throw ArgumentOutOfRangeException.
            return new DateTime((int)(value >> 26) + 2000, (int)(value >> 22) & 0x0F, (int)(value >> 17) & 0x1F,
                (int)(value >> 12) & 0x1F, (int)(value >> 6) & 0x3F, (int)value & 0x3F);
        }

        /// <summary>The COS type byte (after the date) of a COS frame.</summary>
        public static int ExtractCosType(byte[] packet)
        {
            // A frame needs at least 12 bytes to reach index 11.
            if (packet == null || packet.Length <= CosTypeOffset)
            {
                throw new ArgumentOutOfRangeException(nameof(packet), "COS frame too short for its type");
            }
            return packet[CosTypeOffset];
        }

        #endregion

        #region Device type to message type

        /// <summary>The record type that holds the configuration of a device type.</summary>
        public static Header GetConfigHeader(DeviceType deviceType)
        {
            // Doors and V8 doors share one record type, and so do lifts and V8 lifts. Device types
            // without an arm give NoHeader (0x00), the same value as Invalid and None, so callers
            // can test for zero.
            return deviceType switch
            {
                DeviceType.Area => Header.Area,
                DeviceType.Input => Header.INPUT_CFG,
                DeviceType.Ras => Header.RasConfig,
                DeviceType.Relay => Header.RelayConfig,
                DeviceType.AutomationZone => Header.AutomationParameters,
                DeviceType.StandardDgp => Header.DGP,
                DeviceType.StandardDoor or DeviceType.V8Door => Header.DoorLift,
                DeviceType.StandardLift or DeviceType.V8Lift => Header.V8LiftConfigRequest,
                DeviceType.Timezone => Header.RetrieveTimezone,
                DeviceType.SoftTimezone => Header.RetrieveSoftLoadTimezone,
                DeviceType.Holiday => Header.Holiday,
                DeviceType.DoorGroup => Header.DoorGroup,
                DeviceType.FloorGroup => Header.UserFloorGroup,
                DeviceType.AlarmGroup => Header.SetAlarmGroup,
                DeviceType.AreaGroup => Header.AreaGroup,
                DeviceType.AreaLink => Header.AreaLink,
                DeviceType.AutoAccessSecure => Header.AutoAccessSecure,
                DeviceType.InputShunt => Header.INPUT_SHUNT_CFG,
                DeviceType.SystemOptions => Header.RetrieveSystemOptions,
                DeviceType.Timers => Header.RetrieveTimers,
                DeviceType.ClockCorrection => Header.RetrieveClockCorrection,
                DeviceType.BatteryTest => Header.RetrieveBatteryTest,
                DeviceType.NextService => Header.NextService,
                DeviceType.VaultArea => Header.GetVaultAreaData,
                DeviceType.SummaryEventFlags => Header.RetrieveSummaryEventFlags,
                DeviceType.PanelMacro => Header.PanelMacros,
                DeviceType.DgpMacro => Header.SetDgpMacro,
                DeviceType.DgpOptions => Header.DgpOptions,
                DeviceType.CommsHardware => Header.CommsHardware,
                DeviceType.CommsPath => Header.CommsPathSetup,
                DeviceType.Dvr => Header.DVRDefine,
                _ => Header.NoHeader,
            };
        }

        /// <summary>The entity type under which the names of a device type are kept (0x98 records).</summary>
        public static Header GetEntityNameHeader(DeviceType deviceType)
        {
            // Number literals are cast because several Header names share these values, and the
            // cast picks the value rather than a name. 0xB2 and 0xB4 have no Header member, but an
            // enum holds any byte, so the cast still works.
            return deviceType switch
            {
                DeviceType.Timezone => (Header)0x11,
                DeviceType.Holiday => (Header)0x12,
                DeviceType.DoorGroup => (Header)0x13,
                DeviceType.FloorGroup => (Header)0x15,
                DeviceType.StandardDoor or DeviceType.V8Door or DeviceType.Door or DeviceType.PanelDoor => Header.GET_DOOR_NAME,
                DeviceType.Input => (Header)0x30,
                DeviceType.Area => (Header)0x31,
                DeviceType.StandardDgp => (Header)0x33,
                DeviceType.AlarmGroup => (Header)0x34,
                DeviceType.UserCategory => (Header)0x3A,
                DeviceType.Relay => Header.GetOutputName,
                DeviceType.AutoAccessSecure => (Header)0x3C,
                DeviceType.AreaLink => (Header)0x3D,
                DeviceType.InputShunt => (Header)0x3E,
                DeviceType.SoftTimezone => (Header)0x3F,
                DeviceType.CommsPath => (Header)0x40,
                DeviceType.PanelMacro => (Header)0x4B,
                DeviceType.AreaGroup => (Header)0x70,
                DeviceType.AutomationZone => (Header)0x75,
                DeviceType.Dvr => (Header)0xB1,
                DeviceType.HolidayType => (Header)0xB2,
                DeviceType.PanelFloor => (Header)0xB3,
                DeviceType.PanelRegion => (Header)0xB4,
                _ => Header.NoHeader,
            };
        }

        /// <summary>The model that a NAC reports by number, by whose name it is shown.</summary>
        public static PanelModel GetModelBasedLanguage(short model)
        {
            // A plain cast with no range check: a number with no PanelModel member passes through
            // as that number.
            return (PanelModel)model;
        }

        #endregion
    }
}
