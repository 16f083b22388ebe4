/*
 * The message vocabulary for IPC between services: the message type that routes a queued message,
 * plus command enums for configuration, data models, data requests, firmware and in-progress
 * registration. Most enums keep a sequential block and then add further names, either as aliases
 * equal to an existing member or as explicit values past the block. Because aliases share a value,
 * a switch can use only one name per value, and turning a value back into a name may return any of
 * the names that share it.
 */
using System.Collections.Generic;

namespace quadavan.ServiceCore.Messages;

/// <summary>
/// Add, Delete and Void take 0–2, and the explicit members continue from 3 to 39 without gaps, so
/// the next new member needs 40. Delete (1), ConfigDelete (8), DeleteConfig (12) and HolidayDelete
/// (20) are distinct values despite their similar names.
/// </summary>
public enum ConfigCommand
{
    Add,
    Delete,
    Void,
    // Named by the callers (values chosen here).
    AddMultiple = 3,
    AddToController = 4,
    AddUser = 5,
    Assign = 6,
    ChangeRoute = 7,
    ConfigDelete = 8,
    ConfigWrite = 9,
    Create = 10,
    DeleteAll = 11,
    DeleteConfig = 12,
    DeleteHoliday = 13,
    DeleteTzLink = 14,
    DeleteUser = 15,
    Download = 16,
    DownloadAll = 17,
    EncryptionKey = 18,
    Get = 19,
    HolidayDelete = 20,
    Insert = 21,
    Load = 22,
    PUT = 23,
    Query = 24,
    QueryConfig = 25,
    Remove = 26,
    RequestNextMessage = 27,
    RequestWrite = 28,
    SEND_ALL = 29,
    SYNC_DATA = 30,
    SaveConfig = 31,
    Send = 32,
    SendConfig = 33,
    SendSingleItem = 34,
    Set = 35,
    SetData = 36,
    Unassign = 37,
    Update = 38,
    None = 39,
    // Other spellings of the members above, named by the callers.
    DELETE = Delete,
}

/// <summary>
/// The E_ members take 0–6, and the explicit members use 8, 9 and 16–18, which leaves 7 and 10–15
/// unnamed. The aliases below map onto 0–6; for example, RetrieveStatus and E_RecallStatusQueue are
/// both 5.
/// </summary>
public enum DataModelType
{
    E_Panel,
    E_LicenseData,
    E_RetrieveConfigQueue,
    E_SendConfigQueue,
    E_CardProgrammer,
    E_RecallStatusQueue,
    E_ControlActionQueue,
    // Named by the callers (values chosen here).
    ControllerInfoRequest = 8,
    DeviceActionRequest = 9,
    SendControllerConfigRequest = 16,
    UmsPanels = 17,
    UploadUserData = 18,
    // The names DataServiceHandler switches on for the models DataServiceClient sends.
    ControlAction = E_ControlActionQueue,
    GetCardProgrammerData = E_CardProgrammer,
    GetLicenseData = E_LicenseData,
    PanelData = E_Panel,
    RetrieveConfigData = E_RetrieveConfigQueue,
    RetrieveStatus = E_RecallStatusQueue,
    SendConfigData = E_SendConfigQueue,
}

/// <summary>
/// The E_ members take 0–10, and the explicit members continue from 11 to 26 with no shared values.
/// Add (11) differs from E_AddPanel (3), and GetById (15) and PanelInfoById (21) differ from
/// E_GetPanelInfoById (5).
/// </summary>
public enum DataRequestCommand
{
    E_SaveData,
    E_ReadData,
    E_GetPanelInfo,
    E_AddPanel,
    E_GetPanelList,
    E_GetPanelInfoById,
    E_GetInitialControllers,
    E_GetCardProgrammerInfo,
    E_EnableDisablePanel,
    E_UpdatePanelEnrollData,
    E_UpdatePanelTimezone,
    // Named by the callers (values chosen here).
    Add = 11,
    AddRequest = 12,
    EnableDisable = 13,
    EnableDisablePanel = 14,
    GetById = 15,
    GetBySerial = 16,
    GetList = 17,
    PanelCreate = 18,
    PanelEnableDisable = 19,
    PanelEnroll = 20,
    PanelInfoById = 21,
    PanelInfoBySN = 22,
    PanelList = 23,
    PanelTimezone = 24,
    UpdateData = 25,
    UpdateTimezone = 26,
}

/// <summary>
/// default(FirmwareCommand) is UpgradeFirmware (0), so an unset field reads as an upgrade request.
/// CancelTask is 1.
/// </summary>
public enum FirmwareCommand
{
    UpgradeFirmware,
    CancelTask,
    // Named by the handlers: the client sends UpgradeFirmware for a request/start.
    Request = UpgradeFirmware,
    Start = UpgradeFirmware,
}

//Register to process queue incoming Messages
public enum InProgressCommand
{
    /// <summary>
    /// Register is 0, so an unset InProgressCommand means Register.
    /// </summary>
    Register,
    Unregister,
    // ServiceDistribution's name of Register (PanelCommsServiceClient.RegisterRetrieveInProgress sends it).
    Start = Register,
}

//Queue message types
public enum IpcMsgType
{
    /// <summary>
    /// Unknown is 0, the default of an unset field, and None and Null below are aliases of it. The
    /// sequential members run from 0 to 62, and the explicit ones start at 64. One new sequential
    /// member would take 63; a second would take 64 and share CheckController's value without a
    /// compiler error.
    /// </summary>
    Unknown,
    RegisterActivePanel,
    DeregisterActivePanel,
    SendPanelData,
    GetPanelRegisterInfo,
    RequestData,
    RaiseEvent,
    RemoteControl,
    SendDeviceConfig,
    SendMultipleConfig,
    RetrieveDeviceConfig,
    GenerateReport,
    FirmwareUpgrade,
    GetCardFormatSupport,
    RegisterControllerService,
    UpdateTenantLicense,
    GetUnRegisteredControllers,
    PanelServerKeepAlive,
    TransferControllers,
    SendNotification,
    RecallDeviceStatus,
    UpdateDeviceStatus,
    SendDeviceAction,
    PanelCommsControl,
    ImportDevices,
    StatusChangedNotification,
    StatusChangedRegistration,
    EventLogged,
    S3GetAvailableFirmwares,
    S3FetchFirmwareContent,
    RaiseOperatorActionEvent,
    SendReportCompleteNotification,
    UpdateLordaVoLicense,
    RetrieveDataSync,
    CreateOrUpdateAlarm,
    AcknowledgeAlarm,
    GetAlarmIncident,
    DeleteAlarm,
    GetLordaVoLicense,
    AlarmChangedNotification,
    LicenseChangedNotification,
    SetControllersOnlineState,
    ToastMessageNotification,
    GetLordaVoCommServiceStatus,
    ClearDeviceCache,
    SendEmailNotification,
    RegisterEventService,
    GetLordaVoEventServiceStatus,
    DiskFullNotification,
    HistoryRetentionChange,
    LearnCardRegistration,
    UnknowCardNotification,
    SwipeAndShowRegistration,
    SwipeAndShowNotification,
    SendPlainEmail,
    CloseVideoAlarm,
    RaiseCosEvent,
    UpdateStatusInfo,
    DisconnectVideoSystem,
    DisableVideoIntegration,
    EnableVideoIntegration,
    DeviceAction,
    InProgressRetrieveDevices,

    // Other names the service clients send these types under.
    CommsRequestToPanel = SendPanelData,
    /// <summary>
    /// Each alias here equals its target. For example, GetDeviceConfiguration is
    /// RetrieveDeviceConfig (10) and SendFirmware is FirmwareUpgrade (12).
    /// </summary>
    GetDeviceConfiguration = RetrieveDeviceConfig,
    SendFirmware = FirmwareUpgrade,
    SendMultipleDeviceConfig = SendMultipleConfig,
    SendControllerCommand = PanelCommsControl,
    PublishNotification = SendNotification,
    NotifyStatusChanged = StatusChangedNotification,
    NotifyUnknownCard = UnknowCardNotification,
    NotifySwipeAndShow = SwipeAndShowNotification,
    RegisterStatusChangedNotifcation = StatusChangedRegistration,
    RegisterLearnCardNotifcation = LearnCardRegistration,
    RegisterSwipeAndShowNotifcation = SwipeAndShowRegistration,
    ReportsGenerated = SendReportCompleteNotification,
    NotifyAlarmChanged = AlarmChangedNotification,
    LicenseChanged = LicenseChangedNotification,
    DiskFull = DiskFullNotification,
    LordaVoCommOfflineServiceCheck = GetLordaVoCommServiceStatus,
    RetentionChange = HistoryRetentionChange,
    LordaVoEventOfflineServiceCheck = GetLordaVoEventServiceStatus,
    ToastMessage = ToastMessageNotification,
    EmailOnEvent = SendEmailNotification,
    // Named by the callers (values chosen here).
    CheckController = 64,
    /// <summary>
    /// The explicit values between 64 and 109 leave gaps, so an integer in that range may cast to
    /// an unnamed IpcMsgType.
    /// </summary>
    CheckTokenResp = 65,
    ConvertDevice = 66,
    CosEvent = 67,
    DataStore = 69,
    EventCosAdded = 72,
    EventCosInfo = 73,
    GetControllerComponentVersions = 75,
    GetDiagnosticsInfo = 77,
    GetRegisterInfo = 78,
    GetSystemInfo = 79,
    InvalidMsgType = 81,
    IpcClearDeviceCacheReq = 82,
    IpcRequest = 83,
    MsgType_ClearDeviceCacheInfo = 87,
    MsgType_Event = 88,
    MsgType_OperatorActionEventHandling = 89,
    MsgType_UpdateStatus = 90,
    RecAckAlarmRequest = 92,
    RecCreateOrUpdateAlarmRequest = 93,
    RecDeleteAlarmRequest = 94,
    RecGetAlarmIncidentRequest = 95,
    RemoveActivePanel = 97,
    RequestUnRegisteredControllers = 99,
    RetrieveConfig = 100,
    RetrieveUserData = 101,
    SendConfig = 102,
    StatusUpdate = 104,
    StatusUpdateInfo = 105,
    UserEvent = 108,
    VerifyPanelByTuid = 109,
    // Other spellings of the members above, named by the callers.
    // StatusServerHost's names of the notifications NotificationServiceClient sends.
    NotificationMsg = SendNotification,
    /// <summary>
    /// StatusInfoMsg and RegisterNotificationMsg here are enum members, separate from the classes
    /// of the same names in quadavan.ServiceCore.Shared.
    /// </summary>
    StatusInfoMsg = StatusChangedNotification,
    RegisterNotificationMsg = StatusChangedRegistration,
    ReportNotificationMsg = SendReportCompleteNotification,
    AlarmChangedNotificationMsg = AlarmChangedNotification,
    LicenseChangedNotificationMsg = LicenseChangedNotification,
    DiskAlmostFullNotificationMsg = DiskFullNotification,
    IsPanelCommsServerOfflineMsg = GetLordaVoCommServiceStatus,
    IsEventCommsServerOfflineMsg = GetLordaVoEventServiceStatus,
    EmailOnEventNotification = SendEmailNotification,
    HistoryRetentionChangeNotification = HistoryRetentionChange,
    // DataServiceHandler's names of the requests DataServiceClient sends (MsgIpcType.E_DataStore, GetCardFormat).
    DataRequest = RequestData,
    /// <summary>
    /// GetCardFormatRequest is GetCardFormatSupport (13), just as DataRequest is RequestData (5).
    /// </summary>
    GetCardFormatRequest = GetCardFormatSupport,
    // ServiceDistribution's and LicenseServiceHandler's names of the licence messages ServiceDistributionClient sends.
    UpdateLicense = UpdateLordaVoLicense,
    /// <summary>
    /// UpdateController_Req and UpdateLicense both equal UpdateLordaVoLicense (32), and
    /// GetDeviceInfo_Req equals GetLordaVoLicense (38), so these names cannot be told apart once a
    /// message is received.
    /// </summary>
    UpdateController_Req = UpdateLordaVoLicense,
    GetDeviceInfo_Req = GetLordaVoLicense,
    None = Unknown,
    Null = Unknown,
    SendMultipleConfigs = SendMultipleConfig,
}
