/*
 * Carries a name, a config data string, and a nullable enabled flag and model value.
 */
namespace quadavan.Services.SendConfig
{
    internal class QueryConfigData
    {
        public string Name { set; get; }
        public string ConfigData { set; get; }
        public bool? Enabled { set; get; }
        public short? Model { set; get; }
    }
}
