/*
 * Maps each DeviceType to the concrete SendBaseConfig subclass that carries a matching
 * ConfigAttribute, then creates handlers from that map. The map is built once, by reflection over
 * the executing assembly, when Instance is first read, and is only read after that.
 */
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Entities;
using System;
using System.Linq;
using System.Reflection;
using System.Data.Common;
using System.Collections.Generic;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.SendConfig
{
    internal class SendConfigFactory : ISendConfig
    {
        private Dictionary<DeviceType, Type> _commandTypeMapper;

        /// <summary>
        /// Lazy in its default mode runs the private constructor once, even when several threads
        /// read Instance together.
        /// </summary>
        private static readonly Lazy<ISendConfig> _lazy = new Lazy<ISendConfig>(() => new SendConfigFactory());
        public static ISendConfig Instance { get { return _lazy.Value; } }
        private SendConfigFactory()
        {
            _commandTypeMapper = new Dictionary<DeviceType, Type>();

            foreach (var type in Assembly.GetExecutingAssembly().GetTypes()
                .Where(t => !t.IsAbstract && t.IsSubclassOf(typeof(SendBaseConfig)))
                .ToList())
            {
                // Attributes are read with inherit false, so each subclass needs its own
                // attribute. A class carrying several attributes is registered under each of those
                // types.
                var att = (ConfigAttribute[])type.GetCustomAttributes(typeof(ConfigAttribute), false);
                if (att.Any())
                {
                    foreach (var item in att)
                    {
                        try
                        {
                            _commandTypeMapper.Add(item.RequestConfigType, type);
                        }
                        catch (ArgumentException e)
                        {
                            // A DeviceType claimed by two classes is reported with both names;
                            // otherwise the original exception is rethrown.
                            _commandTypeMapper.TryGetValue(item.RequestConfigType, out var type2);
                            if (type2 != null)
                                throw new ArgumentException($"Conflicting config type between: {type.Name} and {type2}", e);

                            throw;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each call creates a new handler through a constructor that takes the connection. An
        /// unmapped type returns null.
        /// </summary>
        public ISendConfigCommand GetSendConfigHandler(DeviceType deviceType, ICommsConnection commsConnection)
        {
            if (_commandTypeMapper.ContainsKey(deviceType))
            {
                return (ISendConfigCommand)Activator.CreateInstance(_commandTypeMapper[deviceType], commsConnection);
            }
            else
            {
                return null;
            }

        }
    }
}
