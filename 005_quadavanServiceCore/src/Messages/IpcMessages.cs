using System.Collections.Generic;

namespace quadavan.ServiceCore.Messages;

public enum ConfigCommand
{
    /// <summary>
    /// Add is 0, so an unset value reads as Add.
    /// </summary>
    Add,
    Delete,
    Void
}

public enum DataModelType
{
    /// <summary>
    /// Values are implicit. If they are sent as numbers, inserting or reordering shifts every later
    /// member, so append new ones at the end.
    /// </summary>
    E_Panel,
    E_LicenseData,
    E_RetrieveConfigQueue,
    E_SendConfigQueue,
    E_CardProgrammer,
    E_RecallStatusQueue,
    E_ControlActionQueue
}

public enum DataRequestCommand
{
    /// <summary>
    /// Values are implicit. If they are sent as numbers, inserting or reordering shifts every later
    /// member, so append new ones at the end.
    /// </summary>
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
    E_UpdatePanelTimezone
}

public enum FirmwareCommand
{
    UpgradeFirmware,
    CancelTask
}

//Register to process queue incoming Messages
public enum InProgressCommand
{
    Register,
    Unregister
}

//Queue message types
public enum IpcMsgType
{
    /// <summary>
    /// Unknown is 0, the default, so a message whose type was never set reads as Unknown. Append
    /// new types at the end so sender and receiver keep the same numbers.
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
    EmailOnEvent = SendEmailNotification
}
