/*
 * Message enums, each numbered by position from 0: firmware task commands, config add, delete and
 * void, data request operations, and the data model kinds those requests work on.
 */
namespace quadavan.ServiceCore.Messages;

public enum FirmwareCommand
{
    UpgradeFirmware,
    CancelTask
}

public enum ConfigCommand
{
    Add,
    Delete,
    Void // the config is being upload
}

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
}

public enum DataModelType
{
    E_Panel,
    E_LicenseData,
    E_RetrieveConfigQueue,
    E_SendConfigQueue,
    E_CardProgrammer,
    E_RecallStatusQueue,
    E_ControlActionQueue
}
