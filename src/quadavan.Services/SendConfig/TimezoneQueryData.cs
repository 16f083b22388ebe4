/*
 * Holds a time zone's address, name, raw config data and an optional relay.
 */
namespace quadavan.Services.SendConfig
{
    class TimezoneQueryData
    {
        public int Address { get; set; }
        public string Name { get; set; }
        public string ConfigData { get; set; }
        public int? SoftTimezoneRelay { get; set; }
    }
}
