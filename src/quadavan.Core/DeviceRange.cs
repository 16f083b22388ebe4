namespace quadavan
{
    /// <summary>
    /// An inclusive range of device numbers that a panel model supports for one device type.
    /// </summary>
    public class DeviceRange
    {
        public int Min { get; set; }

        public int Max { get; set; }
    }
}
