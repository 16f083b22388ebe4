/*
 * Maps each device type and control command pair to a command handler, found once by reflection
 * over the executing assembly. The single instance is created on first use of Instance, and its
 * constructor fills the table. GetControlHandler builds a handler on its first request for a key
 * and returns that same object on every later request.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace quadavan.Services.Controls
{
    internal class ControlFactory : IControlFactory
    {
        /// <summary>
        /// Lazy gives thread-safe one-time construction by default, so the reflection scan runs at
        /// most once.
        /// </summary>
        private static readonly Lazy<IControlFactory> _lazy = new Lazy<IControlFactory>(() => new ControlFactory());

        /// <summary>
        /// Each Lazy caches its handler, so all callers asking for one key share one instance and
        /// its mutable fields.
        /// </summary>
        private Dictionary<int, Lazy<IExecuteCommand>> _commandMapper;

        private ControlFactory()
        {
            Initialisation();
        }

        public static IControlFactory Instance
        {
            get
            {
                return _lazy.Value;
            }
        }

        public IExecuteCommand GetControlHandler(ServiceCore.Shared.DeviceType deviceType, ServiceCore.Shared.ControlCommand commandType)
        {
            int key = CommandAttribute.MakeKey(deviceType, commandType);
            // An unregistered device and command combination yields null, not an exception, so
            // callers must check the result.
            if (_commandMapper.ContainsKey(key))
            {
                return _commandMapper[key].Value;
            }

            return null;
        }

        private void Initialisation()
        {
            _commandMapper = new Dictionary<int, Lazy<IExecuteCommand>>();

            // Only concrete subclasses of BaseControl are considered; classes without a
            // CommandAttribute are skipped below.
            var controlTypes =
                from t in System.Reflection.Assembly.GetExecutingAssembly().GetTypes()
                where !t.IsAbstract && t.IsSubclassOf(typeof(BaseControl))
                select t;

            foreach (var type in controlTypes.ToList())
            {
                CommandAttribute[] attributes = (CommandAttribute[])type.GetCustomAttributes(typeof(CommandAttribute), false);
                if (!attributes.Any())
                {
                    continue;
                }

                foreach (CommandAttribute attr in attributes)
                {
                    try
                    {
                        // Creation needs a constructor taking the attribute's CommandType; a
                        // missing one fails only when Value is first read. Foreach variables are
                        // fresh each iteration, so each lambda keeps its own type and attribute.
                        _commandMapper.Add(attr.MappedKey, new Lazy<IExecuteCommand>(() => (IExecuteCommand)Activator.CreateInstance(type, attr.CommandType)));
                    }
                    catch (ArgumentException aex)
                    {
                        // Dictionary.Add throws ArgumentException for a key already present, so
                        // two attributes producing the same MappedKey stop initialisation here.
                        _commandMapper.TryGetValue(attr.MappedKey, out var instance);
                        if (instance != null)
                        {
                            throw new ArgumentException($"Conflicting event id between: {type.Name} and {instance}", aex);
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
}
