namespace quadavan.Entities
{
    /// <summary>State of a device (Device.DeviceStatus).</summary>
    public enum DeviceStatuses
    {
        Active = 0
    }
}
