namespace quadavan.Entities
{
    /// <summary>
    /// Models of a set-top box (Device.Model of a DeviceType.Stb device and of the players that
    /// WmsAutomationActionsAppService.GetDevicesByCommand offers for ChangeWindowsAudio).
    /// </summary>
    public enum StbModel
    {
        Windows11 = 1,
        XiBox = 2,
        nVidiaOrin = 3,
        LinuxDebian = 4
    }
}
