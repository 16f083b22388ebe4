/*
 * Maps each CosType to a lazily built handler, found once by reflection over the executing
 * assembly. Every concrete BaseCosEvent subclass adds one entry per EventAttribute it carries, and
 * the handler is constructed with that attribute's EventCode on first lookup. A CosType claimed
 * twice makes construction fail. Lookups for unmapped types return null, and repeated lookups
 * return the same handler instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using quadavan.Services.CosEvents;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services;

public class CosEventFactory : ICosEventFactory
{
    /// <summary>
    /// Builds the singleton on first access to Instance; Lazy's default mode makes that first
    /// construction thread-safe.
    /// </summary>
    private static readonly Lazy<ICosEventFactory> _lazy = new Lazy<ICosEventFactory>(() => new CosEventFactory());

    private Dictionary<CosType, Lazy<IEventCosHandler>> _cosTypeMapper;

    private CosEventFactory()
    {
        _cosTypeMapper = new Dictionary<CosType, Lazy<IEventCosHandler>>();
        foreach (var type in (from t in System.Reflection.Assembly.GetExecutingAssembly().GetTypes()
            where !t.IsAbstract && t.IsSubclassOf(typeof(BaseCosEvent))
            select t).ToList())
        {
            var numArray = (EventAttribute[])type.GetCustomAttributes(typeof(EventAttribute), false);
            if (!numArray.Any()) continue;
            foreach (var attribute in numArray)
            {
                try
                {
                    _cosTypeMapper.Add(attribute.EventIndex, new Lazy<IEventCosHandler>(() => (IEventCosHandler)Activator.CreateInstance(type, attribute.EventCode)));
                }
                catch (ArgumentException e)
                {
                    // Add throws ArgumentException on a duplicate key. Finding an entry here
                    // confirms that case and reports the clashing class; otherwise the original
                    // exception is rethrown.
                    _cosTypeMapper.TryGetValue(attribute.EventIndex, out var value);
                    if (value != null)
                    {
                        throw new ArgumentException($"Conflicting event id between: {type.Name} and {value}", e);
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }
    }

    public static ICosEventFactory Instance { get { return _lazy.Value; } }

    public IEventCosHandler GetEventCosHandler(CosType cosType)
    {
        return _cosTypeMapper.ContainsKey(cosType) ? _cosTypeMapper[cosType].Value : null;
    }
}
