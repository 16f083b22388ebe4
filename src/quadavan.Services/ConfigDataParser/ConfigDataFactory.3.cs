/*
 * Maps a device type and subtype pair to a parser class and creates parser instances on demand.
 * The first access to Instance runs the private constructor. It scans the executing assembly for
 * concrete types that implement an interface named IConfigDataParser. Every ConfigDataAttribute on
 * those types is registered under a "type.subtype" key. GetHandler builds the same key and returns
 * a new instance of the mapped class, or null when no class claims that pair.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.ConfigDataParser
{
    public class ConfigDataFactory : IConfigDataFactory
    {
        /// <summary>
        /// Lazy in its default mode builds the factory once even under concurrent first access, and
        /// an exception from the constructor is cached and rethrown on every later access.
        /// </summary>
        private static readonly Lazy<IConfigDataFactory> _lazy = new Lazy<IConfigDataFactory>(() => new ConfigDataFactory());
        Dictionary<string, Type> _commandTypeMapper;

        private ConfigDataFactory()
        {
            _commandTypeMapper = new Dictionary<string, Type>();
            foreach (Type type in Assembly.GetExecutingAssembly().GetTypes().Where(t => t.IsAbstract == false && t.GetInterface("IConfigDataParser") != null).ToList())
            {
                var attrs = (ConfigDataAttribute[])type.GetCustomAttributes(typeof(ConfigDataAttribute), false);
                if (attrs.Any())
                {
                    foreach (ConfigDataAttribute attr in attrs)
                    {
                        string key = GetKey(attr.Type, attr.SubType);
                        try
                        {
                            _commandTypeMapper.Add(key, type);
                        }
                        catch (ArgumentException ex)
                        {
                            // Add failed on a duplicate key; the new exception names both classes
                            // that claim it and keeps the original as its inner exception.
                            Type typeConflict;
                            _commandTypeMapper.TryGetValue(key, out typeConflict);
                            if (typeConflict != null)
                            {
                                throw new ArgumentException(String.Format($"Conflicting config data type between: {type.Name} and {typeConflict}"), ex);
                            }
                            throw;
                        }
                    }
                }
            }
        }
        private string GetKey(DeviceType type, int subType)
        {
            return String.Format("{0}.{1}",(int) type, subType);
        }

        public static IConfigDataFactory Instance
        {
            get
            {
                return _lazy.Value;
            }
        }

        public IConfigDataParser GetHandler(DeviceType deviceType, int subType)
        {
            var key = GetKey(deviceType, subType);
            if (_commandTypeMapper.ContainsKey(key) == true)     
            {
                return (IConfigDataParser)Activator.CreateInstance(_commandTypeMapper[key]);
            }
            return null;           
        }
    }
}
