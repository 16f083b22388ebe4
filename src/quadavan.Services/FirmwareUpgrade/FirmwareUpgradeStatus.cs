/*
 * Lists the stages a firmware upgrade can report, from start-up and fetching the image, through
 * CRC checks, config backup, reboot and restore, to completion, failure or rollback.
 */
namespace quadavan.Services.FirmwareUpgrade
{
    internal enum FirmwareUpgradeStatus
    {
        Fw_Init,
        Fw_Idle,
        Fw_FileCreate,
        Fw_GetFirmwareImage,
        Fw_ValidateData,
        Fw_CalculateCRC,
        Fw_CRCDone,
        Fw_CRCNotMatch,
        Fw_CRCMatched,
        Fw_BackupConfig,
        Fw_WaitForBackup,
        Fw_Rebooting,
        Fw_RestoreConfig,
        Fw_WaitForRestore,
        Fw_Finalising,
        Fw_FinaliseUpgrade,
        Fw_Rollback,
        Fw_UpgradeCompleteOK,
        Fw_UpgradeFailure,
        Fw_RollbackComplete
    }
}
