/*
 * Builds a single lookup from device type to the alarm class that handles it. It does this by
 * reflecting over the executing assembly for concrete AlarmBase subclasses tagged with
 * AlarmAttribute. The map is filled once, in the constructor, before Instance hands out the
 * object. GetAlarmHandler then creates the mapped class, passing the message and optionally an
 * incident number to its constructor.
 */
using System.Reflection;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCore.Messages;
using quadavan.Services.AlarmObjects;

namespace quadavan.Services
{
    public class AlarmFactory : IAlarmFactory
    {
        /// <summary>
        /// The reflection scan runs on the first read of Instance, so a device-type conflict
        /// surfaces as an exception from that access.
        /// </summary>
        private static readonly Lazy<IAlarmFactory> _lazy =
            new Lazy<IAlarmFactory>(() => { return new AlarmFactory(); });

        private Dictionary<DeviceType, Type> _alarmTypeMapper;

        private AlarmFactory()
        {
            _alarmTypeMapper = new Dictionary<DeviceType, Type>();

            foreach (var type in Assembly.GetExecutingAssembly().GetTypes().Where(t =>
                         !t.IsAbstract && t.IsSubclassOf(typeof(AlarmBase))).ToList())
            {
                var attrs = (AlarmAttribute[])type.GetCustomAttributes(typeof(AlarmAttribute), inherit: false);

                if (attrs.Any())
                {
                    foreach (var attr in attrs)
                    {
                        try
                        {
                            // Dictionary.Add throws ArgumentException when the device type is
                            // already mapped, so two classes claiming one type stop construction.
                            _alarmTypeMapper.Add(attr.DeviceType, type);
                        }
                        catch (ArgumentException e)
                        {
                            Type type1;

                            _alarmTypeMapper.TryGetValue(attr.DeviceType, out type1);
                            // If an existing entry caused the clash, a new exception names both
                            // classes; otherwise the original error is rethrown.
                            if (type1 != null)
                            {
                                throw new ArgumentException(
                                    string.Format($"Conflicting alarm id between: {type.Name} and {type1}"), e);
                            }

                            throw;
                        }
                    }
                }
            }
        }

        public static IAlarmFactory Instance
        {
            get { return _lazy.Value; }
        }

        /// <summary>
        /// Create alarm handler object
        /// </summary>
        public IAlarmHandler GetAlarmHandler(DeviceType deviceType, AlarmInfoMsg alarmInfoMsg, int incident)
        {
            if (_alarmTypeMapper.ContainsKey(deviceType))
            {
                // Activator needs a public constructor matching (AlarmInfoMsg, int) on the mapped
                // class; unmapped device types get null instead.
                return (IAlarmHandler)Activator.CreateInstance(_alarmTypeMapper[deviceType], alarmInfoMsg, incident);
            }

            return null;
        }

        /// <summary>
        /// Create alarm handler object
        /// </summary>
        public IAlarmHandler GetAlarmHandler(DeviceType deviceType, AlarmInfoMsg alarmInfoMsg)
        {
            if (_alarmTypeMapper.ContainsKey(deviceType))
            {
                return (IAlarmHandler)Activator.CreateInstance(_alarmTypeMapper[deviceType], alarmInfoMsg);
            }

            return null;
        }
    }
}
