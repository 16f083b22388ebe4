/*
 * Holds the string keys of application settings, grouped by area; each key's dotted path follows
 * the nesting of the class holding it, and code reads settings through these constants rather than
 * typed strings.
 */
namespace quadavan.Configuration
{
    /// <summary>
    /// Names of the application settings (defined with their defaults in AppSettingProvider).
    /// </summary>
    public static class AppSettings
    {
        public static class TenantManagement
        {
            /// <summary>
            /// Settings are stored under these names, so changing a string leaves values already
            /// saved under the old key unread.
            /// </summary>
            public const string AllowViewPin = "App.TenantManagement.AllowViewPin";
            public const string HistoryRetentionDays = "App.TenantManagement.HistoryRetentionDays";
            public const string VideoPlaybackOffsetSeconds = "App.TenantManagement.VideoPlaybackOffsetSeconds";
        }

        public static class Configuration
        {
            public const string ExpiredDelayDays = "App.Configuration.ExpiredDelayDays";
        }

        public static class UserManagement
        {
            /// <summary>
            /// Nested one level deeper, so its keys carry the extra SessionTimeOut segment.
            /// </summary>
            public static class SessionTimeOut
            {
                public const string IsEnabled = "App.UserManagement.SessionTimeOut.IsEnabled";
                public const string TimeOutSecond = "App.UserManagement.SessionTimeOut.TimeOutSecond";
                public const string ShowTimeOutNotificationSecond = "App.UserManagement.SessionTimeOut.ShowTimeOutNotificationSecond";
                public const string ShowLockScreenWhenTimedOut = "App.UserManagement.SessionTimeOut.ShowLockScreenWhenTimedOut";
            }
        }
    }
}
