/*
 * Maps each DeviceType to the handler class that retrieves its configuration and creates handler
 * instances on request. The map is built once, when Instance is first read, by scanning the
 * assembly for concrete RetrieveBaseConfig subclasses and reading their ConfigAttribute values.
 */
using System.Reflection;
using quadavan.Core.Shared;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.RetrieveConfig
{
    class RetrieveConfigFactory : IRetrieveConfig
    {
        Dictionary<DeviceType, System.Type> _commandTypeMapper;
        /// <summary>
        /// A Lazy&lt;T&gt; with default settings runs the constructor only once, even when several
        /// threads read Instance at the same time.
        /// </summary>
        private static readonly Lazy<IRetrieveConfig> _lazy = new Lazy<IRetrieveConfig>(() => new RetrieveConfigFactory());
        private RetrieveConfigFactory()
        {
            _commandTypeMapper = new Dictionary<DeviceType, Type>();
            var handlers = Assembly.GetExecutingAssembly().GetTypes().Where(t => !t.IsAbstract && t.IsSubclassOf(typeof(RetrieveBaseConfig))).ToList();
            foreach (var handler in handlers)
            {
                // Only attributes declared on the class itself are read; a class can carry several
                // and is mapped under each of their types.
                var cmdAttributes = (ConfigAttribute[])handler.GetCustomAttributes(typeof(ConfigAttribute), false);
                if (cmdAttributes.Any())
                {
                    foreach (var cmdAttribute in cmdAttributes)
                    {
                        try
                        {
                            // Add throws an ArgumentException when the type is already mapped.
                            _commandTypeMapper.Add(cmdAttribute.RequestConfigType, handler);
                        }
                        catch (ArgumentException ex)
                        {
                            // If another handler already claims the type, the new exception names
                            // both classes; otherwise the original exception is rethrown.
                            _commandTypeMapper.TryGetValue(cmdAttribute.RequestConfigType, out Type previousHandler);
                            if (previousHandler != null)
                                throw new ArgumentException($"Conflicting config type between: {handler.Name} and {previousHandler}", ex);
                            throw;
                        }
                    }
                }
            }
        }
        public static IRetrieveConfig Instance
        {
            get { return _lazy.Value; }
        }
        public IRetrieveCommand GetRetieveConfigHandler(DeviceType requestConfigType, ICommsConnection commsConnection)
        {
            if (_commandTypeMapper.ContainsKey(requestConfigType))
            {
                // Creates a new handler on each call, so the mapped class needs a public
                // constructor that takes the comms connection, as RetrieveCommsPathConfig has.
                return (IRetrieveCommand)Activator.CreateInstance(_commandTypeMapper[requestConfigType], commsConnection);
            }
            else
            {
                // A type with no mapping returns null, so callers must check the result.
                return default;
            }
        }
    }
}
