/*
 * Marks a parser class with the device type and optional subtype it handles; a class may carry
 * several, and subclasses do not inherit them.
 */
using System;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.ConfigDataParser
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    sealed public class ConfigDataAttribute : Attribute
    {
        public ConfigDataAttribute(DeviceType deviceType, int subType = 0)
        {
            Type = deviceType;
            SubType = subType;
        }
        public DeviceType Type { get; set; }
        public int SubType { get; set; }
    }

}
