/*
 * Maps each IPC message type to the handler class that serves it and builds handlers on demand. A
 * single lazily created instance scans the executing assembly once, in its private constructor. It
 * collects concrete subclasses of ServiceBaseHandler that carry ServiceAttribute.
 * CreateServiceHandler then instantiates the mapped type by reflection on every call, and unmapped
 * types yield null, which callers must check.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using quadavan.ServiceCore.Messages;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Logging;

namespace quadavan.Services
{
    public class ServiceFactory : IServiceFactory
    {

        private Dictionary<IpcMsgType, Type> _serviceTypeMapper;

        private static readonly Lazy<IServiceFactory> _lazy = new Lazy<IServiceFactory>(() => new ServiceFactory());

        public static IServiceFactory Instance => _lazy.Value;

        private ServiceFactory()
        {
            _serviceTypeMapper = new Dictionary<IpcMsgType, Type>();

            // The scan runs inside the Lazy factory, so an exception here is cached by Lazy and
            // rethrown on every later access to Instance.
            foreach (var type in Assembly.GetExecutingAssembly().GetTypes().Where(t => !t.IsAbstract && t.IsSubclassOf(typeof(ServiceBaseHandler))).ToList())
            {
                var serviceTypeAttributes = type.GetCustomAttributes(typeof(ServiceAttribute), false);

                if (serviceTypeAttributes.Any())
                {
                    // Each attribute found is mapped, so one class can serve several message
                    // types; inherited attributes are not read.
                    foreach (ServiceAttribute attribute in serviceTypeAttributes)
                    {
                        try
                        {
                            _serviceTypeMapper.Add(attribute.RequestServiceType, type);
                        }
                        catch (ArgumentException ae)
                        {
                            // Add throws when two classes claim the same message type, so the
                            // existing entry is looked up to name both classes in the error.
                            _serviceTypeMapper.TryGetValue(attribute.RequestServiceType, out var conflictingServiceType);
                            if (conflictingServiceType != null)
                            {
                                throw new ArgumentException(string.Format(
                                        "Conflicting service type between: {0} and {1}",
                                        type.Name,
                                        conflictingServiceType),
                                    ae);
                            }
                            else
                            {
                                throw;
                            }
                        }
                    }
                }
            }
        }

        // Creator
        public IServiceHandler CreateServiceHandler(IpcMsgType ipcMsgType, IDistributedCache distributedCache, ILogger logger)
        {
            if (_serviceTypeMapper.ContainsKey(ipcMsgType))
            {
                // The mapped type needs a constructor taking the cache and logger in that order.
                return (IServiceHandler)Activator.CreateInstance(_serviceTypeMapper[ipcMsgType], distributedCache, logger)!;
            }

            return null!;
        }
    }
}
