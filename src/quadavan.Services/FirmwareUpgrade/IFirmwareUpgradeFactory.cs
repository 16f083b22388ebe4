/*
 * Declares the firmware upgrade states, a lookup that returns an upgrade handler for each device
 * type, and the handler contract. A handler takes its settings through SetParameter and runs
 * through the cancellable ExecuteCommandAsync it inherits.
 */
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.FirmwareUpgrade
{
    /// <summary>
    /// Values run from 0 to 19 in declaration order, as the trailing comments show; inserting a
    /// member shifts every later number.
    /// </summary>
    internal enum FirmwareUpgradeStatus
    {
        Fw_Init, //0
        Fw_Idle, //1
        Fw_FileCreate, //2
        Fw_GetFirmwareImage, //3
        Fw_ValidateData, //4
        Fw_CalculateCRC, //5
        Fw_CRCDone, //6
        Fw_CRCNotMatch, //7
        Fw_CRCMatched, //8
        Fw_BackupConfig, //9
        Fw_WaitForBackup, //10
        Fw_Rebooting, //11
        Fw_RestoreConfig, //12
        Fw_WaitForRestore, //13
        Fw_Finalising, //14
        Fw_FinaliseUpgrade, //15
        Fw_Rollback, //16
        Fw_UpgradeCompleteOK, //17
        Fw_UpgradeFailure, //18
        Fw_RollbackComplete //19
    }

    public interface IFirmwareUpgrade
    {
        IFirmwareUpgradeCommand GetFirmwareUpgradeHandler(DeviceType deviceType);
    }

    public interface IFirmwareUpgradeCommand : IPathCommandWithCancel, ICommsCommand
    {
        void SetParameter(FirmwareUpgardeMsg msg);
    }
}
