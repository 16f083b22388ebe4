/*
 * Maps numeric command keys to control handlers found by reflection and returns a handler for a
 * device type and command. The private constructor runs the scan once for the singleton. Each
 * handler is built on its first request, and that same instance is returned for every later
 * request with its key.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace quadavan.Services.Controls
{
    internal class ControlFactory : IControlFactory
    {
        private Dictionary<int, Lazy<IExecuteCommand>> _commandMapper;

        private static readonly Lazy<IControlFactory> _lazy =
            new Lazy<IControlFactory>(() => new ControlFactory());

        public static IControlFactory Instance => _lazy.Value;

        private ControlFactory()
        {
            Initialisation();
        }

        private void Initialisation()
        {
            _commandMapper = new Dictionary<int, Lazy<IExecuteCommand>>();

            var controls = System.Reflection.Assembly.GetExecutingAssembly().GetTypes()
                .Where(t => t.IsAbstract == false && t.IsSubclassOf(typeof(BaseControl))).ToList();
            foreach (var control in controls)
            {
                var commands = (CommandAttribute[])control.GetCustomAttributes(typeof(CommandAttribute), false);
                if (commands.Any())
                {
                    foreach (var command in commands)
                    {
                        try
                        {
                            // Each CommandAttribute adds its own key, so one class can fill many
                            // entries. The lambda captures this iteration's control and command,
                            // and the handler's constructor receives command.CommandType.
                            _commandMapper.Add(command.MappedKey,
                                new Lazy<IExecuteCommand>(
                                    () => (IExecuteCommand)Activator.CreateInstance(control, command.CommandType)));
                        }
                        catch (ArgumentException ex) //duplicate events
                        {
                            // Dictionary.Add throws ArgumentException on a duplicate key, so the
                            // existing entry is looked up to name both sides. Without an existing
                            // entry, the exception is rethrown unchanged.
                            _commandMapper.TryGetValue(command.MappedKey, out var value);
                            if (value != null)
                                throw new ArgumentException(
                                    $"Conflicting event id between: {control.Name} and {value}", ex);
                            throw;
                        }
                    }
                }
            }
        }

        public IExecuteCommand GetControlHandler(quadavan.ServiceCommon.DeviceType deviceType,
            quadavan.ServiceCommon.ControlCommand commandType)
        {
            var key = CommandAttribute.MakeKey(deviceType, commandType);
            // An unregistered pair yields null rather than an exception, so callers must check the
            // result.
            return _commandMapper.ContainsKey(key) ? _commandMapper[key].Value : null;
        }
    }
}
