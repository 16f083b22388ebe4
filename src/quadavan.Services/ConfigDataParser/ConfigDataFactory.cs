using System.Reflection;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.ConfigDataParser
{
    /// <summary>
    /// Extended factory pattern to dynamically create config data parser object based on metadata from implementer of IConfigDataParser interface
    /// </summary>
    public class ConfigDataFactory: IConfigDataFactory
    {
        private static readonly Lazy<IConfigDataFactory> _lazy = new Lazy<IConfigDataFactory>(() => new ConfigDataFactory());

        /// <summary>
        /// Singleton
        /// </summary>
        public static IConfigDataFactory Instance => _lazy.Value;

        private Dictionary<string, Type> _commandTypeMapper;

        /// <summary>
        /// Use reflection to create a Dictionary of Type mapper
        /// </summary>
        private ConfigDataFactory()
        {
            _commandTypeMapper = new Dictionary<string, Type>();

            //get all type in the same assembly where this class is defined
            IEnumerable<Type> typeCollection = Assembly.GetExecutingAssembly().GetTypes().Where(t => !t.IsAbstract && t.GetInterface(nameof(IConfigDataParser)) != null).ToList();

            foreach (var type in typeCollection)
            {
                var customAttributes = (ConfigDataAttribute[])type.GetCustomAttributes(typeof(ConfigDataAttribute), false);
                if (customAttributes.Any())
                {
                    foreach(var typeConfig in customAttributes)
                    {
                        // The key is the numeric device type, a dot, and the sub type. Example: a
                        // type with value 3 and sub type 2 gives "3.2".
                        var key = GetKey(typeConfig.Type, typeConfig.SubType);
                        try
                        {
                            _commandTypeMapper.Add(key, type);
                        }
                        catch (ArgumentException ex)
                        {
                            Type existType;
                            _commandTypeMapper.TryGetValue(key, out existType);
                            if (existType != null)
                            {
                                // Two parsers claiming the same key stop the factory from being
                                // built at all, so every call to Instance fails, not just the
                                // lookup for that key.
                                throw new ArgumentException(string.Format($"Conflicting config data type between: {type.Name} and {existType}"), ex);
                            }
                            throw;
                        }
                    }
                }
            }
        }

        private string GetKey(DeviceType type, int subType)
        {
            return string.Format("{0}.{1}", (int)type, subType);
        }

        /// <summary>
        /// Creator method finding implementer of IConfigDataParser interface that match with respective device type and sub type
        /// </summary>
        /// <param name="deviceType"></param>
        /// <param name="subType"></param>
        /// <returns></returns>
        public IConfigDataParser GetHandler(DeviceType deviceType, int subType)
        {
            var key = GetKey(deviceType, subType);
            if (_commandTypeMapper.ContainsKey(key))
            {
                // Needs a public parameterless constructor on the parser. A key with no parser
                // returns null, and callers must check for that.
                return (IConfigDataParser)Activator.CreateInstance(_commandTypeMapper[key]);
            }
            return null;
        }
    }
}
