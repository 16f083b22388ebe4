using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using quadavan.ServiceCore.Shared;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.RecallStatus
{
    /// <summary>
    /// Maps each device type to the status recall class that declares it with ConfigAttribute (the
    /// concrete subclasses of BaseRecallStatus in this assembly), as RetrieveConfigFactory does for
    /// the configuration retrieves. Where a class and one derived from it declare the same type
    /// (RecallDoorStatus and RecallLiftFloorStatus both declare Lift), the derived class takes it,
    /// since it runs the base class's recall first.
    /// </summary>
    internal class RecallStatusFactory : IRecallStatus
    {
        private static readonly Lazy<IRecallStatus> _lazy = new Lazy<IRecallStatus>(() => new RecallStatusFactory());

        private readonly Dictionary<DeviceType, Type> _recallTypeMapper = new Dictionary<DeviceType, Type>();

        private RecallStatusFactory()
        {
            var handlers = Assembly.GetExecutingAssembly().GetTypes()
                .Where(t => !t.IsAbstract && t.IsSubclassOf(typeof(BaseRecallStatus)));
            foreach (var handler in handlers)
            {
                foreach (var attribute in (ConfigAttribute[])handler.GetCustomAttributes(typeof(ConfigAttribute), false))
                {
                    if (_recallTypeMapper.TryGetValue(attribute.RequestConfigType, out var previousHandler))
                    {
                        if (handler.IsSubclassOf(previousHandler))
                        {
                            _recallTypeMapper[attribute.RequestConfigType] = handler;
                        }
                        else if (!previousHandler.IsSubclassOf(handler))
                        {
                            throw new ArgumentException($"Conflicting recall type between: {handler.Name} and {previousHandler.Name}");
                        }
                    }
                    else
                    {
                        _recallTypeMapper.Add(attribute.RequestConfigType, handler);
                    }
                }
            }
        }

        public static IRecallStatus Instance => _lazy.Value;

        /// <summary>
        /// A new handler bound to the connection, or null when no recall class declares the type.
        /// </summary>
        public IRetrieveCommand GetRecallHandler(DeviceType deviceType, ICommsConnection commsConnection)
        {
            if (_recallTypeMapper.TryGetValue(deviceType, out var handler))
            {
                return (IRetrieveCommand)Activator.CreateInstance(handler, commsConnection);
            }
            return null;
        }
    }
}
