namespace quadavan.Services
{
    /// <summary>
    /// DeviceConfig.SubType of the non-device config rows the data service writes. ImportDevicesWorker
    /// stores an imported device's control commands under ControlCommands; the device-type subtypes
    /// (DeviceType values, at most 4031) stay apart from it.
    /// </summary>
    internal enum DeviceConfigDataType
    {
        ControlCommands = 10000
    }
}
