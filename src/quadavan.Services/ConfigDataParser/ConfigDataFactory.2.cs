/*
 * Declares how parsers are looked up: GetHandler returns an IConfigDataParser for a DeviceType and
 * a subType that is 0 unless given. Each parser reads a config string into an object and writes an
 * object back to a string.
 */
using quadavan.Service.ConfigDataParser;
using quadavan.ServiceCore.Shared;
using ConfigData = quadavan.Services.ConfigDataParser.ConfigData;

namespace quadavan.Services.ConfigDataParser
{
    public interface IConfigDataFactory
    {
        public IConfigDataParser GetHandler(DeviceType deviceType, int subType = 0);
    }

    public interface IConfigDataParser
    {
        public object Parse(string configData);
        /// <summary>
        /// The int overload carries an extra value; the CTPlus parsers store it as NacId.
        /// </summary>
        public object Parse(string configData, int param);
        public string Serialise(object data);
    }
}
