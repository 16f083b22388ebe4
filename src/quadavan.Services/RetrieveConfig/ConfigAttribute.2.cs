#nullable enable

using System;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.RetrieveConfig
{
    /// <summary>
    /// Marks a configuration handler with the configuration type it serves.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    internal sealed class ConfigAttribute : Attribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigAttribute"/> class.
        /// </summary>
        /// <param name="requestConfigType">The configuration type handled.</param>
        public ConfigAttribute(DeviceType requestConfigType)
        {
            // AllowMultiple lets one handler class carry several of these attributes, one per
            // configuration type; Inherited false keeps subclasses from taking on a base class's
            // types.
            RequestConfigType = requestConfigType;
        }

        /// <summary>
        /// Gets or sets the configuration type handled.
        /// </summary>
        public DeviceType RequestConfigType { get; set; }
    }
}
