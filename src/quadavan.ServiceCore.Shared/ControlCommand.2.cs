/*
 * Commands a device or the service can be told to run, numbered by position with None at 0.
 * CommandAction and its subclasses carry one of these with any ActionParameter list it needs, and
 * ApiCommandAction does the same for the API shapes. Because values follow declaration order,
 * inserting a command before the end shifts the value of every later command.
 */
namespace quadavan.ServiceCore.Shared;

public enum ControlCommand
{
    None  // this should be keep to compatible with old umis 3.0.9.0
    , ArmArea
    , ForcedArm
    , ArmStay
    , Disarm
    , OpenDoor
    , OpenWithTime
    , Unlock
    , Lock
    , Enable
    , Disable
    , EnableReader
    , DisableReader
    , UpdateAllDeviceStatus
    , Reset
    , ResetAck
    , Isolate
    , Deisolate
    , StartBatteryTest
    , CancelBatteryTest
    , UpgradeFirmware
    , CancelFirmwareUpgrade
    , TransferToTenant
    , StartComms2
    , StopComms
    , UpdateLicense
    , BlankCard
    , CancelOperation
    , WriteUserCard
    , OverwriteCard
    , UpdateStatus
    , Activate
    , Deactivate
    , SendConfig
    , RetrieveConfig
    , TurnOn
    , TurnOff
    , Trigger
    , SetLevel
    , Secure
    , Access
    , WriteReaderConfigCard
    , WriteDefaultConfigCard
    , ResetEventBuffer
    , EnableRemoteReader
    , DisableRemoteReader
    , Reboot
    , UnlockUser
    , ClearCommandQueue
    , ForceLogout
    , ExecuteReport
    , Convert
    , ActivateServiceMode,
    DeactivateServiceMode,
    ResetRegion,
    ExecuteFavourite
}
