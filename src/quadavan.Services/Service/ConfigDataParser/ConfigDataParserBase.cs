/*
 * Supplies the JSON round trip that most device config parsers inherit unchanged. Parse reads
 * stored text into TValue, and Serialise normalises incoming data by passing it through TValue.
 */
using System.Text.Json;
using quadavan.ServiceCore.Shared;

namespace quadavan.Service.ConfigDataParser
{

    abstract class ConfigDataParserBase<TValue>
    {
        public virtual object Parse(string configData)
        {
            // Null text returns null; otherwise System.Text.Json reads the text with default
            // options, which match property names case-sensitively.
            return configData == null ? null : JsonSerializer.Deserialize<TValue>(configData);
        }

        public virtual object Parse(string configData, int param)
        {
            // Drops param and falls back to the one-argument Parse; the three CTPlus parsers
            // override this overload to store param as NacId.
            return Parse(configData);
        }

        public virtual string Serialise(object data)
        {
            // Reads data.ToString() case-insensitively into TValue and then writes it with default
            // options. As a result, JSON properties that TValue lacks are dropped, and names come
            // out as TValue serialises them.
            return data == null
                ? null
                : JsonSerializer.Serialize(
                    JsonSerializer.Deserialize<TValue>(data.ToString(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }));
        }
    }
}
