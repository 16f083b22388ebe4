/*
 * Maps each CosType to a concrete event class and hands out one cached handler per CosType and
 * worker id. A lazily created singleton builds the table once, from the EventAttribute marks on
 * the BaseCosEvent subclasses in the executing assembly. GetEventCosHandler reads that table and
 * creates each handler under a lock on first request, so each worker keeps its own instance for a
 * given type.
 */
using Abp.Localization.Sources;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using quadavan.Services.CosEvents;

namespace quadavan.Services
{
    public class CosEventFactory : ICosEventFactory
    {
        private readonly static Lazy<ICosEventFactory> _lazy = new Lazy<ICosEventFactory>(() => new CosEventFactory());
        private Dictionary<CosType, (Type, EventCode)> _cosTypeMapper;
        private readonly Dictionary<(CosType, int), IEventCosHandler> _workerInstances = new();
        private readonly object _workerLock = new object();
        public static ICosEventFactory Instance => _lazy.Value;
        private CosEventFactory()
        {
            _cosTypeMapper = new Dictionary<CosType, (Type, EventCode)>();
            //Get all the classes that inherit from BaseCosEvent
            //and add them to the dictionary
            foreach (Type type in Assembly.GetExecutingAssembly().GetTypes().Where(t => !t.IsAbstract && t.IsSubclassOf(typeof(BaseCosEvent))).ToList())
            {
                foreach (var attr in (EventAttribute[])type.GetCustomAttributes(typeof(EventAttribute), false))
                {
                    try
                    {
                        // Dictionary.Add throws ArgumentException on a duplicate key. The catch
                        // rethrows it naming both classes that claimed the CosType, or rethrows it
                        // unchanged if the key is absent.
                        _cosTypeMapper.Add(attr.EventIndex, (type, attr.EventCode));
                    }
                    catch (ArgumentException ex)
                    {
                        if (_cosTypeMapper.TryGetValue(attr.EventIndex, out var existing))
                            throw new ArgumentException(
                                $"Conflicting event id between: {type.Name} and {existing.Item1.Name}", ex);
                        throw;
                    }
                }
            }
        }
        public IEventCosHandler GetEventCosHandler(CosType cosType, int workerId)
        {
            // An unmapped CosType returns null, which CosEventParser turns into a generic event.
            if (!_cosTypeMapper.TryGetValue(cosType, out var classInfo))
                return null;
            var key = (cosType, workerId);
            lock (_workerLock)
            {
                if (!_workerInstances.TryGetValue(key, out var instance))
                {
                    // The EventCode from the attribute is the sole constructor argument. Creation
                    // happens inside the lock, so concurrent first calls for one key build one
                    // instance.
                    instance = (IEventCosHandler)Activator.CreateInstance(classInfo.Item1, classInfo.Item2);
                    _workerInstances[key] = instance;
                }
                return instance;
            }
        }
    }
}
