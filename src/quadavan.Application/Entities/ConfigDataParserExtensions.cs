using quadavan.Services.ConfigDataParser;

namespace quadavan.Entities
{
    public static class ConfigDataParserExtensions
    {
        /// <summary>
        /// Brings an object read with an older version's parser to this parser's version: the object
        /// is written out and read back with this parser, so the fields both versions share carry
        /// over and the new ones take this version's defaults.
        /// </summary>
        public static object Upgrade(this IConfigDataParser parser, object data)
        {
            return data == null ? null : parser.Parse(parser.Serialise(data));
        }
    }
}
