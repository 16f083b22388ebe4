using System.Configuration;

namespace ServerStatus.Properties
{
    /// <summary>
    /// User settings of the monitor, kept by the framework's settings store between runs.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static readonly Settings _default = (Settings)Synchronized(new Settings());

        public static Settings Default => _default;

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool AutoRestartIisOnFailure
        {
            get => (bool)this[nameof(AutoRestartIisOnFailure)];
            set => this[nameof(AutoRestartIisOnFailure)] = value;
        }
    }
}
