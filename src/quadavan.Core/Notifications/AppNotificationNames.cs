/*
 * The names under which the application publishes notifications. Publishers and subscribers must
 * use the same string, so these constants are the shared key.
 */
namespace quadavan.Notifications
{
    public static class AppNotificationNames
    {
        public const string NewUserRegistered = "App.NewUserRegistered";
        public const string NewTenantRegistered = "App.NewTenantRegistered";

        /// <summary>A localizable message to one user (ILordavoAppNotifier.SendMessageAsync).</summary>
        public const string SimpleMessage = "App.SimpleMessage";
    }
}
