using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    /// <summary>
    /// The SubType of a configuration (DeviceConfig) of the System device, named by the device type of the
    /// settings it holds.
    /// </summary>
    public enum SystemSubtype
    {
        CardholderMaintenance = (int)DeviceType.CardholderMaintenance,
    }
}
