using quadavan.ServiceCore.Shared;

namespace quadavan.Services.ConfigDataParser
{
    /// <summary>
    /// Specify device type and sub type handled by a config data parser so that the parser can be created through factory pattern
    /// using reflection to extract ConfigDataAttribute information from all types in same assembly
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public sealed class ConfigDataAttribute : Attribute
    {
        /// <summary>
        /// subType defaults to 0, which is the key used when a parser does not tell sub types
        /// apart.
        /// </summary>
        public ConfigDataAttribute(DeviceType deviceType, int subType = 0)
        {
            Type = deviceType;
            SubType = subType;
        }

        public DeviceType Type { get; set; }

        public int SubType { get; set; }
    }
}
