namespace quadavan
{
    public class quadavanConsts
    {
        /// <summary>
        /// Name of the localization source of the application (the XML source shipped with quadavan.Core).
        /// </summary>
        public const string LocalizationSourceName = "quadavan";

        public const string ConnectionStringName = "Default";

        public const bool MultiTenancyEnabled = true;

        /// <summary>
        /// Upper bound of an operator's alarm snooze timeout (DashboardAppService clamps the setting to it).
        /// </summary>
        public const int MaxAlarmSnoozeTimeout = 60;
    }
}
