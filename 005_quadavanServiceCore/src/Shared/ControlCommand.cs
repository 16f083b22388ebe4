namespace quadavan.ServiceCore.Shared
{
    /// <summary>
    /// default(ControlCommand) is None, so an unset command reads as None. Values run 0 to 58 with
    /// no gaps.
    /// </summary>
    public enum ControlCommand
    {
        None = 0,
        ArmArea = 1,
        ForcedArm = 2,
        ArmStay = 3,
        Disarm = 4,
        OpenDoor = 5,
        OpenWithTime = 6,
        Unlock = 7,
        Lock = 8,
        /// <summary>
        /// Paired commands take adjacent numbers here and below, for example Enable 9 and Disable
        /// 10, or Isolate 16 and Deisolate 17.
        /// </summary>
        Enable = 9,
        Disable = 10,
        EnableReader = 11,
        DisableReader = 12,
        UpdateAllDeviceStatus = 13,
        Reset = 14,
        ResetAck = 15,
        Isolate = 16,
        Deisolate = 17,
        StartBatteryTest = 18,
        CancelBatteryTest = 19,
        UpgradeFirmware = 20,
        CancelFirmwareUpgrade = 21,
        TransferToTenant = 22,
        StartComms2 = 23,
        StopComms = 24,
        UpdateLicense = 25,
        BlankCard = 26,
        CancelOperation = 27,
        WriteUserCard = 28,
        OverwriteCard = 29,
        UpdateStatus = 30,
        Activate = 31,
        Deactivate = 32,
        SendConfig = 33,
        RetrieveConfig = 34,
        TurnOn = 35,
        TurnOff = 36,
        Trigger = 37,
        SetLevel = 38,
        Secure = 39,
        Access = 40,
        WriteReaderConfigCard = 41,
        WriteDefaultConfigCard = 42,
        ResetEventBuffer = 43,
        EnableRemoteReader = 44,
        DisableRemoteReader = 45,
        Reboot = 46,
        UnlockUser = 47,
        ClearCommandQueue = 48,
        ForceLogout = 49,
        ExecuteReport = 50,
        Convert = 51,
        ActivateServiceMode = 52,
        DeactivateServiceMode = 53,
        ResetRegion = 54,
        ExecuteFavourite = 55,
        Email = 56,
        ViewLive = 57,
        ViewRecorded = 58,
    }
}
