/*
 * Maps each device type to the send-config class that handles it and creates a handler on request.
 * A single shared instance is built on first use: its constructor scans this assembly once for
 * concrete SendBaseConfig subclasses and records the device type in each Config attribute.
 * GetSendConfigHandler then creates a new handler for the given connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using quadavan.ServiceCore.Shared;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.SendConfig
{
    class SendConfigFactory: ISendConfig
    {
        private Dictionary<DeviceType, Type> _commandTypeMapper;

        private SendConfigFactory()
        {
            _commandTypeMapper = new Dictionary<DeviceType, Type>();
            // Only types declared directly with a Config attribute are registered, since the
            // lookup passes false for inherited attributes.
            var theTypes = Assembly.GetExecutingAssembly().GetTypes().
                Where(t => !t.IsAbstract && t.IsSubclassOf(typeof(SendBaseConfig))).ToList();
            foreach (var theType in theTypes)
            {
                var attributes = (ConfigAttribute[])theType.GetCustomAttributes(typeof(ConfigAttribute), false);
                if (attributes.Any())
                {
                    foreach (var x in attributes)
                    {
                        try
                        {
                            _commandTypeMapper.Add(x.RequestConfigType, theType);
                        }
                        catch(ArgumentException e)
                        {
                            // Add fails on a duplicate device type. The catch rethrows with both
                            // class names, so two classes claiming one type stop construction.
                            _commandTypeMapper.TryGetValue(x.RequestConfigType, out var t);
                            if (t!= null)
                                throw new ArgumentException($"Conflicting config type between: {theType.Name} and {t}", e);
                            else
                                throw;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Lazy runs the scan only on first access to Instance, and by default runs it just once
        /// across threads.
        /// </summary>
        private static readonly Lazy<ISendConfig> _lazy = new Lazy<ISendConfig>(
            () => new SendConfigFactory());

        public static ISendConfig Instance
        {
            get { return _lazy.Value; }
        }

        public ISendConfigCommand GetSendConfigHandler(DeviceType deviceType, ICommsConnection commsConnection)
        {
            if (_commandTypeMapper.ContainsKey(deviceType))
            {
                // Each call creates a new handler, passing the connection as the only constructor
                // argument; an unmapped type returns null.
                return (ISendConfigCommand)Activator.CreateInstance(_commandTypeMapper[deviceType], commsConnection);
            }
            else
            {
                return null;
            }
        }
    }
}
