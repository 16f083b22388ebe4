using quadavan.ServiceCore.Shared;

namespace quadavan.Services
{
    /// <summary>
    /// The device types whose database changes make AutomationActivityModule reload its triggers, by their
    /// DeviceType numbers (an operator event carries the number in DeviceAddress): automations and the
    /// relays that they drive.
    /// </summary>
    internal enum SupportedDeviceType
    {
        Automation = (int)DeviceType.Automation,
        AlarmRelay = (int)DeviceType.Relay,
    }
}
