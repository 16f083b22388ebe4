using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using quadavan.ServiceCore.Shared;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.FirmwareUpgrade
{
    /// <summary>
    /// Maps each device type to the firmware upgrade command that declares it with ConfigAttribute
    /// (the concrete IFirmwareUpgradeCommand classes of this assembly); a new command per upgrade.
    /// </summary>
    internal class FirmwareUpgradeFactory : IFirmwareUpgrade
    {
        private static readonly Lazy<IFirmwareUpgrade> _lazy = new Lazy<IFirmwareUpgrade>(() => new FirmwareUpgradeFactory());

        private readonly Dictionary<DeviceType, Type> _upgradeTypeMapper = new Dictionary<DeviceType, Type>();

        private FirmwareUpgradeFactory()
        {
            var handlers = Assembly.GetExecutingAssembly().GetTypes()
                .Where(t => !t.IsAbstract && !t.IsInterface && typeof(IFirmwareUpgradeCommand).IsAssignableFrom(t));
            foreach (var handler in handlers)
            {
                foreach (var attribute in (ConfigAttribute[])handler.GetCustomAttributes(typeof(ConfigAttribute), false))
                {
                    if (!_upgradeTypeMapper.TryAdd(attribute.RequestConfigType, handler))
                    {
                        throw new ArgumentException($"Conflicting firmware type between: {handler.Name} and {_upgradeTypeMapper[attribute.RequestConfigType].Name}");
                    }
                }
            }
        }

        public static IFirmwareUpgrade Instance => _lazy.Value;

        /// <summary>
        /// Null when no firmware upgrade command declares the device type.
        /// </summary>
        public IFirmwareUpgradeCommand GetFirmwareUpgradeHandler(DeviceType deviceType)
        {
            return _upgradeTypeMapper.TryGetValue(deviceType, out var handler)
                ? (IFirmwareUpgradeCommand)Activator.CreateInstance(handler)
                : null;
        }
    }
}
