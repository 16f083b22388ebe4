/*
 * Maps each device type to the retrieve class that handles it, and creates a new handler on
 * request. On first access to Instance it scans the executing assembly for concrete
 * RetrieveBaseConfig subclasses and registers every Config attribute on each one. A device type
 * claimed by two classes fails construction with both class names. Lookups then construct the
 * mapped type with the given connection.
 */
using System.Reflection;
using quadavan.EntityFrameworkCore.Repositories;
using quadavan.Entities;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.RetrieveConfig
{
    /// <summary>
    /// Singleton class  
    /// </summary>
    internal class RetrieveConfigFactory : IRetrieveConfig
    {
        /// <summary>
        /// Lazy builds the factory once, on first use of Instance; if the constructor throws, Lazy
        /// caches that exception and rethrows it on every later access.
        /// </summary>
        private static readonly Lazy<IRetrieveConfig> _lazy = new(() => new RetrieveConfigFactory());

        private Dictionary<DeviceType, Type> _commandTypeMapper;

        private RetrieveConfigFactory()
        {
            _commandTypeMapper = new Dictionary<DeviceType, Type>();

            var typeList = Assembly.GetExecutingAssembly().GetTypes().Where(t => !t.IsAbstract && t.IsSubclassOf(typeof(RetrieveBaseConfig))).ToList();

            foreach (var type in typeList)
            {
                ConfigAttribute[] attributes =
                     (ConfigAttribute[])type.GetCustomAttributes(typeof(ConfigAttribute), false);

                if (attributes.Any())
                {
                    foreach (var attr in attributes)
                    {
                        try
                        {
                            // Add throws on a duplicate key, and the catch block uses that to
                            // report which two classes claim the same device type.
                            _commandTypeMapper.Add(attr.RequestConfigType, type);
                        }
                        catch (System.ArgumentException ex)
                        {
                            _commandTypeMapper.TryGetValue(attr.RequestConfigType, out Type typeF);
                            if (typeF != null)
                            {
                                throw new System.ArgumentException($"Conflicting config type between: {type.Name} and {typeF.ToString()}", ex);
                            }
                            throw;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Singleton Instance property
        /// </summary>
        public static IRetrieveConfig Instance => _lazy.Value;

        /// <summary>
        /// Get retrieve config type requested.
        /// Or return null if config type not supported then.
        /// </summary>
        public IRetrieveCommand? GetRetieveConfigHandler(DeviceType requestConfigType, ICommsConnection commsConnection)
        {
            if (_commandTypeMapper.ContainsKey(requestConfigType))
                return (IRetrieveCommand?)Activator.CreateInstance(_commandTypeMapper[requestConfigType], commsConnection);
            return null;
        }
    }
}
