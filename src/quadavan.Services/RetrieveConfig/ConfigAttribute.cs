/*
 * Marks a configuration handler class with the device type it serves; a class may carry several
 * marks, and subclasses do not inherit them.
 */
using System;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.RetrieveConfig;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
internal sealed class ConfigAttribute : Attribute
{
    public ConfigAttribute(DeviceType requestConfigType)
    {
        RequestConfigType = requestConfigType;
    }

    public DeviceType RequestConfigType { get; set; }
}
