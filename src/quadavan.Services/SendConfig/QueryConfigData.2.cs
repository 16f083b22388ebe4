using System;

namespace quadavan.Services.SendConfig
{
    /// <summary>
    /// Row shape for a device's name, its stored JSON config and the optional Enabled and Model
    /// fields.
    /// </summary>
    internal class QueryConfigData
    {
        public string Name { get; set; }
        public string ConfigData { get; set; }
        public bool? Enabled { get; set; } // Nullable to allow for LINQ SELECT to work correctly on config where field is not defined.
        public short? Model { get; set; } // Nullable to allow for LINQ SELECT to work correctly on config where field is not defined.
    }
}
