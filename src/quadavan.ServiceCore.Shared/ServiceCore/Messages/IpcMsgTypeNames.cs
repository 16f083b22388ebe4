/*
 * Gives alternate names, as int constants in three classes and as members of two enums, to
 * IpcMsgType codes. Each value is a constant expression taken from IpcMsgType, so changing a code
 * there changes every alias of it at the same time. Code that writes one name and code that reads
 * another therefore stay in step.
 */
namespace quadavan.ServiceCore.Messages;

// Other names under which the service clients and services write IpcMsgType codes. Each name
// carries the code of the IpcMsgType member it stands for, so sender and receiver agree whichever
// name they use.

public static class MsgIDType
{
    /// <summary>
    /// Each of these four alarm names takes a different IpcMsgType member, so the four codes are
    /// distinct whenever those members are.
    /// </summary>
    public const int CreateOrUpdateAlarmInfo = (int)IpcMsgType.CreateOrUpdateAlarm;
    public const int GetAlarmIncident = (int)IpcMsgType.GetAlarmIncident;
    public const int AcknowledeAlarmIncident = (int)IpcMsgType.AcknowledgeAlarm;
    public const int DeleteAlarm = (int)IpcMsgType.DeleteAlarm;
}

public static class MsgIpcType
{
    public const int E_DataStore = (int)IpcMsgType.RequestData;
    public const int GetCardFormat = (int)IpcMsgType.GetCardFormatSupport;
    public const int E_NotifyNewEvent = (int)IpcMsgType.EventLogged;
}

/// <summary>
/// Several names here share one code, so matching on a code cannot tell which of those names the
/// sender used.
/// </summary>
public static class IpcMessageType
{
    public const int GetUnallocatedDevices = (int)IpcMsgType.GetUnRegisteredControllers;
    public const int KeepAliveController = (int)IpcMsgType.PanelServerKeepAlive;
    public const int GetServiceRegisteredInfo = (int)IpcMsgType.GetPanelRegisterInfo;
    public const int TransactionRegisterIn = (int)IpcMsgType.RegisterActivePanel;
    public const int TransactionRegisterOut = (int)IpcMsgType.DeregisterActivePanel;
    public const int RegisterPanelService = (int)IpcMsgType.RegisterControllerService;
    public const int RegisterEventService = (int)IpcMsgType.RegisterEventService;
    public const int UpdateLicenseCache = (int)IpcMsgType.UpdateTenantLicense;
    public const int UpdateLordaVoLicenseCache = (int)IpcMsgType.UpdateLordaVoLicense;
    public const int GetLordaVoLicense = (int)IpcMsgType.GetLordaVoLicense;
    public const int ReportTask = (int)IpcMsgType.GenerateReport;
    public const int SendPlainEmail = (int)IpcMsgType.SendPlainEmail;
    public const int Video_CloseAlarmOnExternalServer = (int)IpcMsgType.CloseVideoAlarm;
    public const int Video_Disconnect = (int)IpcMsgType.DisconnectVideoSystem;
    public const int Video_DisableDevice = (int)IpcMsgType.DisableVideoIntegration;
    public const int Video_EnableDevice = (int)IpcMsgType.EnableVideoIntegration;
    /// <summary>
    /// These four repeat the codes of the four Video_ names above. A switch on these constants can
    /// therefore take only one name of each pair as a case label, since C# rejects two case labels
    /// with the same value.
    /// </summary>
    public const int AlarmClosed = (int)IpcMsgType.CloseVideoAlarm;
    public const int DisconnectVideoSystem = (int)IpcMsgType.DisconnectVideoSystem;
    public const int DisableVideoSystem = (int)IpcMsgType.DisableVideoIntegration;
    public const int EnableVideoSystem = (int)IpcMsgType.EnableVideoIntegration;
}

/// <summary>
/// Casting a member to int gives the code of the IpcMsgType member it is set from.
/// </summary>
public enum IpcEvents
{
    IED_EVENT_CALLED_MSG = IpcMsgType.RaiseEvent,
    IED_EVENT_CODE_REPORT_MSG = IpcMsgType.RaiseCosEvent,
    IED_EVENT_ONLY_AUDIT_MSG = IpcMsgType.RaiseOperatorActionEvent,
    IED_EVENT_CLEAR_DEVICE_MSG = IpcMsgType.ClearDeviceCache,
    IED_ICS_INFO_UPDATE_MSG = IpcMsgType.UpdateDeviceStatus,
    IED_ICS_INFO_UPDATE_MSG_V3 = IpcMsgType.UpdateStatusInfo,
}

/// <summary>
/// The two firmware names follow the same rule, taking the S3 firmware codes of IpcMsgType.
/// </summary>
public enum IpcFirmwareEvents
{
    IED_FIRMWARE_QUERY = IpcMsgType.S3GetAvailableFirmwares,
    IED_FIRMWARE_FETCH = IpcMsgType.S3FetchFirmwareContent,
}
